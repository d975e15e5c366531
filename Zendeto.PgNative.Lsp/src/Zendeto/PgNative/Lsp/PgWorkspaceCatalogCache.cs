using Zendeto.Native.Core;

namespace Zendeto.PgNative.Lsp;

/// <summary>
/// The workspace's project settings and catalog, resolved as the project compiler resolves them
/// (project.json's version wins over the server's) and read again when project.json or the catalog
/// file changes. A catalog that does not load is an empty one plus a ZENDETO_PG_CATALOG_LOAD error;
/// a broken project.json throws.
/// </summary>
internal sealed class PgWorkspaceCatalogCache(string workspaceRoot, PostgresVersion version)
{
    private Snapshot? _snapshot;
    private (DateTime Project, DateTime Catalog) _stamp;

    internal sealed record Snapshot(PgProjectSettings Settings, PgCatalog Catalog, IReadOnlyList<ZendetoDiagnostic> Diagnostics);

    public Snapshot Get()
    {
        // A file that is absent stamps as the epoch, so creating it counts as a change too.
        var catalogPath = _snapshot?.Settings.CatalogPath ?? Path.Combine(workspaceRoot, "schemas.json");
        var stamp = (File.GetLastWriteTimeUtc(Path.Combine(workspaceRoot, "project.json")), File.GetLastWriteTimeUtc(catalogPath));
        if (_snapshot is not null && stamp == _stamp) return _snapshot;

        var settings = PgProjectCompiler.ResolveSettings(workspaceRoot, version);
        _stamp = (stamp.Item1, File.GetLastWriteTimeUtc(settings.CatalogPath ?? Path.Combine(workspaceRoot, "schemas.json")));
        try
        {
            _snapshot = new Snapshot(settings, PgCatalog.FromJson(settings.CatalogJson), []);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            _snapshot = new Snapshot(settings, PgCatalog.Empty,
            [
                new ZendetoDiagnostic(PgDiagnosticCodes.CatalogLoad, DiagnosticSeverity.Error,
                    $"Could not load catalog '{settings.CatalogPath}': {ex.Message}", SourceSpan.None)
            ]);
        }

        return _snapshot;
    }
}
