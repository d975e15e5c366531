/*
 * Turns a raw argument array into an immutable CliOptions record. The first argument selects the
 * command, and the rest are scanned left to right: each recognised switch updates a local, and
 * bare words become the single input path. After the scan, cross-option and per-command checks
 * reject combinations the chosen command cannot use, then the output format text is converted and
 * the record is built. Help requests and errors are thrown as CliHelpException and
 * CliUsageException rather than returned, so callers must catch both. Artifact settings start from
 * environment variables, and switches override them.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative.Cli;

internal sealed partial record CliOptions(
    string Command,
    string Dialect,
    DialectVersion Version,
    bool VersionWasExplicit,
    string? InputPath,
    string? TargetPath,
    string? CatalogPath,
    bool Strict,
    JsonOutputFormat OutputFormat,
    int? Jobs,
    bool Incremental,
    bool Force,
    string? CachePath,
    bool DeleteStaleOutputs,
    bool FormatCheck,
    bool FormatWrite,
    int FormatWidth,
    string ArtifactProfile,
    IReadOnlySet<string> ArtifactCapabilities
)
{
    /// <summary>
    /// Requires args[0] to be a member of supportedCommands under that set's own comparer. Later
    /// command comparisons are case-insensitive, and the command is stored exactly as typed.
    /// </summary>
    public static CliOptions Parse(string[] args, ISet<string> supportedCommands)
    {
        if (args.Length == 0)
        {
            throw new CliHelpException(Usage());
        }

        // Help is tested before membership, so "help", "-h" and "--help" print the general usage
        // even when they are not in supportedCommands.
        if (IsHelp(args[0]))
        {
            throw new CliHelpException(Usage());
        }

        if (!supportedCommands.Contains(args[0]))
        {
            throw new CliUsageException($"Unknown command '{args[0]}'.\n{Usage()}");
        }

        var command = args[0];
        var dialect = DefaultDialect;
        var version = DefaultVersion;
        var versionWasExplicit = false;
        string? inputPath = null;
        string? targetPath = null;
        string? catalogPath = null;
        // Each *WasExplicit flag records that the user supplied a switch at all, so validation can
        // reject it for the wrong command even when its value matches the default. For example,
        // "parse x.sql --no-incremental" leaves incremental false but still fails.
        var stdinWasExplicit = false;
        var catalogWasExplicit = false;
        var strict = false;
        var strictWasExplicit = false;
        var outputFormatText = "json";
        var outputFormatWasExplicit = false;
        int? jobs = null;
        var projectOptionWasExplicit = false;
        var incremental = false;
        var force = false;
        string? cachePath = null;
        var deleteStaleOutputs = false;
        var formatCheck = false;
        var formatWrite = false;
        var formatWidth = ZendetoFormatOptions.Default.MaxLineLength;
        var formatWidthWasExplicit = false;
        // Environment-derived artifact settings never set artifactOptionWasExplicit, so they apply
        // silently to every command without tripping the reverse/capabilities restriction.
        var artifactProfile = Environment.GetEnvironmentVariable("ZENDETO_ARTIFACT_PROFILE") ?? "full";
        var artifactOptionWasExplicit = false;
        var artifactCapabilities = DefaultCapabilities(artifactProfile);
        var capabilitiesFromEnvironment = Environment.GetEnvironmentVariable("ZENDETO_ARTIFACT_CAPABILITIES");
        // The capabilities variable replaces the profile's defaults rather than adding to them,
        // and a blank or whitespace-only value is ignored.
        if (!string.IsNullOrWhiteSpace(capabilitiesFromEnvironment))
        {
            artifactCapabilities = ParseCsvSet(capabilitiesFromEnvironment);
        }

        // Scanning starts at 1 to skip the command. A repeated switch simply overwrites the
        // earlier value, so the last occurrence wins, except for inputs, which SetInputPath
        // refuses to replace.
        for (var index = 1; index < args.Length; index++)
        {
            var arg = args[index];
            if (arg == "--stdin")
            {
                SetInputPath(ref inputPath, "-", isStdin: true);
                stdinWasExplicit = true;
                continue;
            }

            if (arg is "-d" or "--dialect")
            {
                dialect = Value(args, ref index);
                continue;
            }

            // The slice offset equals the prefix length ("--dialect=" is 10 characters), as in
            // every "=" branch below. An empty suffix yields an empty string, not an error.
            if (arg.StartsWith("--dialect=", StringComparison.Ordinal))
            {
                dialect = arg[10..];
                continue;
            }

            // The three aliases all write catalogPath and set the same flag, so later validation
            // reports them all as --catalog.
            if (arg is "--catalog" or "--schema" or "--schema-catalog")
            {
                catalogPath = Value(args, ref index);
                catalogWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--catalog=", StringComparison.Ordinal))
            {
                catalogPath = arg[10..];
                catalogWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--schema=", StringComparison.Ordinal))
            {
                catalogPath = arg[9..];
                catalogWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--schema-catalog=", StringComparison.Ordinal))
            {
                catalogPath = arg[17..];
                catalogWasExplicit = true;
                continue;
            }

            // All three spellings feed ParseVersion, and any one of them marks the version as
            // explicit for consumers of VersionWasExplicit.
            if (arg == VersionSwitch || arg is "--dialect-version" or "--target-dialect-version")
            {
                version = ParseVersion(Value(args, ref index));
                versionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith(VersionSwitch + "=", StringComparison.Ordinal))
            {
                version = ParseVersion(arg[(VersionSwitch.Length + 1)..]);
                versionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--dialect-version=", StringComparison.Ordinal))
            {
                version = ParseVersion(arg[18..]);
                versionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--target-dialect-version=", StringComparison.Ordinal))
            {
                version = ParseVersion(arg[25..]);
                versionWasExplicit = true;
                continue;
            }

            // This --format selects JSON layout for JSON-output commands. It is unrelated to the
            // format command, whose switches are --check, --write and --width.
            if (arg == "--format")
            {
                outputFormatText = Value(args, ref index);
                outputFormatWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--format=", StringComparison.Ordinal))
            {
                outputFormatText = arg[9..];
                outputFormatWasExplicit = true;
                continue;
            }

            // "auto" and an absent switch both leave jobs null, but only the switch marks the
            // project option as explicit.
            if (arg == "--jobs")
            {
                jobs = ParseJobs(Value(args, ref index));
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--jobs=", StringComparison.Ordinal))
            {
                jobs = ParseJobs(arg[7..]);
                projectOptionWasExplicit = true;
                continue;
            }

            // --incremental and --no-incremental both count as explicit, and whichever appears
            // last decides the value.
            if (arg == "--incremental")
            {
                incremental = true;
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg == "--no-incremental")
            {
                incremental = false;
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg == "--force")
            {
                force = true;
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg == "--cache")
            {
                cachePath = Value(args, ref index);
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--cache=", StringComparison.Ordinal))
            {
                cachePath = arg[8..];
                projectOptionWasExplicit = true;
                continue;
            }

            if (arg == "--delete-stale-outputs")
            {
                deleteStaleOutputs = true;
                projectOptionWasExplicit = true;
                continue;
            }

            // --check and --write set no explicit flag. Their own values are validated after the
            // loop.
            if (arg == "--check")
            {
                formatCheck = true;
                continue;
            }

            if (arg == "--write")
            {
                formatWrite = true;
                continue;
            }

            if (arg is "--width" or "--max-line-length")
            {
                // The switch is passed as typed, so the error message names whichever alias the
                // user used.
                formatWidth = ParsePositiveInteger(Value(args, ref index), arg);
                formatWidthWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--width=", StringComparison.Ordinal))
            {
                formatWidth = ParsePositiveInteger(arg[8..], "--width");
                formatWidthWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--max-line-length=", StringComparison.Ordinal))
            {
                formatWidth = ParsePositiveInteger(arg[18..], "--max-line-length");
                formatWidthWasExplicit = true;
                continue;
            }

            if (arg is "-t" or "--target")
            {
                targetPath = Value(args, ref index);
                continue;
            }

            if (arg.StartsWith("--target=", StringComparison.Ordinal))
            {
                targetPath = arg[9..];
                continue;
            }

            // Choosing a profile resets capabilities to that profile's defaults, discarding any
            // earlier --artifact-capabilities or environment list. "--artifact-capabilities=a
            // --artifact-profile demo" ends with the demo set, while the reverse order keeps {a}.
            if (arg == "--artifact-profile")
            {
                artifactProfile = Value(args, ref index);
                artifactOptionWasExplicit = true;
                artifactCapabilities = DefaultCapabilities(artifactProfile);
                continue;
            }

            if (arg.StartsWith("--artifact-profile=", StringComparison.Ordinal))
            {
                artifactProfile = arg[19..];
                artifactOptionWasExplicit = true;
                artifactCapabilities = DefaultCapabilities(artifactProfile);
                continue;
            }

            if (arg == "--artifact-capabilities")
            {
                artifactCapabilities = ParseCsvSet(Value(args, ref index));
                artifactOptionWasExplicit = true;
                continue;
            }

            if (arg.StartsWith("--artifact-capabilities=", StringComparison.Ordinal))
            {
                artifactCapabilities = ParseCsvSet(arg[24..]);
                artifactOptionWasExplicit = true;
                continue;
            }

            if (arg == "--parser-backend")
            {
                // The value is consumed first, so a trailing "--parser-backend" reports a missing
                // value. Otherwise this switch always throws.
                Value(args, ref index);
                throw new CliUsageException(ParserBackendRemoved);
            }

            if (arg == "--strict")
            {
                strict = true;
                strictWasExplicit = true;
                continue;
            }

            if (arg is "-f" or "-i" or "--file" or "--input")
            {
                SetInputPath(ref inputPath, Value(args, ref index), isStdin: false);
                continue;
            }

            // Help after the command throws usage text headed with that command instead of the
            // full command list.
            if (arg is "-h" or "--help")
            {
                throw new CliHelpException(Usage(command));
            }

            // A lone "-" also lands here, so standard input can be selected only through --stdin.
            if (arg.StartsWith('-'))
            {
                throw new CliUsageException($"Unknown option '{arg}'.");
            }

            // Any other bare word is an input path. A second one throws from SetInputPath.
            SetInputPath(ref inputPath, arg, isStdin: false);
        }

        // These checks run after the whole scan, so errors depend on the final combination, not on
        // argument order. Their sequence decides which message is reported when several apply.
        if (outputFormatWasExplicit && !IsJsonOutputCommand(command))
        {
            throw new CliUsageException($"--format is supported only by JSON-output commands, not '{command}'.");
        }

        if (!command.Equals("format", StringComparison.OrdinalIgnoreCase) && (formatCheck || formatWrite))
        {
            throw new CliUsageException("--check and --write are supported only by format.");
        }

        if (formatCheck && formatWrite)
        {
            throw new CliUsageException("--check cannot be combined with --write.");
        }

        if (formatCheck && targetPath is not null)
        {
            throw new CliUsageException("--target cannot be combined with format --check.");
        }

        if (formatWrite && targetPath is not null)
        {
            throw new CliUsageException("--target cannot be combined with format --write.");
        }

        // Runs before ParseOutputFormat, so a bad --format value on a non-JSON command is reported
        // as a command mismatch and not as an unsupported value.
        ValidateCommandSpecificOptions(
            command,
            inputPath,
            stdinWasExplicit: stdinWasExplicit,
            catalogWasExplicit: catalogWasExplicit,
            strictWasExplicit: strictWasExplicit,
            projectOptionWasExplicit: projectOptionWasExplicit,
            formatWidthWasExplicit: formatWidthWasExplicit,
            artifactOptionWasExplicit: artifactOptionWasExplicit);

        var outputFormat = ParseOutputFormat(outputFormatText);

        return new CliOptions(
            command,
            dialect,
            version,
            versionWasExplicit,
            inputPath,
            targetPath,
            catalogPath,
            strict,
            outputFormat,
            jobs,
            incremental,
            force,
            cachePath,
            deleteStaleOutputs,
            formatCheck,
            formatWrite,
            formatWidth,
            artifactProfile,
            artifactCapabilities);
    }

    private static bool IsHelp(string arg) =>
        arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
            || arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
            || arg.Equals("help", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first input is stored. On a second input, the message depends on whether stdin is
    /// involved. "a.sql --stdin" stores a.sql, then the stdin call gets the stdin message. "a.sql
    /// b.sql" gets "Only one input". "-i - b.sql" stores "-", so it also gets the stdin message.
    /// </summary>
    private static void SetInputPath(ref string? inputPath, string? value, bool isStdin)
    {
        if (inputPath is not null)
        {
            if (inputPath == "-" || isStdin)
            {
                throw new CliUsageException("--stdin cannot be combined with a file input.");
            }

            throw new CliUsageException("Only one input is supported.");
        }

        inputPath = value;
    }

    /// <summary>
    /// With a command, the header names just that command. Without one, it lists the command set
    /// shown here, which is written separately from supportedCommands.
    /// </summary>
    private static string Usage(string? command = null)
    {
        var commandList = "parse|lower|render|check|reverse|inspect-sql|inspect-catalog|compile|format|capabilities";
        var usage = command is null ? $"Usage: {ProgramName} <{commandList}> [options]" : $"Usage: {ProgramName} {command} [options]";
        return usage + $"\nOptions: -i|--input <path>, --stdin, -d|--dialect {DefaultDialect}, -t|--target <path>, --format json|pretty-json, --strict";
    }


    /// <summary>
    /// Only these five commands accept --format. Every other command must run without it.
    /// </summary>
    private static bool IsJsonOutputCommand(string command) =>
        command.Equals("parse", StringComparison.OrdinalIgnoreCase)
        || command.Equals("lower", StringComparison.OrdinalIgnoreCase)
        || command.Equals("check", StringComparison.OrdinalIgnoreCase)
        || command.Equals("inspect-sql", StringComparison.OrdinalIgnoreCase)
        || command.Equals("inspect-catalog", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in a fixed order, so for capabilities with --catalog the capabilities-specific
    /// message appears before the generic catalog one.
    /// </summary>
    private static void ValidateCommandSpecificOptions(
        string command,
        string? inputPath,
        bool stdinWasExplicit,
        bool catalogWasExplicit,
        bool strictWasExplicit,
        bool projectOptionWasExplicit,
        bool formatWidthWasExplicit,
        bool artifactOptionWasExplicit)
    {
        if (command.Equals("capabilities", StringComparison.OrdinalIgnoreCase))
        {
            if (inputPath is not null)
            {
                throw new CliUsageException("capabilities does not accept input.");
            }

            if (catalogWasExplicit)
            {
                throw new CliUsageException("--catalog is not supported by capabilities.");
            }
        }

        // Only an explicit --stdin is rejected here. A file path or bare word passes for
        // inspect-catalog.
        if (command.Equals("inspect-catalog", StringComparison.OrdinalIgnoreCase) && stdinWasExplicit)
        {
            throw new CliUsageException("inspect-catalog does not accept --stdin.");
        }

        if (catalogWasExplicit && !SupportsCatalogOption(command))
        {
            throw new CliUsageException($"--catalog is not supported by {command}.");
        }

        if (strictWasExplicit && !command.Equals("reverse", StringComparison.OrdinalIgnoreCase) && !command.Equals("inspect-sql", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException("--strict is supported only by reverse and inspect-sql.");
        }

        if (projectOptionWasExplicit && !command.Equals("compile", StringComparison.OrdinalIgnoreCase) && !command.Equals("render", StringComparison.OrdinalIgnoreCase) && !command.Equals("check", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException("--jobs, --incremental, --force, --cache, and --delete-stale-outputs are supported only by compile, render, and check.");
        }

        if (formatWidthWasExplicit && !command.Equals("format", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException("--width is supported only by format.");
        }

        if (artifactOptionWasExplicit && !command.Equals("reverse", StringComparison.OrdinalIgnoreCase) && !command.Equals("capabilities", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException("--artifact-profile and --artifact-capabilities are supported only by reverse and capabilities.");
        }
    }

    /// <summary>
    /// Commands missing from this list, such as parse, format and capabilities, reject --catalog,
    /// --schema and --schema-catalog.
    /// </summary>
    private static bool SupportsCatalogOption(string command)
    {
        return command.Equals("compile", StringComparison.OrdinalIgnoreCase)
            || command.Equals("render", StringComparison.OrdinalIgnoreCase)
            || command.Equals("check", StringComparison.OrdinalIgnoreCase)
            || command.Equals("lower", StringComparison.OrdinalIgnoreCase)
            || command.Equals("reverse", StringComparison.OrdinalIgnoreCase)
            || command.Equals("inspect-sql", StringComparison.OrdinalIgnoreCase)
            || command.Equals("inspect-catalog", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching ignores case, so "JSON" maps to CompactJson. The default text "json" makes compact
    /// output the result when --format is absent.
    /// </summary>
    private static JsonOutputFormat ParseOutputFormat(string value)
    {
        if (value.Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            return JsonOutputFormat.CompactJson;
        }

        if (value.Equals("pretty-json", StringComparison.OrdinalIgnoreCase))
        {
            return JsonOutputFormat.PrettyJson;
        }

        throw new CliUsageException($"Unsupported --format '{value}'. Expected 'json' or 'pretty-json'.");
    }

    /// <summary>
    /// Returns null for "auto", otherwise a positive int. "0", "-2", non-numeric text and values
    /// outside the int range (where TryParse returns false) all throw the same message.
    /// </summary>
    private static int? ParseJobs(string value)
    {
        if (value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!int.TryParse(value, out var parsed) || parsed <= 0)
        {
            throw new CliUsageException("--jobs must be a positive integer or 'auto'.");
        }

        return parsed;
    }

    /// <summary>
    /// Same rule as ParseJobs but with no "auto" escape. optionName appears only in the error
    /// message.
    /// </summary>
    private static int ParsePositiveInteger(string value, string optionName)
    {
        if (!int.TryParse(value, out var parsed) || parsed <= 0)
        {
            throw new CliUsageException($"{optionName} must be a positive integer.");
        }

        return parsed;
    }

    /// <summary>
    /// The "demo" profile (any case) gets three capabilities. Every other profile name, including
    /// "full" or an unrecognised one, gets the same six. The set compares case-insensitively, so
    /// later lookups ignore case.
    /// </summary>
    private static IReadOnlySet<string> DefaultCapabilities(string profile)
    {
        var capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "compile",
            "formatter-hooks",
            "lsp-jsonrpc",
        };
        if (!profile.Equals("demo", StringComparison.OrdinalIgnoreCase))
        {
            capabilities.Add("reverse");
            capabilities.Add("debugger");
            capabilities.Add("mcp");
        }
        return capabilities;
    }

    /// <summary>
    /// Splits on commas, trims each piece, drops empties and removes duplicates ignoring case. For
    /// example, " a, ,B,A " becomes {a, B}. An empty or all-comma value gives an empty set, which
    /// the command-line forms accept and the environment path skips when blank.
    /// </summary>
    private static IReadOnlySet<string> ParseCsvSet(string raw) =>
        raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Advances index onto the value so the caller's loop increment moves past it. The
    /// missing-value message names the switch at the previous position. The value is not checked,
    /// so "--target --strict" takes "--strict" as the target path.
    /// </summary>
    private static string Value(string[] args, ref int index)
    {
        index++;
        if (index >= args.Length)
        {
            throw new CliUsageException($"Missing value for {args[index - 1]}.");
        }

        return args[index];
    }
}

/// <summary>
/// Selected by ParseOutputFormat: "json" maps to CompactJson and "pretty-json" to PrettyJson.
/// </summary>
internal enum JsonOutputFormat
{
    CompactJson = 0,
    PrettyJson = 1,
}
