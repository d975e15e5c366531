/*
 * Invokes the program's entry point in process with Console streams swapped for string buffers,
 * and provides temp-file and example-project helpers for the tests. Console redirection is
 * process-wide, so parallel tests would mix each other's output; the assembly attribute turns
 * parallelization off for that reason. CopyProject and Rerun work as a pair: the copy gives Rerun
 * a project whose generated outputs must already exist before it ages them.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zendeto.Tests;

/// <summary>Runs the program (zendeto, or zendeto-pg) in process, as its Main joins it, with captured console streams.</summary>
internal static class Cli
{
    /// <summary>
    /// Computed once, when the class is first used.
    /// </summary>
    public static string Root { get; } = FindRoot();

    public static string Example(string name) => Path.Combine(Root, "examples", name);

    public static (int Code, string Out, string Err) Run(params string[] args) => RunWithInput(null, args);

    /// <summary>
    /// The original streams are saved before any swap and restored in finally, even when Main
    /// throws. Standard input is replaced only when input is non-null, so Run leaves the real stdin
    /// in place.
    /// </summary>
    public static (int Code, string Out, string Err) RunWithInput(string? input, params string[] args)
    {
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        if (input is not null) Console.SetIn(new StringReader(input));
        try
        {
            // The entry point, whatever its access: this file also runs the PostgreSQL program.
            return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }
    }

    public static string TempFile(string name, string text)
    {
        // Every call makes a new directory, so tests can reuse names such as q.sql without
        // collisions. Nothing is deleted afterwards.
        var folder = Directory.CreateTempSubdirectory("zendeto-test-").FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A copy of an example project folder: project.json, schemas.json and its two modules.</summary>
    public static string CopyProject(string example)
    {
        var root = Directory.CreateTempSubdirectory("zendeto-" + example + "-").FullName;
        // Only these four files are copied. Their parent folders (such as src) are created first
        // because File.Copy does not create directories.
        foreach (var file in new[] { "project.json", "schemas.json", "src/orders.zendeto", "src/revenue.zendeto" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.Copy(Path.Combine(Example(example), file), Path.Combine(root, file));
        }

        return root;
    }

    /// <summary>Ages both outputs, edits orders.zendeto, reruns compile --incremental; tells which outputs were rewritten.</summary>
    public static (bool Orders, bool Revenue) Rerun(string root, Func<string, string> edit)
    {
        // The fixed past time is the baseline: an output whose write time differs afterwards was
        // rewritten by the compile. The generated .sql files must already exist, or setting their
        // time throws.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var outputs = new[] { "orders", "revenue" }.Select(name => Path.Combine(root, "generated", name + ".sql")).ToArray();
        foreach (var output in outputs) File.SetLastWriteTimeUtc(output, old);
        var source = Path.Combine(root, "src", "orders.zendeto");
        File.WriteAllText(source, edit(File.ReadAllText(source)));
        // The incremental compile must succeed, otherwise the helper fails the test itself.
        Assert.Equal(0, Run("compile", root, "--incremental").Code);
        return (File.GetLastWriteTimeUtc(outputs[0]) != old, File.GetLastWriteTimeUtc(outputs[1]) != old);
    }

    private static string FindRoot()
    {
        // The test binaries must sit somewhere below a folder holding examples/schemas.json, which
        // marks the repository root.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "examples", "schemas.json"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
