/*
 * Holds the document fields that DltId.GetDocument passes by reference to the native
 * DLT_GET_DOCUMENT2W call, and DocumentInfo copies them into a managed object afterwards. A C#
 * struct has sequential layout by default, so the native side reads and writes these fields by
 * position: reordering, inserting or removing a field would shift every field after it.
 */
using System.Runtime.InteropServices;

namespace DltIdNet
{
	public struct DLT_ID_Doc2
	{
		/// <summary>
		/// Each field crosses the boundary as a BSTR. Null strings go across as null pointers, and
		/// because the struct is passed by ref, the values the library writes come back as managed
		/// strings.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string numero_documento;

		[MarshalAs(UnmanagedType.BStr)]
		public string numero_passaporte;

		[MarshalAs(UnmanagedType.BStr)]
		public string numero_soporte;

		[MarshalAs(UnmanagedType.BStr)]
		public string tipo_documento;

		[MarshalAs(UnmanagedType.BStr)]
		public string apellido1;

		[MarshalAs(UnmanagedType.BStr)]
		public string apellido2;

		[MarshalAs(UnmanagedType.BStr)]
		public string nombre;

		[MarshalAs(UnmanagedType.BStr)]
		public string sexo;

		[MarshalAs(UnmanagedType.BStr)]
		public string pais;

		[MarshalAs(UnmanagedType.BStr)]
		public string nacionalidad;

		[MarshalAs(UnmanagedType.BStr)]
		public string domicilio1;

		[MarshalAs(UnmanagedType.BStr)]
		public string domicilio2;

		[MarshalAs(UnmanagedType.BStr)]
		public string domicilio3;

		[MarshalAs(UnmanagedType.BStr)]
		public string domicilio4;

		[MarshalAs(UnmanagedType.BStr)]
		public string codigo_postal;

		[MarshalAs(UnmanagedType.BStr)]
		public string localidad_nacimiento;

		[MarshalAs(UnmanagedType.BStr)]
		public string provincia_nacimiento;

		[MarshalAs(UnmanagedType.BStr)]
		public string hijo_de;

		[MarshalAs(UnmanagedType.BStr)]
		public string fecha_nacimiento;

		[MarshalAs(UnmanagedType.BStr)]
		public string fecha_validez;

		[MarshalAs(UnmanagedType.BStr)]
		public string fecha_expedicion;

		[MarshalAs(UnmanagedType.BStr)]
		public string OCRB;

		/// <summary>
		/// GetDocument sets both image fields to caller-supplied file paths, but only when the
		/// driver is FILEDIR. In every other case they are left null before the native call.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string fichero_imagen1;

		[MarshalAs(UnmanagedType.BStr)]
		public string fichero_imagen2;

		[MarshalAs(UnmanagedType.BStr)]
		public string fichero_fotografia;

		[MarshalAs(UnmanagedType.BStr)]
		public string fichero_firma;
	}

}
