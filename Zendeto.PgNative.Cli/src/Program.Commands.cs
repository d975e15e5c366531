using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;
using Zendeto.PgNative;

internal partial class Program
{
    private static int Run(CliOptions options)
    {
        // Only postgresql is accepted, in any letter case, and the check runs before any input is
        // read.
        if (!options.Dialect.Equals("postgresql", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException($"Unsupported dialect '{options.Dialect}'. Expected 'postgresql'.");
        }

        // Commands match in any letter case.
        var command = options.Command.ToLowerInvariant();
        switch (command)
        {
            // Only these three commands have a folder form; lower and parse on a folder fall
            // through to ReadSource.
            case "compile" or "render" or "check" when Directory.Exists(options.InputPath):
                return CompileProject(options, command);
            case "capabilities":
                WriteTextOutput(Capabilities(options.ArtifactCapabilities), options.TargetPath);
                return 0;
            case "inspect-catalog":
                // --catalog wins over the input path.
                var catalogPath = options.CatalogPath ?? options.InputPath;
                WriteJson(InspectCatalog(catalogPath), options.OutputFormat, options.TargetPath);
                // The JSON is written even when the file is missing, but the exit code is then 1.
                return File.Exists(catalogPath) ? 0 : 1;
            case "reverse":
                return Reverse(options);
            case "inspect-sql":
                return InspectSql(options);
        }

        var source = ReadSource(options, out var sourcePath, out var siblingCatalogPath);
        if (command is "lower" or "render" or "check" or "compile")
        {
            return Compile(options, command, source, siblingCatalogPath);
        }

        if (command == "parse")
        {
            var parse = new ZendetoParser(TreeSitterPostgresqlSyntaxGate.Dialect).Parse(source);
            WriteJson(new { version = 1, command, statements = parse.Document.Statements.Select(StatementSummary), diagnostics = parse.Diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
            return ExitCode(parse.Diagnostics);
        }

        // Every command not matched above reaches the formatter.
        return Format(options, source, sourcePath);
    }

    /// <summary>
    /// lower prints the lowered statements as JSON, check the diagnostics as JSON, render (and compile,
    /// to --target) the SQL with the diagnostics on stderr; each exits 1 on an error.
    /// </summary>
    private static int Compile(CliOptions options, string command, string source, string? siblingCatalogPath)
    {
        // An explicit --catalog overrides the catalog found next to the source.
        var (catalog, catalogDiagnostics) = LoadCatalog(options.CatalogPath ?? siblingCatalogPath);
        // lower and check skip SQL rendering.
        var result = new PgCompiler().Compile(source, catalog, options.Version, renderSql: command is "render" or "compile");
        // Catalog diagnostics come first, ahead of compiler diagnostics.
        var diagnostics = catalogDiagnostics.Concat(result.Diagnostics).ToArray();
        switch (command)
        {
            case "lower":
                WriteJson(new { version = 1, command, statements = result.SqlDocument?.Statements.Select(SqlStatementSummary) ?? [], diagnostics = diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
                break;
            case "check":
                WriteJson(new { version = 1, command, ok = ExitCode(diagnostics) == 0, diagnostics = diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
                break;
            default:
                WriteDiagnostics(diagnostics);
                // SQL is withheld when the catalog failed to load, but compiler errors alone do
                // not stop it being written.
                if (result.Sql is not null && catalogDiagnostics.Length == 0) WriteTextOutput(result.Sql, options.TargetPath);
                break;
        }

        return ExitCode(diagnostics);
    }

    /// <summary>
    /// A folder goes through the project compiler; only compile writes the outputs, and the version is
    /// the one project.json gives unless --dialect-version was passed.
    /// </summary>
    private static int CompileProject(CliOptions options, string command)
    {
        var result = PgProjectCompiler.CompileDirectory(
            options.InputPath!,
            options.Dialect,
            options.VersionWasExplicit ? options.Version : null,
            options.CatalogPath,
            new PgProjectCompilationOptions(options.Jobs, options.Incremental, options.Force, options.CachePath, options.DeleteStaleOutputs, EmitOutputs: command == "compile"));
        if (command == "check")
        {
            WriteJson(new { version = 1, command, ok = ExitCode(result.Diagnostics) == 0, diagnostics = result.Diagnostics.Select(Diagnostic) }, options.OutputFormat, options.TargetPath);
            return ExitCode(result.Diagnostics);
        }

        WriteDiagnostics(result.Diagnostics);
        if (command == "render")
        {
            // Each module is headed by a "-- path" line; trailing whitespace is trimmed before the
            // separator newline.
            WriteTextOutput(string.Join("\n", result.Modules.Select(module => $"-- {module.SourcePath}\n{module.Sql.TrimEnd()}\n")), options.TargetPath);
        }
        else
        {
            // compile lists the written output paths on stdout.
            foreach (var module in result.Modules) Console.WriteLine(module.OutputPath);
        }

        return ExitCode(result.Diagnostics);
    }

    /// <summary>
    /// Warnings never change the exit code.
    /// </summary>
    private static int ExitCode(IEnumerable<ZendetoDiagnostic> diagnostics) =>
        diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error) ? 1 : 0;

    /// <summary>A catalog that cannot be read becomes an error diagnostic and an empty catalog.</summary>
    private static (PgCatalog Catalog, ZendetoDiagnostic[] Diagnostics) LoadCatalog(string? path)
    {
        // With no path there is an empty catalog and no diagnostic.
        if (path is null) return (PgCatalog.Empty, []);
        try
        {
            return (PgCatalog.FromJson(File.ReadAllText(path)), []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return (PgCatalog.Empty, [new ZendetoDiagnostic(PgDiagnosticCodes.CatalogLoad, DiagnosticSeverity.Error, $"Could not load catalog '{path}': {ex.Message}", SourceSpan.None)]);
        }
    }

    private static int Format(CliOptions options, string source, string? sourcePath)
    {
        var result = new ZendetoSourceFormatter(TreeSitterPostgresqlSyntaxGate.Dialect).Format(source, new ZendetoFormatOptions(MaxLineLength: options.FormatWidth));
        // A formatter failure exits 1 whatever --check or --write asks for.
        if (!result.Ok)
        {
            WriteDiagnostics(result.Diagnostics);
            return 1;
        }

        var formatted = NormalizeFormatterText(result.Text);
        // Both sides are normalized before comparing, so differences that normalization removes do
        // not fail the check. --check takes precedence over --write.
        if (options.FormatCheck) return NormalizeFormatterText(source) == formatted ? 0 : 1;
        if (options.FormatWrite)
        {
            // With no source path, --write is a usage error.
            File.WriteAllText(sourcePath ?? throw new CliUsageException("--write needs an input file."), formatted);
            return 0;
        }

        WriteRawOutput(formatted, options.TargetPath);
        return 0;
    }
}
