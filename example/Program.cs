using System;
using DltIdNet;
using Newtonsoft.Json;

// Reads a document with DltId.GetDocument and prints the response.
// Arguments: [tipoDocumento [imagen1 [imagen2]]]
class Program
{
	static void Main(string[] args)
	{
		int tipo = args.Length > 0 ? int.Parse(args[0]) : 0;
		DltIdResponse response = DltId.GetDocument(tipo, args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null).Result;
		Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
	}
}
