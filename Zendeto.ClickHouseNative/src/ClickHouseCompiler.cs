/*
 * Turns source text into a ClickHouse SQL document and, if asked, its rendered SQL, collecting
 * diagnostics along the way. The text is first parsed as a Zendeto document and lowered through
 * ClickHouseLowerer. When that parse reports errors and the dialect parser judges the text to be
 * SQL, it is checked and rendered as native ClickHouse SQL instead. The catalog and target version
 * travel unchanged from the public entry points into lowering, and the version defaults to 24.8
 * when none is given.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ClickHouseCompiler
{
    private readonly ISqlDialectParser _sqlParser;
    /// <summary>
    /// Shared by Compile and DebugRelationPlan and reused across calls.
    /// </summary>
    private readonly ZendetoParser _parser = new();

    /// <summary>
    /// Looks up the parser registered under "clickhouse" and delegates to the internal constructor,
    /// which also lets another parser be injected.
    /// </summary>
    public ClickHouseCompiler()
        : this(SqlDialectParserRegistry.Resolve("clickhouse"))
    {
    }

    internal ClickHouseCompiler(ISqlDialectParser sqlParser)
    {
        _sqlParser = sqlParser;
    }

    public ClickHouseCompilationResult Compile(
        string source,
        string? schemaJson = null,
        ClickHouseVersion? version = null,
        bool renderSql = true)
    {
        // A null or absent schema is still handed to ClickHouseCatalog.FromJson, so a catalog
        // object is built before compiling.
        return Compile(source, ClickHouseCatalog.FromJson(schemaJson), version, renderSql);
    }

    public ClickHouseCompilationResult Compile(
        string source,
        ClickHouseCatalog catalog,
        ClickHouseVersion? version = null,
        bool renderSql = true)
    {
        var targetVersion = version ?? ClickHouseVersion.V24_8;
        var parseResult = _parser.Parse(source);
        // A clean Zendeto parse wins even if the text would also read as SQL, so native SQL is
        // only tried as a fallback.
        if (parseResult.Diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error))
        {
            return Compile(
                parseResult.Document,
                catalog,
                targetVersion,
                renderSql,
                parseResult.Diagnostics);
        }

        // Reached only when the Zendeto parse failed; the Zendeto parse diagnostics are dropped on
        // this path and only the SQL checker's diagnostics are returned.
        if (_sqlParser.LooksLikeNativeSql(source))
        {
            var native = CompileNativeSql(source, NativeSqlDialect.ClickHouse(catalog, targetVersion), new ClickHouseSqlRenderer().Render, renderSql);
            return new ClickHouseCompilationResult(native.Document, native.SqlDocument, native.Sql, native.Diagnostics);
        }

        // Neither form fits, so lowering still runs with the parse errors carried in, so the
        // caller sees the Zendeto errors.
        return Compile(parseResult.Document, catalog, targetVersion, renderSql, parseResult.Diagnostics);
    }

    /// <summary>
    /// Parses and checks source as the dialect's SQL, and renders it when no error was found and
    /// rendering is wanted. PgCompiler calls it too.
    /// </summary>
    internal static (ZendetoDocument Document, SqlDocument? SqlDocument, string? Sql, ZendetoDiagnostic[] Diagnostics) CompileNativeSql(
        string source,
        NativeSqlDialect dialect,
        Func<SqlDocument, string> render,
        bool renderSql)
    {
        var parsed = dialect.Parse(source);
        var check = ClickHouseSqlSemanticChecker.Check(source, dialect, parsed);
        // Materialised once so the error test below runs over a fixed array.
        var diagnostics = check.Diagnostics.ToArray();
        var sql = diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error) && renderSql
            ? render(check.Parse.Document)
            : null;
        // Native SQL has no Zendeto statements, so an empty document spanning the whole source
        // stands in; for a 40-character source the span covers positions 0 to 40.
        var empty = new ZendetoDocument([], SourceText.From(source).GetSpan(0, source.Length));
        return (
            empty,
            diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error)
                ? check.Parse.Document
                : null,
            sql,
            diagnostics);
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
        // Unlike Compile, this stops at parse errors and has no native SQL fallback, returning the
        // parse diagnostics alone.
        if (parseResult.Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error))
        {
            return new ClickHouseRelationDebugResult(null, parseResult.Diagnostics);
        }

        var diagnostics = new DiagnosticBag();
        diagnostics.AddRange(parseResult.Diagnostics);
        var lowerer = new ClickHouseLowerer(catalog, targetVersion, diagnostics);
        var plan = lowerer.DebugRelationPlan(parseResult.Document);
        // The plan is returned only if neither parsing nor lowering added an error.
        return new ClickHouseRelationDebugResult(diagnostics.HasErrors ? null : plan, diagnostics.Diagnostics.ToArray());
    }

    public ClickHouseCompilationResult Compile(
        ZendetoDocument document,
        ClickHouseCatalog catalog,
        ClickHouseVersion? version = null,
        bool renderSql = true,
        IReadOnlyList<ZendetoDiagnostic>? parseDiagnostics = null)
    {
        // A null target selects plain ClickHouse lowering.
        var (sqlDocument, sql, diagnostics) = Lower(document, catalog, version ?? ClickHouseVersion.V24_8, null, new ClickHouseSqlRenderer().Render, renderSql, parseDiagnostics);
        return new ClickHouseCompilationResult(document, sqlDocument, sql, diagnostics);
    }

    /// <summary>
    /// Lowers a parsed document for a target (ClickHouse when null). The lowered document is null on
    /// any error; rendering is skipped then or when the caller only wants diagnostics and the document.
    /// </summary>
    internal static (SqlDocument? Document, string? Sql, ZendetoDiagnostic[] Diagnostics) Lower(
        ZendetoDocument document,
        ClickHouseCatalog catalog,
        ClickHouseVersion version,
        SqlLoweringTarget? target,
        Func<SqlDocument, string> render,
        bool renderSql,
        IReadOnlyList<ZendetoDiagnostic>? parseDiagnostics)
    {
        var diagnostics = new DiagnosticBag();
        // Parse diagnostics go in first so they stay ahead of lowering diagnostics in the returned
        // array.
        diagnostics.AddRange(parseDiagnostics ?? []);
        var sqlDocument = new ClickHouseLowerer(catalog, version, diagnostics, target).Lower(document);
        // Rendering runs only on an error-free lowering, so a render function never sees a
        // document built alongside errors.
        var sql = diagnostics.HasErrors || !renderSql ? null : render(sqlDocument);
        return (diagnostics.HasErrors ? null : sqlDocument, sql, diagnostics.Diagnostics.ToArray());
    }
}
