/*
 * Runs one CLI command for the clickhouse dialect and returns its exit code, where 1 means
 * failure. RunCommand first handles the commands that need no source (capabilities,
 * inspect-catalog) and project directories, which go to CompileProject. It then reads the source
 * and handles parse and format, which need no catalog. After loading the catalog it handles
 * reverse and inspect-sql, and sends every other command through ClickHouseCompiler. Most paths
 * fail only on error-severity diagnostics (ExitCode); reverse and inspect-sql under --strict are
 * stricter.
 */
using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

internal partial class Program
{
    internal static int Main(string[] args) => Run(args);

    private static int RunCommand(CliOptions options)
    {
        if (!options.Dialect.Equals("clickhouse", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException($"Unsupported dialect '{options.Dialect}'. Expected 'clickhouse'.");
        }

        // Commands match case-insensitively, so "Parse" and "parse" take the same branch.
        var command = options.Command.ToLowerInvariant();
        switch (command)
        {
            case "capabilities":
                WriteTextOutput(Capabilities(options.ArtifactCapabilities), options.TargetPath);
                return 0;
            case "inspect-catalog":
                // The summary is written even when the catalog file is missing; the exit code then
                // reports the failure.
                var catalogPath = options.CatalogPath ?? options.InputPath;
                WriteJson(CatalogSummary(catalogPath), options.OutputFormat, options.TargetPath);
                return File.Exists(catalogPath) ? 0 : 1;
            // When reverse is available, this case does not match and reverse falls through to the
            // source-reading path below.
            case "reverse" when !options.ArtifactCapabilities.Contains("reverse"):
                throw new CliUsageException("reverse is not available in this artifact profile.");
            // The guard covers all three names: a directory input is compiled as a project, while
            // a file input continues to the single-source path.
            case "compile" or "render" or "check" when Directory.Exists(options.InputPath):
                return CompileProject(options, command);
        }

        var source = ReadSource(options, out var sourcePath, out var siblingCatalogPath);
        if (command == "parse")
        {
            var parse = new ZendetoParser().Parse(source);
            WriteJson(new { status = 1, command, statements = parse.Document.Statements.Select(StatementSummary), diagnostics = parse.Diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
            return ExitCode(parse.Diagnostics);
        }

        if (command == "format")
        {
            return Format(options, source, sourcePath);
        }

        // The catalog is loaded only past this point, so parse and format never fail on a bad
        // catalog. An explicit --catalog path takes precedence over the one ReadSource reports.
        var (catalog, catalogDiagnostics) = LoadCatalog(options.CatalogPath ?? siblingCatalogPath);
        switch (command)
        {
            case "reverse":
                var reverse = SqlDialectParserRegistry.Resolve(options.Dialect).Reverse(source, catalog, options.Version);
                WriteDiagnostics(catalogDiagnostics.Concat(reverse.Diagnostics));
                if (reverse.Zendeto is null) return 1;
                WriteRawOutput(reverse.Zendeto.TrimEnd() + "\n", options.TargetPath);
                // Under --strict, any diagnostic fails reverse, including a warning or a catalog
                // load error; without it, only a missing result does.
                return options.Strict && catalogDiagnostics.Concat(reverse.Diagnostics).Any() ? 1 : 0;
            case "inspect-sql":
                var inspection = ClickHouseSqlInspector.Inspect(source, catalog, options.Version);
                WriteDiagnostics(catalogDiagnostics);
                WriteJson(inspection.Payload, options.OutputFormat, options.TargetPath);
                return options.Strict && !inspection.Ok ? 1 : 0;
        }

        // SQL text is rendered only for render and compile; lower and check need the plan and
        // diagnostics only.
        var result = new ClickHouseCompiler().Compile(source, catalog, options.Version, renderSql: command is "render" or "compile");
        var diagnostics = catalogDiagnostics.Concat(result.Diagnostics).ToArray();
        switch (command)
        {
            case "lower":
                WriteJson(new { status = 1, command, statements = result.SqlDocument?.Statements.Select(SqlStatementSummary) ?? [], diagnostics = diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
                break;
            case "check":
                WriteJson(new { status = 1, command, ok = ExitCode(diagnostics) == 0, diagnostics = diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
                break;
            default:
                WriteDiagnostics(diagnostics);
                // When the catalog failed to load, no SQL is written even if compilation produced
                // some, because it was compiled against an empty catalog.
                if (result.Sql is not null && catalogDiagnostics.Length == 0) WriteTextOutput(result.Sql, options.TargetPath);
                break;
        }

        return ExitCode(diagnostics);
    }

    /// <summary>
    /// Only error-severity diagnostics fail a command; warnings still give 0.
    /// </summary>
    private static int ExitCode(IEnumerable<ZendetoDiagnostic> diagnostics) =>
        diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error) ? 1 : 0;

    /// <summary>A catalog that cannot be read becomes an error diagnostic and an empty catalog.</summary>
    private static (ClickHouseCatalog Catalog, ZendetoDiagnostic[] Diagnostics) LoadCatalog(string? path)
    {
        // Without a path, the empty catalog is used and nothing is reported.
        if (path is null) return (ClickHouseCatalog.Empty, []);
        try
        {
            return (ClickHouseCatalog.FromJson(File.ReadAllText(path)), []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Only I/O, permission, JSON and catalog-shape failures become a diagnostic; any other
            // exception propagates to the caller.
            return (ClickHouseCatalog.Empty, [new ZendetoDiagnostic(ClickHouseDiagnosticCodes.CatalogLoad, DiagnosticSeverity.Error, $"Could not load catalog '{path}': {ex.Message}", SourceSpan.None)]);
        }
    }

    private static int Format(CliOptions options, string source, string? sourcePath)
    {
        var result = new ZendetoSourceFormatter().Format(source, new ZendetoFormatOptions(MaxLineLength: options.FormatWidth));
        if (!result.Ok)
        {
            WriteDiagnostics(result.Diagnostics);
            return 1;
        }

        var formatted = NormalizeFormatterText(result.Text);
        // --check takes precedence over --write. It returns 1 when formatting would change the
        // normalized text, and writes nothing.
        if (options.FormatCheck) return NormalizeFormatterText(source) == formatted ? 0 : 1;
        if (options.FormatWrite)
        {
            // Writing back in place needs a file path; for source that has none, the command is a
            // usage error.
            File.WriteAllText(sourcePath ?? throw new CliUsageException("--write needs an input file."), formatted);
            return 0;
        }

        WriteRawOutput(formatted, options.TargetPath);
        return 0;
    }

    private static int CompileProject(CliOptions options, string command)
    {
        // The version is passed only when it was given explicitly, and null otherwise. Outputs are
        // emitted only for compile, so check and render produce no files.
        var result = new ClickHouseProjectCompiler().CompileDirectory(
            options.InputPath!,
            options.Dialect,
            options.VersionWasExplicit ? options.Version : null,
            options.CatalogPath,
            new ClickHouseProjectCompilationOptions(options.Jobs, options.Incremental, options.Force, options.CachePath, options.DeleteStaleOutputs, EmitOutputs: command == "compile"));
        if (command == "check")
        {
            WriteJson(new { status = 1, command, ok = ExitCode(result.Diagnostics) == 0, diagnostics = result.Diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
            return ExitCode(result.Diagnostics);
        }

        WriteDiagnostics(result.Diagnostics);
        if (command == "render")
        {
            // Each module's SQL is preceded by a "-- source path" comment line, and modules are
            // separated by a blank line.
            WriteTextOutput(string.Join("\n", result.Modules.Select(module => $"-- {module.SourcePath}\n{module.Sql.TrimEnd()}\n")), options.TargetPath);
        }
        else
        {
            // Compile prints each written output path to standard output, one per line, regardless
            // of the target path option.
            foreach (var module in result.Modules) Console.WriteLine(module.OutputPath);
        }

        return ExitCode(result.Diagnostics);
    }
}
