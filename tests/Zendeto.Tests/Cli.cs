[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zendeto.Tests;

/// <summary>Runs the program (zendeto, or zendeto-pg) in process, as its Main joins it, with captured console streams.</summary>
internal static class Cli
{
    public static string Root { get; } = FindRoot();

    public static string Example(string name) => Path.Combine(Root, "examples", name);

    public static (int Code, string Out, string Err) Run(params string[] args) => RunWithInput(null, args);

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
        var folder = Directory.CreateTempSubdirectory("zendeto-test-").FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "examples", "schemas.json"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
