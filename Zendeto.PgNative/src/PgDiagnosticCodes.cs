namespace Zendeto.PgNative;

/// <summary>
/// Stable identifiers emitted with diagnostics, so renaming a value changes what callers match on.
/// </summary>
public static class PgDiagnosticCodes
{
    public const string UnknownSource = "ZENDETO_PG_UNKNOWN_SOURCE";
    public const string UnknownColumn = "ZENDETO_PG_UNKNOWN_COLUMN";
    /// <summary>
    /// Unlike the other codes, this one has no PG segment.
    /// </summary>
    public const string ParseError = "ZENDETO_PARSE_ERROR";
    /// <summary>
    /// This code is lowercase with no ZENDETO prefix, so it differs from every other code here.
    /// </summary>
    public const string SqlParseError = "sql_parse_error";
    public const string VersionGate = "ZENDETO_PG_VERSION_GATE";
    public const string RoutineArgumentType = "ZENDETO_ROUTINE_ARGUMENT_TYPE";
    public const string UnknownRoutine = "ZENDETO_UNKNOWN_ROUTINE";
    public const string UnsupportedNativeRoutineWrapper = "ZENDETO_UNSUPPORTED_NATIVE_ROUTINE_WRAPPER";
    public const string UnsupportedFeature = "ZENDETO_PG_UNSUPPORTED_FEATURE";
    public const string TypeCheck = "ZENDETO_TYPE_CHECK";
    public const string CatalogLoad = "ZENDETO_PG_CATALOG_LOAD";
}
