namespace Zendeto.ClickHouseNative;

/// <summary>
/// Most codes share the ZENDETO_ prefix, and ClickHouse-specific ones add CLICKHOUSE_.
/// SqlParseError is a lowercase code distinct from ParseError, so the two must not be treated as
/// interchangeable.
/// </summary>
public static class ClickHouseDiagnosticCodes
{
    public const string UnknownSource = "ZENDETO_CLICKHOUSE_UNKNOWN_SOURCE";
    public const string UnknownColumn = "ZENDETO_CLICKHOUSE_UNKNOWN_COLUMN";
    public const string ParseError = "ZENDETO_PARSE_ERROR";
    public const string VersionGate = "ZENDETO_CLICKHOUSE_VERSION_GATE";
    public const string RoutineArgumentType = "ZENDETO_ROUTINE_ARGUMENT_TYPE";
    public const string UnknownRoutine = "ZENDETO_UNKNOWN_ROUTINE";
    public const string UnsupportedNativeRoutineWrapper = "ZENDETO_UNSUPPORTED_NATIVE_ROUTINE_WRAPPER";
    public const string UnsupportedFeature = "ZENDETO_CLICKHOUSE_UNSUPPORTED_FEATURE";
    public const string TypeCheck = "ZENDETO_TYPE_CHECK";
    public const string SqlParseError = "sql_parse_error";
    public const string CatalogLoad = "ZENDETO_CLICKHOUSE_CATALOG_LOAD";
}
