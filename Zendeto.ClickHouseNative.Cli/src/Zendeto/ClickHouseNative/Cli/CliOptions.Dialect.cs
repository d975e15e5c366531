namespace Zendeto.ClickHouseNative.Cli;

/// <summary>What the ClickHouse program's options name; the option rules are shared with the PostgreSQL program.</summary>
internal sealed partial record CliOptions
{
    private const string ProgramName = "zendeto";
    private const string DefaultDialect = "clickhouse";
    private const string VersionSwitch = "--clickhouse-version";
    private const string ParserBackendRemoved = "--parser-backend was removed; the C# ClickHouse prototype always uses tree-sitter parsing.";

    private static DialectVersion DefaultVersion => ClickHouseVersion.V24_8;

    private static DialectVersion ParseVersion(string value) => ClickHouseVersion.Parse(value);
}
