/*
 * Reads an identity document either through the native DLT_id.dll library or through an HTTP
 * server, and returns a DltIdResponse holding an error code, a description and a DocumentInfo.
 * GetDocument reads library config parameters to pick the route. The server route goes through
 * GetDocumentServer, which retries once, and then GetDocumentServerInternal, which sends a GET or
 * a multipart POST. It may show a TopMostMessageBox to ask for the second side, then deserializes
 * the JSON reply. The native route fills a DLT_ID_Doc2 and converts it. Both routes turn "&lt;"
 * back into "<" in the OCRB text.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using System.Net.Http;

namespace DltIdNet
{
	/// <summary>
	/// Filled either by the DLT_ID_Doc2 constructor or by Newtonsoft.Json deserialization, which
	/// matches the JSON keys to these public field names.
	/// </summary>
	public class DocumentInfo
	{
		/// <summary>
		/// Only a JSON reply sets this field, so on the native route it stays -1. When images were
		/// sent, a server value of 1 is rewritten to 0.
		/// </summary>
		public int resultado = -1;
		/// <summary>
		/// These "" defaults hold only for the parameterless constructor. The DLT_ID_Doc2
		/// constructor overwrites every field, so any field the native call left null stays null.
		/// </summary>
		public string numero_documento = "";
        public string numero_passaporte = "";
        public string numero_soporte = "";
        public string tipo_documento = "";
        public string apellido1 = "";
        public string apellido2 = "";
        public string nombre = "";
        public string sexo = "";
        public string pais = "";
        public string nacionalidad = "";
        public string domicilio1 = "";
        public string domicilio2 = "";
        public string domicilio3 = "";
        public string domicilio4 = "";
        public string codigo_postal = "";
        public string localidad_nacimiento = "";
        public string provincia_nacimiento = "";
        public string hijo_de = "";
        public string fecha_nacimiento = "";
        public string fecha_validez = "";
        public string fecha_expedicion = "";
        public string OCRB = "";
        public string fichero_imagen1 = "";
        public string fichero_imagen2 = "";
        public string fichero_fotografia = "";
        public string fichero_firma = "";

        public DocumentInfo()
        {
		}

        public DocumentInfo(DLT_ID_Doc2 document)
        {
            numero_documento = document.numero_documento;
            numero_passaporte = document.numero_passaporte;
            numero_soporte = document.numero_soporte;
            tipo_documento = document.tipo_documento;
            apellido1 = document.apellido1;
            apellido2 = document.apellido2;
            nombre = document.nombre;
            sexo = document.sexo;
            pais = document.pais;
            nacionalidad = document.nacionalidad;
            domicilio1 = document.domicilio1;
            domicilio2 = document.domicilio2;
            domicilio3 = document.domicilio3;
            domicilio4 = document.domicilio4;
            codigo_postal = document.codigo_postal;
            localidad_nacimiento = document.localidad_nacimiento;
            provincia_nacimiento = document.provincia_nacimiento;
            hijo_de = document.hijo_de;
            fecha_nacimiento = document.fecha_nacimiento;
            fecha_validez = document.fecha_validez;
            fecha_expedicion = document.fecha_expedicion;
            OCRB = document.OCRB;
            fichero_imagen1 = document.fichero_imagen1;
            fichero_imagen2 = document.fichero_imagen2;
            fichero_fotografia = document.fichero_fotografia;
            fichero_firma = document.fichero_firma;

            // OCRB can be null, so it is checked first. Only this one entity is decoded; for
            // example, "P&lt;ESP" becomes "P<ESP".
            if (OCRB != null)
            {
                OCRB = OCRB.Replace("&lt;", "<");
            }
        }
    }

	/// <summary>
	/// An error of 0 means success. The server route uses -1000 for a non-OK HTTP status and -1 for
	/// a reply that cannot be deserialized, while native codes come straight from the library.
	/// </summary>
	public class DltIdResponse
	{
		public DocumentInfo documento;
		public int error;
		public string description = "";
    }

	public class DltId
	{
		// Tipos de operacion
		public enum DLT_Operacion
		{
			/// <summary>
			/// The numeric values are what DLT_DO_OPERATION receives; they are not contiguous, so
			/// keep each explicit value when editing.
			/// </summary>
			O_SELECCIONAR_SCANNER = 3,
			O_TEST_DLL = 4,
			O_DIALOGO_REGISTRO = 5,
            O_DIALOGO_REGISTRO_SERVER = 13,
            O_SELECCIONAR_SCANNER_EX = 6,
			O_SELECCIONAR_SERVIDOR = 7,          
            O_MOSTRAR_VERSION = 11,
			O_DIALOGO_ALMACENAMIENTO_IMAGENES = 14,
		};

		// API-Functions


		[DllImport("DLT_id.dll", EntryPoint = "DLT_GET_DOCUMENT2W")]
		private static extern int DLT_GET_DOCUMENT2W(
			int tipoDoc,                    // Código tipo de documento
			ref DLT_ID_Doc2 doc2);
		
		/// <summary>
		/// Strings are marshalled as ANSI. The library writes the value into the caller's buffer,
		/// whose size is given by valueLen, and returns 0 on success.
		/// </summary>
		[DllImport("DLT_id.dll", CharSet = CharSet.Ansi, EntryPoint = "DLT_GET_PARAM")]
		static extern int DLT_GET_PARAM(
			string section,
			string keyName,
			[Out] StringBuilder value,
			int valueLen);

		[DllImport("DLT_id.dll", CharSet = CharSet.Ansi, EntryPoint = "DLT_SET_PARAM")]
		static extern int DLT_SET_PARAM(
			string section,
			string keyName,
			string value);
		
		[DllImport("DLT_id.dll", CharSet = CharSet.Ansi, EntryPoint = "DLT_GET_ERROR")]
		static extern void DLT_GET_ERROR(
			int errCode,
			StringBuilder description,
			int descLen);
		
		/// <summary>
		/// The bool is marshalled with the default four-byte Win32 BOOL layout.
		/// </summary>
		[DllImport("DLT_id.dll", EntryPoint = "DLT_DO_OPERATION")]
		static extern int DLT_DO_OPERATION(
			DLT_Operacion op,
			bool dialogo);

		/// <summary>
		/// Gets a config param
		/// </summary>
		/// <param name="section">Section</param>
		/// <param name="keyName">Key</param>
		/// <returns>The config value</returns>
		public static string GetParam(string section, string keyName)
		{

			// The same number sets both the builder capacity and valueLen, so changing one means
			// changing the other.
			int length = 256;
			StringBuilder sValue = new StringBuilder(length);

			int ret = DLT_GET_PARAM(section, keyName, sValue, length);
			if (ret != 0)
			{
				// GetParam throws on any nonzero code, whereas GetDocument's direct DLT_GET_PARAM
				// calls ignore the return code and just read whatever the buffer holds.
				throw new Exception("Failed: " + ret);
			}
			return sValue.ToString();
		}
		
		/// <summary>
		/// Sets a config param
		/// </summary>
		/// <param name="section">Section</param>
		/// <param name="keyName">Key</param>
		/// <param name="value">Value</param>
		public static void SetParam(string section, string keyName, string value)
		{

			int ret = DLT_SET_PARAM(section, keyName, value);
			if (ret != 0)
			{
				throw new Exception("Failed: " + ret);
			}
		}

		/// <summary>
		/// Performs a DeltaId operation
		/// </summary>
		/// <param name="op">Operation</param>
		/// <returns>DeltaId code</returns>
		public static int DoOperation(DLT_Operacion op)
		{
			// The dialogo flag is always true here.
			return
			DLT_DO_OPERATION(op, true);
		}

		/// <summary>
		/// Gets a document info
		/// </summary>
		/// <param name="tipoDoc">Document type (see DeltaId documentation)</param>
		/// <returns>Document info</returns>
		public static async Task<DltIdResponse> GetDocument(int tipoDoc, string imagen1 = null, string imagen2 = null)
        {
			// The response starts with error 0, a null documento and an empty description.
			DltIdResponse response = new DltIdResponse();

			StringBuilder sUsar = new StringBuilder(256);
			StringBuilder sTipo = new StringBuilder(256);
			DLT_GET_PARAM("SERVIDOR", "usar", sUsar, 256);
			DLT_GET_PARAM("CONFIGURACION", "nombre_driver", sTipo, 256);
			string sTipoDrv = sTipo.ToString();
			
			// For example, usar "1" with driver "DIR" takes the server route. Usar "1" with any
			// other driver, or usar "0", takes the native route.
			if (sUsar.ToString() == "1" &&
				(sTipoDrv == "FILEDIR" || sTipoDrv == "DIR" || sTipoDrv == "SERVIDOR"))
			{
				// Get host and port		   
				StringBuilder sHost = new StringBuilder(256);
				StringBuilder sPuerto = new StringBuilder(256);
				StringBuilder sUsuario = new StringBuilder(256);
				StringBuilder sPwd = new StringBuilder(256);
				DLT_GET_PARAM("SERVIDOR", "servidor", sHost, 256);
				DLT_GET_PARAM("SERVIDOR", "puerto", sPuerto, 256);
				DLT_GET_PARAM("SERVIDOR", "usuario", sUsuario, 256);
				DLT_GET_PARAM("SERVIDOR", "pwd", sPwd, 256);
				
				string sServer = sHost.ToString();
				// For example, host "host" with port "8080" gives "host:8080", and an empty port
				// leaves just "host". GetDocumentServerInternal adds the scheme later.
				if (sPuerto.ToString() != "")
				{
					sServer += ":" + sPuerto.ToString();
				}
				
				response = await GetDocumentServer(tipoDoc, sServer, sUsuario.ToString(), sPwd.ToString(), imagen1, imagen2);
			}
			else
			{
				DLT_ID_Doc2 doc2 = new DLT_ID_Doc2();
				// imagen2 is considered only when imagen1 is non-empty; without imagen1, both
				// fields stay null.
				if (sTipoDrv == "FILEDIR" && !string.IsNullOrEmpty(imagen1))
				{
					doc2.fichero_imagen1 = imagen1;
					if (!string.IsNullOrEmpty(imagen2))
					{
						doc2.fichero_imagen2 = imagen2;
					}
				}

				response.error = DLT_GET_DOCUMENT2W(
					tipoDoc,
					ref doc2);

				// A description is fetched for every nonzero code, whether positive or negative.
				if (response.error != 0)
				{
					StringBuilder sError = new StringBuilder(512);
					DLT_GET_ERROR(response.error, sError, 512);
					response.description = sError.ToString();
				}

				// Positive codes still return a document along with their description; negative
				// codes leave documento null.
				if (response.error >= 0)
				{
					response.documento = new DocumentInfo(doc2);
				}
			}
			return response;
        }

		/// <summary>
		/// Exactly one retry, and only on HttpRequestException. A second failure, or any other
		/// exception, propagates to the caller, and the retry sends everything again, including the
		/// image files.
		/// </summary>
		public static async Task<DltIdResponse> GetDocumentServer(int tipoDoc, string server, string user, string pwd, string imagen1 = null, string imagen2 = null)
		{
			try
			{
				return await GetDocumentServerInternal(tipoDoc, server, user, pwd, imagen1, imagen2);
			}
			catch(HttpRequestException e)
			{
				System.Diagnostics.Trace.WriteLine("GetDocumentServer: Exception: " + e.Message + ":" + e.HResult + (e.InnerException != null ? ":" + e.InnerException.Message : "") + ". Retrying...");
				return await GetDocumentServerInternal(tipoDoc, server, user, pwd, imagen1, imagen2);
			}
		}

		private static async Task<DltIdResponse> GetDocumentServerInternal(int tipoDoc, string server, string user, string pwd, string imagen1 = null, string imagen2 = null)
		{
			// do we have images
			bool bImages = (imagen1 != null && imagen1 != "") || 
				(imagen2 != null && imagen2 != "");
			
			// A new client is created for every call and disposed in the finally block, including
			// on early returns.
			HttpClient httpClient = new HttpClient();

			string responseJson;
			try
			{
				System.Diagnostics.Trace.WriteLine("GetDocumentServer: calling DeltaId server on " + server);
				if (!server.StartsWith("http"))
				{
					server = "http://" + server;
				}

				string function = "DltGetDocument";
				if (bImages)
				{
					function = "DltGetDocumentEx";
				}

				StringBuilder sEstRes = new StringBuilder(256);
				StringBuilder sExtDoc = new StringBuilder(256);
				string estRes = "0";
				string extDoc = "0";
				// Both values fall back to "0" when the parameter is empty; only the multipart
				// route sends them.
				DLT_GET_PARAM("CONFIGURACION", "estimar_resolucion", sEstRes, 256);
				DLT_GET_PARAM("CONFIGURACION", "extraer_documento", sExtDoc, 256);

				if (sEstRes.ToString() != "")
				{
					estRes = sEstRes.ToString();
				}
				if (sExtDoc.ToString() != "")
				{
					extDoc = sExtDoc.ToString();
				}

				string url = server + "/DltId/DltIdServer.dll?" + function;
				// These are process-wide ServicePointManager settings, so they also apply to other
				// HTTP traffic in the process, and they limit it to TLS 1.2.
				System.Net.ServicePointManager.Expect100Continue = false;
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				HttpResponseMessage resp;

				if (!bImages)
                {
					// Null user or pwd is sent as an empty string, after escaping. nuevoEscaneo=1
					// asks for a fresh scan.
					string sParams = string.Format("usuario={0}&pwd={1}&tipoDocumento={2}&nuevoEscaneo=1&modoPresentacion=2",
						Uri.EscapeDataString(user ?? ""), Uri.EscapeDataString(pwd ?? ""), tipoDoc);
					resp = await httpClient.GetAsync(url + "?" + sParams);
					responseJson = await resp.Content.ReadAsStringAsync();
				}
				else
				{
					using (MultipartFormDataContent form = new MultipartFormDataContent())
					{						
						form.Add(new StringContent(user), "usuario");
						form.Add(new StringContent(pwd), "pwd");
						form.Add(new StringContent(tipoDoc.ToString()), "tipoDocumento");
						form.Add(new StringContent("1"), "nuevoEscaneo");
						form.Add(new StringContent("2"), "modoPresentacion");
						form.Add(new StringContent(estRes), "estimarResolucion");
						form.Add(new StringContent(extDoc), "extraerDocumento");
						// For example, with both images this sends "2"; with only imagen1 it sends
						// "1".
						form.Add(new StringContent(imagen2 != null && imagen2 != "" ? "2" : "1"), "caras");

						if (imagen1 != null && imagen1 != "")
						{
							// The file stream belongs to the form content and is closed when the
							// using block disposes the form. The content type is always image/jpg,
							// whatever the file format.
							var file1 = new StreamContent(System.IO.File.OpenRead(imagen1));
							file1.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpg");
							form.Add(file1, "imagen1");
						}

						if (imagen2 != null && imagen2 != "")
						{
							var file2 = new StreamContent(System.IO.File.OpenRead(imagen2));
							file2.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpg");
							form.Add(file2, "imagen2");
						}

						resp =  await httpClient.PostAsync(url, form);
						responseJson = await resp.Content.ReadAsStringAsync();
					}
				}
				System.Diagnostics.Trace.WriteLine("GetDocumentServer: call server done");

				// When the status is not OK, the body that was read is discarded and -1000 is
				// returned; the finally block still disposes the client.
				if (resp.StatusCode != System.Net.HttpStatusCode.OK)
				{
					return new DltIdResponse()
					{
						error = -1000,
						description = "Status: " + resp.StatusCode + " desc: " + resp.ReasonPhrase
					};
				}
			}
			finally
			{
				httpClient.Dispose();
			}

			if (!bImages)
			{
				// see if we need to parse 2nd face
				if (responseJson.Contains("necesita_siguiente_pagina"))
				{
					Task.Run(() =>
					{
						TopMostMessageBox.Show("Por favor introduzca la siguiente cara", "GetDocumentServer", MessageBoxButtons.OK);
						return Task.CompletedTask;
					}).Wait();

					httpClient = new HttpClient();
					try
					{
						var res = await httpClient.GetAsync(server + "/DltId/DltIdServer.dll?" +
							"DltGetDocument?usuario=" + Uri.EscapeDataString(user ?? "") + "&pwd=" + Uri.EscapeDataString(pwd ?? "") + "&tipoDocumento=0&nuevoEscaneo=0&modoPresentacion=2");
						responseJson = await res.Content.ReadAsStringAsync();
					}
					finally
					{
						httpClient.Dispose();
					}
				}
			}

			// The response is pre-built so the catch block has an object to fill; in that case the
			// raw body and the exception details go into description.
			DltIdResponse response = new DltIdResponse();
			try
			{
				response = Newtonsoft.Json.JsonConvert.DeserializeObject<DltIdResponse>(responseJson);
			}
			catch(Exception e)
			{
				response.error = -1;
				response.description = "Can not deserialize: " + responseJson + ". Exception: " + e.Message + " stack: " + e.StackTrace;
			}

			// The JSON route bypasses the DocumentInfo constructor, so the same OCRB decoding is
			// repeated here.
			if (response.documento != null && response.documento.OCRB != null)
			{
				response.documento.OCRB = response.documento.OCRB.Replace("&lt;", "<");
			}

			if (bImages)
            {
				// se we got our return and we expect more pages let's return as Ok
				if (response.documento != null && response.documento.resultado == 1)
				{
					response.documento.resultado = 0; // OK
				}
            }

			return response;
		}
	}

	// Helper for top most message box (so we don't lose focus)
	public static class TopMostMessageBox
	{
		/// <summary>
		/// Shows the message with an empty title and an OK button.
		/// </summary>
		public static DialogResult Show(string message)
		{
			return Show(message, string.Empty, MessageBoxButtons.OK);
		}

		/// <summary>
		/// Shows the message with an OK button.
		/// </summary>
		public static DialogResult Show(string message, string title)
		{
			return Show(message, title, MessageBoxButtons.OK);
		}

		public static DialogResult Show(string message, string title, MessageBoxButtons buttons)
		{
			// A 1×1 helper form owns the message box; setting TopMost on the owner keeps the box
			// above other windows. The form is shown and focused before MessageBox.Show is called.
			using (var topmostForm = new Form())
			{
				topmostForm.Size = new Size(1, 1);
				topmostForm.StartPosition = FormStartPosition.Manual;
				Rectangle rect = SystemInformation.VirtualScreen;
				topmostForm.Location = new Point(rect.Bottom + 10, rect.Right + 10);
				topmostForm.Show();
				topmostForm.Focus();
				topmostForm.BringToFront();
				topmostForm.TopMost = true;
				DialogResult result = MessageBox.Show(topmostForm, message, title, buttons);
				topmostForm.Dispose();
				return result;
			}
		}
	}
}
