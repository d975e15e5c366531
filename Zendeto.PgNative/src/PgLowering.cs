using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>
/// What the shared lowering (Zendeto.ClickHouseNative's ClickHouseLowerer) needs to write PostgreSQL: its type names,
/// diagnostic codes, identifier quoting, version rules and statement text.
/// </summary>
internal static class PgLowering
{
    /// <summary>The lowering's built-in type names, as PostgreSQL spells them.</summary>
    private static readonly Dictionary<string, string> BuiltinTypes = new(StringComparer.Ordinal)
    {
        ["UNKNOWN"] = "", ["Bool"] = "bool", ["String"] = "text", ["Float64"] = "float8", ["Int64"] = "int8",
        ["UInt64"] = "int8", ["Int32"] = "int4", ["Date"] = "date", ["DateTime"] = "timestamp",
    };

    private static readonly Dictionary<string, string> Codes = new(StringComparer.Ordinal)
    {
        [ClickHouseDiagnosticCodes.UnknownSource] = PgDiagnosticCodes.UnknownSource,
        [ClickHouseDiagnosticCodes.UnknownColumn] = PgDiagnosticCodes.UnknownColumn,
        [ClickHouseDiagnosticCodes.VersionGate] = PgDiagnosticCodes.VersionGate,
        [ClickHouseDiagnosticCodes.UnsupportedFeature] = PgDiagnosticCodes.UnsupportedFeature,
        [ClickHouseDiagnosticCodes.CatalogLoad] = PgDiagnosticCodes.CatalogLoad,
    };

    /// <summary>Key words PostgreSQL reserves, also as column or table names.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "authorization", "binary", "both", "case",
        "cast", "check", "collate", "collation", "column", "concurrently", "constraint", "create", "cross", "current_catalog",
        "current_date", "current_role", "current_schema", "current_time", "current_timestamp", "current_user", "default",
        "deferrable", "desc", "distinct", "do", "else", "end", "except", "false", "fetch", "for", "foreign", "freeze", "from",
        "full", "grant", "group", "having", "ilike", "in", "initially", "inner", "intersect", "into", "is", "isnull", "join",
        "lateral", "leading", "left", "like", "limit", "localtime", "localtimestamp", "natural", "not", "notnull", "null",
        "offset", "on", "only", "or", "order", "outer", "overlaps", "placing", "primary", "references", "returning", "right",
        "select", "session_user", "similar", "some", "symmetric", "system_user", "table", "tablesample", "then", "to",
        "trailing", "true", "union", "unique", "user", "using", "variadic", "verbose", "when", "where", "window", "with",
    };

    public static SqlLoweringTarget Target(PostgresVersion version) => new(
        "PostgreSQL",
        true,
        version.Major,
        version.Major.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Type,
        SumType,
        QuoteName,
        Codes,
        (sql, span) => PgSqlVersionGate.Diagnostics(sql, version, span),
        PgSqlRenderer.RenderStatement);

    /// <summary>A PostgreSQL type name, or one of the lowering's built-in names, as the shared type record.</summary>
    public static ClickHouseTypeRef Type(string typeName) => PgCatalog.SharedType(BuiltinTypes.GetValueOrDefault(typeName, typeName));

    /// <summary>sum gives bigint over smaller integers, numeric over bigint and numeric, float8 over floats.</summary>
    private static ClickHouseTypeRef SumType(ClickHouseTypeRef type) => type.Family switch
    {
        ClickHouseTypeFamily.Integer => Type("int8"),
        ClickHouseTypeFamily.BigInteger => Type("numeric"),
        ClickHouseTypeFamily.Numeric when type.SqlName is "real" or "float4" or "float8" or "float" or "double precision" => Type("float8"),
        ClickHouseTypeFamily.Numeric => Type("numeric"),
        _ => type,
    };

    /// <summary>Lower-case plain names stay bare; others (upper case, key words, other characters) are double-quoted.</summary>
    internal static string QuoteName(string name) =>
        name.Length > 0 && (char.IsAsciiLetterLower(name[0]) || name[0] == '_') && name.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '_') && !Reserved.Contains(name)
            ? name
            : "\"" + name.Replace("\"", "\"\"") + "\"";
}
