/*
 * Hands out the single PostgreSQL parser by dialect name. That parser parses SQL through the
 * tree-sitter grammar and reverses native SQL into Zendeto checked by PgCompiler.
 */
using Zendeto.ClickHouseNative;

namespace Zendeto.PgNative;

public static class SqlDialectParserRegistry
{
    /// <summary>
    /// One instance serves every Resolve call. Name matching ignores case, so "PostgreSQL" resolves
    /// too.
    /// </summary>
    private static readonly PostgreSqlDialectParser Parser = new();

    /// <summary>Unknown names throw rather than return null.</summary>
    public static ISqlDialectParser Resolve(string dialect) =>
        dialect.Equals(Parser.Dialect, StringComparison.OrdinalIgnoreCase)
            ? Parser
            : throw new NotSupportedException($"SQL dialect '{dialect}' is not supported by the native PostgreSQL prototype.");
}

/// <summary>
/// Reverse runs Zendeto.ClickHouseNative's pipeline (ClickHouseNativeParser.Reverse) without its ClickHouse text fast path:
/// PostgresReverser renders, and the result is parsed as PostgreSQL Zendeto and compiled by PgCompiler.
/// </summary>
internal sealed class PostgreSqlDialectParser : ISqlDialectParser
{
    private readonly PostgreSqlTreeSitterSqlParser _treeSitterParser = new();

    public string Dialect => "postgresql";
    public SqlDialectParseResult Parse(string sql) => _treeSitterParser.Parse(sql);
    /// <summary>
    /// Reverses with an empty catalog and PostgreSQL 18 rules.
    /// </summary>
    public PostgresReverseResult Reverse(string sql) => Reverse(sql, PgCatalog.Empty, PostgresVersion.V18);

    public PostgresReverseResult Reverse(string sql, PgCatalog catalog, PostgresVersion version)
    {
        // The shared pipeline checks the SQL with the PostgreSQL dialect and renders Zendeto with
        // PostgresReverser. It then parses that text through the PostgreSQL syntax gate, and the
        // diagnostics of PgCompiler's compile are passed in as the last step.
        var (zendeto, diagnostics, document) = ClickHouseNativeParser.Reverse(
            sql,
            PgSqlSemanticChecker.Dialect(catalog, version),
            null,
            parsed => new PostgresReverser().Render(parsed),
            text => new ZendetoParser(TreeSitterPostgresqlSyntaxGate.Dialect).Parse(text),
            parsed => new PgCompiler().Compile(parsed, catalog, version, false, null).Diagnostics);
        return new PostgresReverseResult(zendeto, diagnostics, document);
    }

    public bool LooksLikeNativeSql(string source) => _treeSitterParser.LooksLikeNativeSql(source);
}
