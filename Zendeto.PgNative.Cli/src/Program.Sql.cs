using Zendeto.Native.Core;

internal partial class Program
{
    /// <summary>
    /// PostgreSQL SQL back to Zendeto: the text goes to stdout or --target, diagnostics to stderr.
    /// No text is failure; --strict fails on any diagnostic.
    /// </summary>
    private static int Reverse(CliOptions options)
    {
        if (!options.ArtifactCapabilities.Contains("reverse"))
            throw new CliUsageException("reverse is not available in this artifact profile.");
        var source = ReadSource(options, out _, out var siblingCatalogPath);
        var (catalog, catalogDiagnostics) = LoadCatalog(options.CatalogPath ?? siblingCatalogPath);
        var reverse = SqlDialectParserRegistry.Resolve("postgresql").Reverse(source, catalog, options.Version);
        var diagnostics = catalogDiagnostics.Concat(reverse.Diagnostics).ToArray();
        WriteDiagnostics(diagnostics);
        if (reverse.Zendeto is null) return 1;
        WriteRawOutput(reverse.Zendeto.TrimEnd() + "\n", options.TargetPath);
        return options.Strict && diagnostics.Length > 0 ? 1 : 0;
    }

    /// <summary>The zendeto.sql.inspect.v1 payload as JSON; --strict fails when it is not ok.</summary>
    private static int InspectSql(CliOptions options)
    {
        var source = ReadSource(options, out _, out var siblingCatalogPath);
        var (catalog, catalogDiagnostics) = LoadCatalog(options.CatalogPath ?? siblingCatalogPath);
        var inspection = PgSqlInspector.Inspect(source, catalog, options.Version);
        WriteDiagnostics(catalogDiagnostics);
        WriteJson(inspection.Payload, options.OutputFormat, options.TargetPath);
        return options.Strict && !inspection.Ok ? 1 : 0;
    }
}
