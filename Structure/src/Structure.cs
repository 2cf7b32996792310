/*
 * Reads the .NET assembly named on the command line with Mono.Cecil and prints its runtime
 * version, whether its name carries a public key, and the sorted full names of its top-level
 * types. Main reads the assembly, then fills one shared sorted set by walking processAssembly,
 * processModule and processType. The set is printed once the walk is done. Any failure prints the
 * exception message to standard error and exits with code 1.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;

public class Structure
{

    public static void Main(String[] args)
    {
        // Exactly one argument, the assembly path, is accepted; anything else prints a usage line
        // and exits with code 1.
        Boolean isCommandLineValid = args.Length == 1;

        if (false == isCommandLineValid)
        {
            Console.Error.WriteLine("Structure <Name>");
            Environment.Exit(1);
        }

        try
        {
            String fileName = args[0];

            // The resolver is handed to the reader so referenced assemblies can be located; both
            // resolver and assembly are disposed after printing.
            using (IAssemblyResolver assemblyResolver = new DefaultAssemblyResolver())
            {
                ReaderParameters readerParameters = new ReaderParameters()
                {
                    AssemblyResolver = assemblyResolver,
                };

                using (AssemblyDefinition assemblyDefinition = AssemblyDefinition.ReadAssembly(fileName, readerParameters))
                {
                    String version = getVersion(assemblyDefinition);
                    Boolean signed = getSigned(assemblyDefinition);

                    // A sorted set drops duplicate full names and gives them back in sorted order
                    // for printing.
                    ISet<String> set = new SortedSet<String>();

                    processAssembly(assemblyDefinition, set);

                    String[] types = new String[set.Count];

                    set.CopyTo(types, 0);

                    Console.WriteLine("Version [" + version + "] Signed [" + signed + "]");
                    for (Int32 i = 0; i < types.Length; i++)
                    {
                        Console.WriteLine("Type " + types[i]);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);

            Environment.Exit(1);
        }
    }

    internal static String getVersion(AssemblyDefinition assemblyDefinition)
    {
        // The runtime enum name becomes a dotted version, e.g. Net_4_0 loses its prefix and turns
        // into 4.0.
        String version = assemblyDefinition.MainModule.Runtime.ToString();

        if (version.StartsWith("Net_"))
            version = version.Substring("Net_".Length);

        version = version.Replace('_', '.');

        return version;
    }

    internal static Boolean getSigned(AssemblyDefinition assemblyDefinition) 
    {
        // Only the presence of a public key in the name is checked, not any signature.
        Boolean signed = assemblyDefinition.Name.HasPublicKey;

        return signed;
    }

    internal static void processAssembly(AssemblyDefinition assemblyDefinition, ISet<String> types)
    {
        foreach (ModuleDefinition moduleDefinition in assemblyDefinition.Modules)
        {
            processModule(moduleDefinition, types);
        }
    }

    internal static void processModule(ModuleDefinition moduleDefinition, ISet<String> types)
    {
        foreach (TypeDefinition typeDefinition in moduleDefinition.Types)
        {
            // Nested types are never visited; only types without a declaring type are recorded.
            Boolean isTopLevel = typeDefinition.DeclaringType == null;

            if (true == isTopLevel)
            {
                processType(typeDefinition, types);
            }
        }
    }

    internal static void processType(TypeDefinition typeDefinition, ISet<String> types)
    {
        // The first row of the type definition table is skipped only when it has no fields,
        // properties, methods, events or nested types; otherwise it is listed too.
        Boolean ignore = typeDefinition.MetadataToken.RID == 0x00000001 && isEmpty(typeDefinition);
        if (true == ignore) return;

        types.Add(typeDefinition.FullName);
    }

    internal static Boolean isEmpty(TypeDefinition typeDefinition)
    {
        if (typeDefinition.Fields.Count == 0 && typeDefinition.Properties.Count == 0 && typeDefinition.Methods.Count == 0 && typeDefinition.Events.Count == 0 && typeDefinition.NestedTypes.Count == 0)
            return true;

        return false;
    }

}
