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
        (sql, catalog, version) =>
        {
            var result = ClickHouseSqlSemanticChecker.Check(sql, catalog, version);
            var diagnostics = result.Diagnostics.ToArray();
            return new ZendetoModuleOutput(
                diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error) ? null : new ClickHouseSqlRenderer().Render(result.Parse.Document),
                diagnostics);
        });
}

/// <summary>Sql is null when the module did not compile.</summary>
internal sealed record ZendetoModuleOutput(string? Sql, IReadOnlyList<ZendetoDiagnostic> Diagnostics);
