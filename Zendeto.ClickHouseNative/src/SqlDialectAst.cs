/*
 * Defines immutable records that describe a parsed SELECT (CTEs, joins, predicates, paging,
 * function and lateral sources) and a registry that maps dialect names to parser instances.
 * Lookups go through a case-insensitive dictionary holding one ClickHouse parser. That parser
 * sends parsing and native-SQL detection to a tree-sitter parser and reverse requests to a
 * separate native parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zendeto.ClickHouseNative;

public sealed record SqlDialectSelectDetails(
    IReadOnlyList<SqlDialectCommonTableExpression> CommonTableExpressions,
    string BaseAlias,
    string WherePredicate,
    IReadOnlyList<string> GroupBy,
    string HavingPredicate,
    string JsonTableAlias,
    IReadOnlyList<SqlDialectJoin> Joins,
    string? Limit = null,
    string? Offset = null,
    SqlDialectRoutineCall? FunctionSource = null,
    IReadOnlyList<SqlDialectRowsFromJoin>? RowsFromJoins = null,
    IReadOnlyList<SqlDialectLateralSubqueryJoin>? LateralSubqueryJoins = null);

public sealed record SqlDialectCommonTableExpression(string Name, SqlDialectStatementMetadata Query);

public sealed record SqlDialectJoin(string Kind, SqlDialectObjectName Source, string Alias,
    string? Predicate, SqlDialectStatementMetadata? Query = null);
public sealed record SqlDialectRowsFromJoin(SqlDialectRowsFromSource Source, string Alias, string Predicate);
public sealed record SqlDialectLateralSubqueryJoin(SqlDialectStatementMetadata Query, string Alias, string Predicate);

public static class SqlDialectParserRegistry
{
    /// <summary>
    /// Unknown names throw NotSupportedException here, while TryResolve reports the same miss by
    /// returning false.
    /// </summary>
    public static ISqlDialectParser Resolve(string dialect)
    {
        if (Parsers.TryGetValue(dialect, out var parser))
            return parser;

        throw new NotSupportedException(
            $"SQL dialect '{dialect}' is not supported by the native ClickHouse prototype.");
    }

    public static bool TryResolve(string dialect, out ISqlDialectParser parser)
        => Parsers.TryGetValue(dialect, out parser!);

    /// <summary>
    /// Keys compare ignoring case, so "ClickHouse" and "clickhouse" resolve to the same shared
    /// parser instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ISqlDialectParser> Parsers =
        new Dictionary<string, ISqlDialectParser>(StringComparer.OrdinalIgnoreCase)
        {
            ["clickhouse"] = new ClickHouseSqlDialectParser()
        };

    /// <summary>
    /// Static initializers run in text order, so Parsers must stay above this property, which reads
    /// it once to build a sorted name list.
    /// </summary>
    public static IReadOnlyList<string> SupportedDialects { get; } = Parsers.Keys
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray();
}

/// <summary>
/// The registry keeps one instance for all callers, so both inner parser fields are reused across
/// every call.
/// </summary>
internal sealed class ClickHouseSqlDialectParser : ISqlDialectParser
{
    private readonly ClickHouseTreeSitterSqlParser _treeSitterParser = new();
    private readonly ClickHouseNativeParser _reverseParser = new();

    public string Dialect => "clickhouse";
    public SqlDialectParseResult Parse(string sql) => _treeSitterParser.Parse(sql);
    public ClickHouseReverseResult Reverse(string sql) => _reverseParser.Reverse(sql);
    public ClickHouseReverseResult Reverse(string sql, ClickHouseCatalog catalog, ClickHouseVersion version)
        => _reverseParser.Reverse(sql, catalog, version);
    public bool LooksLikeNativeSql(string source) => _treeSitterParser.LooksLikeNativeSql(source);
}
