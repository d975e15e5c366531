using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// What ClickHouseProjectCompiler and ZendetoProjectDependencyGraph take from the target dialect, so
/// that one body compiles a ClickHouse or a PostgreSQL project: the dialect's name and default
/// version, the syntax gate its Zendeto is parsed with, its SQL parser, its type names, and how it
/// compiles a module. The version travels as ClickHouseVersion; a target whose versions are whole
/// numbers reads Major.
/// </summary>
internal sealed record ZendetoProjectTarget(
    string Dialect,
    string DefaultVersion,
    Func<string, ClickHouseVersion> ParseVersion,
    ZendetoSyntaxDialect Syntax,
    Func<string, SqlDialectParseResult> ParseSql,
    Func<string, ClickHouseTypeRef> ParseType,
    Func<ZendetoDocument, ClickHouseCatalog, ClickHouseVersion, IReadOnlyList<ZendetoDiagnostic>, ZendetoModuleOutput> CompileModule,
    Func<string, ClickHouseCatalog, ClickHouseVersion, ZendetoModuleOutput> CompileSql)
{
    public static ZendetoProjectTarget ClickHouse { get; } = new(
        "clickhouse",
        "24.8",
        ClickHouseVersion.Parse,
        ZendetoSyntaxDialect.ClickHouse,
        sql => SqlDialectParserRegistry.Resolve("clickhouse").Parse(sql),
        ClickHouseTypes.Parse,
        (document, catalog, version, parseDiagnostics) =>
        {
            var compiled = new ClickHouseCompiler().Compile(document, catalog, version, parseDiagnostics: parseDiagnostics);
            return new ZendetoModuleOutput(compiled.Sql, compiled.Diagnostics);
        },
        (sql, catalog, version) => NativeSql(sql, NativeSqlDialect.ClickHouse(catalog, version), new ClickHouseSqlRenderer().Render));

    /// <summary>A SQL module is checked as the dialect's SQL and rendered when no error was found.</summary>
    public static ZendetoModuleOutput NativeSql(string sql, NativeSqlDialect dialect, Func<SqlDocument, string> render)
    {
        var compiled = ClickHouseCompiler.CompileNativeSql(sql, dialect, render, renderSql: true);
        return new ZendetoModuleOutput(compiled.Sql, compiled.Diagnostics);
    }
}

/// <summary>Sql is null when the module did not compile.</summary>
internal sealed record ZendetoModuleOutput(string? Sql, IReadOnlyList<ZendetoDiagnostic> Diagnostics);
