/*
 * Checks the Structure and Verifier console programs against small assemblies that Mono.Cecil
 * writes into one shared temporary folder. print runs Structure.Main in-process and captures what
 * it writes to Console.Out. start runs either program as a child dotnet process and returns its
 * exit code and trimmed standard error. makeAssembly builds the input assemblies with known types
 * and returns their paths.
 */
using Mono.Cecil;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// One class, so xunit runs these one at a time while Console.Out is redirected.
public class Tests
{
    /// <summary>
    /// Created once per test run and shared by every test; files with the same name are
    /// overwritten.
    /// </summary>
    private static readonly String folder = Directory.CreateTempSubdirectory().FullName;

    private static readonly String newLine = Environment.NewLine;

    [Fact]
    public void StructurePrintsVersionSignedAndTopLevelTypes()
    {
        String fileName = makeAssembly("Plain", false);

        // Zeta is added before Alpha but expected after it, so the listing is sorted; the nested
        // Inner type and an empty <Module> are expected not to appear.
        Assert.Equal("Version [4.0] Signed [False]" + newLine + "Type A.Alpha" + newLine + "Type B.Zeta" + newLine, print(fileName));
    }

    [Fact]
    public void StructureListsModuleHoldingMemberAndPublicKey()
    {
        String output = print(makeAssembly("Filled", true));

        Assert.StartsWith("Version [4.0] Signed [True]" + newLine, output);
        // The surrounding newlines make this match a whole line, not part of another type's name.
        Assert.Contains(newLine + "Type <Module>" + newLine, output);
    }

    [Fact]
    public void VerifierWritesBackupThatStructureReadsAlike()
    {
        String fileName = Path.Combine(folder, "Copy.dll");
        // The test build's own Structure assembly serves as a real, complete input file.
        File.Copy(typeof(Structure).Assembly.Location, fileName, true);

        Verifier.Main(new String[] { fileName });

        Assert.True(File.Exists(fileName + ".bak"));
        // The .bak file and the processed file must give identical Structure output.
        Assert.Equal(print(fileName), print(fileName + ".bak"));
    }

    [Fact]
    public void ProgramsExitWithOneOnMissingArgumentOrNonAssembly()
    {
        String fileName = Path.Combine(folder, "Text.dll");
        File.WriteAllText(fileName, "not an assembly");

        foreach (String program in new String[] { "Verifier", "Structure" })
        {
            Assert.Equal((1, program + " <Name>"), start(program));
            // A text file with a .dll extension must be rejected with this message.
            Assert.Equal((1, "Format of the executable (.exe) or library (.dll) is invalid."), start(program, fileName));
        }
    }

    private static String print(String fileName)
    {
        TextWriter output = Console.Out;
        StringWriter writer = new StringWriter();

        Console.SetOut(writer);
        try
        {
            Structure.Main(new String[] { fileName });
        }
        finally
        {
            // Restoring in finally keeps a throwing Main from leaving later tests writing into
            // this writer.
            Console.SetOut(output);
        }

        return writer.ToString();
    }

    // Runs the built program in a child process, since its Main calls Environment.Exit on errors.
    private static (Int32, String) start(String program, params String[] args)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        // The program's built dll is expected beside the test binaries.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (String arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using (Process process = Process.Start(startInfo))
        {
            // Reading to the end before WaitForExit keeps a full stderr pipe from blocking the
            // child.
            String error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();

            return (process.ExitCode, error);
        }
    }

    // Types are declared out of sorted order and A.Alpha holds a nested type; a filled assembly also
    // has a global field in <Module> and a public key in its name.
    private static String makeAssembly(String name, Boolean filled)
    {
        String fileName = Path.Combine(folder, name + ".dll");

        using (AssemblyDefinition assemblyDefinition = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll))
        {
            ModuleDefinition module = assemblyDefinition.MainModule;
            TypeDefinition alpha = new TypeDefinition("A", "Alpha", TypeAttributes.Public, module.TypeSystem.Object);

            alpha.NestedTypes.Add(new TypeDefinition("", "Inner", TypeAttributes.NestedPublic, module.TypeSystem.Object));
            module.Types.Add(new TypeDefinition("B", "Zeta", TypeAttributes.Public, module.TypeSystem.Object));
            module.Types.Add(alpha);

            if (filled)
            {
                // Types[0] is the <Module> type, which Cecil creates before any added type.
                module.Types[0].Fields.Add(new FieldDefinition("global", FieldAttributes.Public | FieldAttributes.Static, module.TypeSystem.Int32));
                assemblyDefinition.Name.PublicKey = new Byte[] { 1, 2, 3, 4 };
            }

            assemblyDefinition.Write(fileName);
        }

        return fileName;
    }
}
