/*
 * Tests the DltId library against a local document server process and against local configuration
 * files. The Servidor fixture starts one server per test class on a loopback port. Each test
 * constructor resets DLT_id.ini to empty and servidor.ini to the sample document, so parameters
 * written with SetParam in one test do not carry over. Tests that raise a dialog first start a
 * helper process that waits for the titled window and presses Return, because the library call
 * blocks until the box closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DltIdNet;
using Xunit;

// The document server stand-in (stubs/dltid_server.py) on a free port, serving servidor.ini.
public class Servidor : IDisposable
{
	public readonly string Direccion;
	readonly Process proceso;

	public Servidor()
	{
		// Binding to port 0 lets the system choose a free port. The listener is stopped again so
		// the server process can bind that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		Direccion = "127.0.0.1:" + puerto;
		// The server gets the port, the credentials the tests send (usuario and secreto), and the
		// file whose text it returns as the document.
		proceso = Process.Start("python3", "dltid_server.py " + puerto + " usuario secreto servidor.ini");
		// Polls up to 100 times at 100 ms, about 10 seconds, until a connection succeeds. If none
		// does, the constructor still returns.
		for (int i = 0; i < 100; i++)
		{
			try { new TcpClient("127.0.0.1", puerto).Close(); return; }
			catch (SocketException) { Thread.Sleep(100); }
		}
	}

	public void Dispose()
	{
		proceso.Kill();
	}
}

public class DltIdTests : IClassFixture<Servidor>
{
	/// <summary>
	/// INI text used both as the server's reply and, after a prepended [CONFIGURACION] section, as
	/// the local FILEDIR input.
	/// </summary>
	const string Documento = "[DOCUMENTO]\nnumero_documento=12345678Z\nnombre=María\nOCRB=IDESP<<12\n";
	readonly Servidor servidor;

	public DltIdTests(Servidor servidor)
	{
		this.servidor = servidor;
		File.WriteAllText("DLT_id.ini", "");
		File.WriteAllText("servidor.ini", Documento);
	}

	// Presses Return in the window with that title once it shows, as a user would.
	static Process Dismiss(string title)
	{
		// The sync search waits for the window to appear, so the helper can be started before the
		// blocking call. The ^ and $ anchors require the exact title.
		return Process.Start("xdotool", "search --sync --onlyvisible --name \"^" + title + "$\" windowfocus --sync key Return");
	}

	[Fact]
	public void TopMostMessageBoxShowsTitledWindowAndReturnsOk()
	{
		Dismiss("Prueba DltId");
		Assert.Equal(DialogResult.OK, TopMostMessageBox.Show("Mensaje", "Prueba DltId", MessageBoxButtons.OK));
	}

	[Fact]
	public void SetParamThenGetParamReturnsValueAndMissingKeyThrows()
	{
		// The key is written twice so the test can check that the later value replaces the earlier
		// one.
		DltId.SetParam("CONFIGURACION", "nombre_driver", "FILEDIR");
		DltId.SetParam("SERVIDOR", "usar", "0");
		DltId.SetParam("CONFIGURACION", "nombre_driver", "TWAIN");
		Assert.Equal("TWAIN", DltId.GetParam("CONFIGURACION", "nombre_driver"));
		Assert.Equal("0", DltId.GetParam("SERVIDOR", "usar"));
		// Reading a key that was never written throws an Exception whose message starts with
		// "Failed: ".
		Assert.StartsWith("Failed: ", Assert.Throws<Exception>(() => DltId.GetParam("SERVIDOR", "puerto")).Message);
	}

	[Fact]
	public void DoOperationAnswersOrdinaryOperationsAndRefusesRegistration()
	{
		Assert.Equal(0, DltId.DoOperation(DltId.DLT_Operacion.O_TEST_DLL));
		Assert.NotEqual(0, DltId.DoOperation(DltId.DLT_Operacion.O_DIALOGO_REGISTRO));
	}

	[Fact]
	public async Task GetDocumentReadsTheLocalScannerAndPassesImagesOnlyToFiledir()
	{
		// With the FILEDIR driver, the document fields are read from DLT_id.ini itself, and the
		// image paths come back unchanged.
		File.WriteAllText("DLT_id.ini", "[CONFIGURACION]\nnombre_driver=FILEDIR\n" + Documento);
		DltIdResponse r = await DltId.GetDocument(0, "cara1.jpg", "cara2.jpg");
		Assert.Equal(0, r.error);
		Assert.Equal("12345678Z", r.documento.numero_documento);
		Assert.Equal("María", r.documento.nombre);
		Assert.Equal("IDESP<<12", r.documento.OCRB);
		Assert.Equal("cara1.jpg", r.documento.fichero_imagen1);
		Assert.Equal("cara2.jpg", r.documento.fichero_imagen2);

		// Under TWAIN the image argument is not passed through, so fichero_imagen1 is empty.
		DltId.SetParam("CONFIGURACION", "nombre_driver", "TWAIN");
		r = await DltId.GetDocument(0, "cara1.jpg");
		Assert.Equal("", r.documento.fichero_imagen1);
	}

	[Fact]
	public async Task GetDocumentWithoutDocumentReturnsNegativeErrorAndDescription()
	{
		// An empty DLT_id.ini has no driver or document, so the call fails with a negative error
		// and a null documento.
		DltIdResponse r = await DltId.GetDocument(0);
		Assert.True(r.error < 0);
		Assert.NotEqual("", r.description);
		Assert.Null(r.documento);
	}

	[Fact]
	public async Task GetDocumentIsRoutedToTheConfiguredServer()
	{
		string[] direccion = servidor.Direccion.Split(':');
		DltId.SetParam("SERVIDOR", "usar", "1");
		DltId.SetParam("CONFIGURACION", "nombre_driver", "SERVIDOR");
		DltId.SetParam("SERVIDOR", "servidor", direccion[0]);
		DltId.SetParam("SERVIDOR", "puerto", direccion[1]);
		DltId.SetParam("SERVIDOR", "usuario", "usuario");
		DltId.SetParam("SERVIDOR", "pwd", "secreto");
		DltIdResponse r = await DltId.GetDocument(0);
		Assert.Equal(0, r.error);
		Assert.Equal("12345678Z", r.documento.numero_documento);
	}

	[Fact]
	public async Task GetDocumentServerWithoutImagesReturnsFieldsWithOcrbUnescaped()
	{
		DltIdResponse r = await DltId.GetDocumentServer(0, servidor.Direccion, "usuario", "secreto");
		Assert.Equal(0, r.error);
		Assert.Equal("María", r.documento.nombre);
		Assert.Equal("IDESP<<12", r.documento.OCRB);
	}

	[Fact]
	public async Task GetDocumentServerAsksForTheSecondFace()
	{
		// With caras=2 and no image given, a box titled GetDocumentServer asks for the second
		// face. Exit code 0 shows the helper found and dismissed it.
		File.WriteAllText("servidor.ini", Documento + "caras=2\n");
		Process box = Dismiss("GetDocumentServer");
		DltIdResponse r = await DltId.GetDocumentServer(0, servidor.Direccion, "usuario", "secreto");
		Assert.True(box.WaitForExit(5000) && box.ExitCode == 0);
		Assert.Equal(0, r.documento.resultado);
		Assert.Equal("12345678Z", r.documento.numero_documento);
	}

	[Fact]
	public async Task GetDocumentServerUploadsImagesAndTakesMorePagesAsOk()
	{
		File.WriteAllText("servidor.ini", Documento + "caras=2\n");
		File.WriteAllText("cara1.jpg", "imagen de la cara 1");
		// Once an image is supplied, no box appears. The returned fichero_imagen1 holds the
		// uploaded bytes.
		DltIdResponse r = await DltId.GetDocumentServer(0, servidor.Direccion, "usuario", "secreto", "cara1.jpg");
		Assert.Equal(0, r.documento.resultado);
		Assert.Equal("imagen de la cara 1", File.ReadAllText(r.documento.fichero_imagen1));
		Assert.Equal("12345678Z", r.documento.numero_documento);
	}

	[Fact]
	public async Task GetDocumentServerWithWrongPasswordGivesStatusError()
	{
		// A wrong password surfaces as error -1000, with the server's Unauthorized status in
		// description.
		DltIdResponse r = await DltId.GetDocumentServer(0, servidor.Direccion, "usuario", "otra");
		Assert.Equal(-1000, r.error);
		Assert.Contains("Unauthorized", r.description);
	}
}
