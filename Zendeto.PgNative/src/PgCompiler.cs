using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>
/// Compiles Zendeto for PostgreSQL through the shared lowering: the document is parsed with the
/// PostgreSQL syntax gate, then lowered and rendered when no error was found.
/// </summary>
public sealed class PgCompiler
{
    private readonly ZendetoParser _parser = new(TreeSitterPostgresqlSyntaxGate.Dialect);

    public PgCompilationResult Compile(string source, PgCatalog catalog, PostgresVersion? version = null, bool renderSql = true)
    {
        var parseResult = _parser.Parse(source);
        // As in ClickHouseCompiler: Zendeto first; input it refuses may be native PostgreSQL SQL.
        if (parseResult.Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
            && SqlDialectParserRegistry.Resolve("postgresql").LooksLikeNativeSql(source))
        {
            var native = ClickHouseCompiler.CompileNativeSql(source, PgSqlSemanticChecker.Dialect(catalog, version ?? PostgresVersion.V18), new PgSqlRenderer().Render, renderSql);
            return new PgCompilationResult(native.Document, native.SqlDocument, native.Sql, native.Diagnostics);
        }

        return Compile(parseResult.Document, catalog, version, renderSql, parseResult.Diagnostics);
    }

    /// <summary>A missing version is PostgreSQL 18.</summary>
    public PgCompilationResult Compile(
        ZendetoDocument document,
        PgCatalog catalog,
        PostgresVersion? version = null,
        bool renderSql = true,
        IReadOnlyList<ZendetoDiagnostic>? parseDiagnostics = null)
    {
        var target = version ?? PostgresVersion.V18;
        var (sqlDocument, sql, diagnostics) = ClickHouseCompiler.Lower(
            document,
            catalog.Shared,
            new ClickHouseVersion(target.Major, 0),
            PgLowering.Target(target),
            new PgSqlRenderer().Render,
            renderSql,
            parseDiagnostics);
        return new PgCompilationResult(document, sqlDocument, sql, diagnostics);
    }
}
