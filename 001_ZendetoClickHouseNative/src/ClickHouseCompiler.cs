using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Compiles either the in-house query language or native ClickHouse SQL, returning diagnostics and,
/// when no error was found, the lowered document and rendered SQL.
/// </summary>
public sealed class ClickHouseCompiler
{
    private readonly ZendetoParser _parser = new();

    public ClickHouseCompilationResult Compile(
        string source,
        string? schemaJson = null,
        ClickHouseVersion? version = null,
        bool renderSql = true)
    {
        return Compile(source, ClickHouseCatalog.FromJson(schemaJson), version, renderSql);
    }

    public ClickHouseCompilationResult Compile(
        string source,
        ClickHouseCatalog catalog,
        ClickHouseVersion? version = null,
        bool renderSql = true)
    {
        // A missing version defaults to 24.8, and the same default is used by every entry point.
        var targetVersion = version ?? ClickHouseVersion.V24_8;
        var parseResult = _parser.Parse(source);
        // The in-house language is tried first; any input it parses without an error is never
        // treated as native SQL.
        if (parseResult.Diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error))
        {
            return Compile(
                parseResult.Document,
                catalog,
                targetVersion,
                renderSql,
                parseResult.Diagnostics);
        }

        // Native SQL is only attempted after the in-house parse failed, so its parse errors are
        // dropped on this path.
        if (CompileNativeSql(source, NativeSqlDialect.ClickHouse(catalog, targetVersion), new ClickHouseSqlRenderer().Render, renderSql) is { } native)
        {
            return new ClickHouseCompilationResult(native.Document, native.SqlDocument, native.Sql, native.Diagnostics);
        }

        // Neither language accepted the input, so lowering reports the original parse errors
        // alongside any of its own.
        return Compile(parseResult.Document, catalog, targetVersion, renderSql, parseResult.Diagnostics);
    }

    /// <summary>
    /// Source that parses cleanly as the dialect's SQL, checked, and rendered when no error was found
    /// and rendering is wanted; null when it is not such SQL. PgCompiler calls it too. The native path
    /// has no in-house document, so the result carries an empty one spanning the whole source.
    /// </summary>
    internal static (ZendetoDocument Document, SqlDocument? SqlDocument, string? Sql, ZendetoDiagnostic[] Diagnostics)? CompileNativeSql(
        string source,
        NativeSqlDialect dialect,
        Func<SqlDocument, string> render,
        bool renderSql)
    {
        if (string.IsNullOrWhiteSpace(source) || dialect.Parse(source) is not { Statements.Count: > 0, HasErrors: false } parsed)
        {
            return null;
        }

        var check = ClickHouseSqlSemanticChecker.Check(source, dialect, parsed);
        var document = check.HasErrors ? null : check.Parse.Document;
        var empty = new ZendetoDocument([], SourceText.From(source).GetSpan(0, source.Length));
        return (empty, document, document is not null && renderSql ? render(document) : null, check.Diagnostics.ToArray());
    }

    public ClickHouseRelationDebugResult DebugRelationPlan(
        string source,
        string? schemaJson = null,
        ClickHouseVersion? version = null)
    {
        return DebugRelationPlan(source, ClickHouseCatalog.FromJson(schemaJson), version);
    }

    public ClickHouseRelationDebugResult DebugRelationPlan(
        string source,
        ClickHouseCatalog catalog,
        ClickHouseVersion? version = null)
    {
        var targetVersion = version ?? ClickHouseVersion.V24_8;
        var parseResult = _parser.Parse(source);
        if (parseResult.Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error))
        {
            return new ClickHouseRelationDebugResult(null, parseResult.Diagnostics);
        }

        var diagnostics = new DiagnosticBag();
        diagnostics.AddRange(parseResult.Diagnostics);
        var lowerer = new ClickHouseLowerer(catalog, targetVersion, diagnostics);
        var plan = lowerer.DebugRelationPlan(parseResult.Document);
        // The plan is withheld whenever lowering added an error, even though it was still
        // computed.
        return new ClickHouseRelationDebugResult(diagnostics.HasErrors ? null : plan, diagnostics.Diagnostics.ToArray());
    }

    public ClickHouseCompilationResult Compile(
        ZendetoDocument document,
        ClickHouseCatalog catalog,
        ClickHouseVersion? version = null,
        bool renderSql = true,
        IReadOnlyList<ZendetoDiagnostic>? parseDiagnostics = null)
    {
        var targetVersion = version ?? ClickHouseVersion.V24_8;
        var diagnostics = new DiagnosticBag();
        diagnostics.AddRange(parseDiagnostics ?? []);
        var lowerer = new ClickHouseLowerer(catalog, targetVersion, diagnostics);
        var sqlDocument = lowerer.Lower(document);
        // Rendering is skipped on any error or when the caller only wants diagnostics and the
        // lowered document.
        var sql = diagnostics.HasErrors || !renderSql ? null : new ClickHouseSqlRenderer().Render(sqlDocument);
        return new ClickHouseCompilationResult(
            document,
            diagnostics.HasErrors ? null : sqlDocument,
            sql,
            diagnostics.Diagnostics.ToArray());
    }
}
