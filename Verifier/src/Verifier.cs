/*
 * Reads the assembly named by the single argument into memory with Mono.Cecil and writes it back
 * beside the input with ".bak" appended, exiting with status 1 on a wrong argument count or any
 * exception.
 */
using System;
using System.IO;
using Mono.Cecil;

public class Verifier
{
	public static void Main (string[] args)
	{
		if (args.Length != 1) {
			Console.Error.WriteLine ("Verifier <Name>");
			Environment.Exit (1);
		}

		try {
			String name = args [0];
			using (var assemblyResolver = new DefaultAssemblyResolver ())
			using (var assembly = AssemblyDefinition.ReadAssembly (name, new ReaderParameters
			                                                            { InMemory = true,
					AssemblyResolver = assemblyResolver
			})) {
				// Lets the resolver find referenced assemblies in the input file's own folder, in
				// case the write step needs to resolve them.
				assemblyResolver.AddSearchDirectory (Path.GetDirectoryName (args[0]));
				assembly.Write (name + ".bak");
			}
		} catch (Exception e) {
			Console.Error.WriteLine (e.Message);
			Environment.Exit (1);
		}
	}
}
