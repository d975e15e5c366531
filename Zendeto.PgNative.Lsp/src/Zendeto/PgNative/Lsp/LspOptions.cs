/*
 * Builds the server's startup options by layering command-line flags over environment variables
 * over built-in defaults. Each setting starts from a default, a set environment variable replaces
 * it, and a later flag replaces that. Capabilities come either from a profile's default set or
 * from an explicit comma-separated list, whichever was applied last. Flag values are read through
 * Value, which advances the shared loop index so a value is not scanned again as a flag.
 */
namespace Zendeto.PgNative.Lsp;

internal sealed record LspOptions(
    bool Tcp,
    string Host,
    int Port,
    string WorkspaceRoot,
    int TargetDialectVersion,
    string ArtifactProfile,
    IReadOnlySet<string> ArtifactCapabilities,
    string BackendCli)
{
    public static LspOptions Parse(string[] args)
    {
        var tcp = false;
        var host = "127.0.0.1";
        var port = 2087;
        // When these environment variables are unset, the defaults are the process directory,
        // dialect 18 and profile "full". Only the major part of a parsed version is kept.
        var workspaceRoot = Environment.GetEnvironmentVariable("ZENDETO_LSP_WORKSPACE_ROOT") ?? Environment.CurrentDirectory;
        var dialectVersion = PostgresVersion.Parse(Environment.GetEnvironmentVariable("ZENDETO_LSP_TARGET_DIALECT_VERSION") ?? "18").Major;
        var profile = Environment.GetEnvironmentVariable("ZENDETO_ARTIFACT_PROFILE") ?? "full";
        IReadOnlySet<string> capabilities = DefaultCapabilities(profile);
        var envCapabilities = Environment.GetEnvironmentVariable("ZENDETO_ARTIFACT_CAPABILITIES");
        // A non-blank capability list in the environment replaces the profile defaults entirely
        // rather than adding to them.
        if (!string.IsNullOrWhiteSpace(envCapabilities))
        {
            capabilities = ParseCsvSet(envCapabilities);
        }

        string? backendCli = null;
        // Unrecognized arguments fall through the switch and are skipped without error.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--tcp":
                    tcp = true;
                    break;
                case "--host":
                    host = Value(args, ref i);
                    break;
                case "--port":
                    port = int.Parse(Value(args, ref i));
                    break;
                case "--workspace-root":
                    workspaceRoot = Value(args, ref i);
                    break;
                case "--target-dialect-version":
                    dialectVersion = PostgresVersion.Parse(Value(args, ref i)).Major;
                    break;
                case "--artifact-profile":
                    profile = Value(args, ref i);
                    // Changing the profile resets the capabilities. With "--artifact-capabilities
                    // compile --artifact-profile demo", the explicit list is discarded and the
                    // demo defaults remain.
                    capabilities = DefaultCapabilities(profile);
                    break;
                case "--artifact-capabilities":
                    capabilities = ParseCsvSet(Value(args, ref i));
                    break;
                case "--backend-cli":
                    backendCli = Value(args, ref i);
                    break;
                case "--parser-backend":
                    // The value is consumed first, so a trailing flag with no value raises the
                    // missing-value error instead of this one.
                    _ = Value(args, ref i);
                    throw new ArgumentException("--parser-backend was removed; the C# PostgreSQL LSP always uses tree-sitter parsing.");
                case "--backend":
                case "--log-level":
                case "--wire-trace":
                case "--wire-trace-file":
                    // These accepted flags take an optional value: the next argument is skipped
                    // only when it exists and does not start with '-'.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                    {
                        i++;
                    }

                    break;
            }
        }

        // A relative workspace root is resolved against the current directory to give an absolute
        // path.
        return new LspOptions(tcp, host, port, Path.GetFullPath(workspaceRoot), dialectVersion, profile, capabilities, backendCli!);
    }

    private static IReadOnlySet<string> DefaultCapabilities(string profile)
    {
        // The set ignores case. Every profile gets these three capabilities, and any profile other
        // than demo, in any casing, also gets reverse and debugger.
        var capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "compile", "formatter-hooks", "lsp-jsonrpc" };
        if (!profile.Equals("demo", StringComparison.OrdinalIgnoreCase))
        {
            capabilities.Add("reverse");
            capabilities.Add("debugger");
        }

        return capabilities;
    }

    /// <summary>
    /// Example: " compile, Debugger,," splits into {compile, Debugger}. Lookups ignore case, and
    /// entries that differ only in case collapse into one.
    /// </summary>
    private static IReadOnlySet<string> ParseCsvSet(string raw)
        => raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(static value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves index onto the value so the caller's loop resumes after it. If the flag is the last
    /// argument, the error names that flag.
    /// </summary>
    private static string Value(string[] args, ref int index)
    {
        index++;
        if (index >= args.Length) throw new ArgumentException($"Missing value for {args[index - 1]}.");
        return args[index];
    }
}
