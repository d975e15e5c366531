namespace Zendeto.ClickHouseNative.Cli;

/// <summary>
/// What the PostgreSQL program's options name. The option rules are Zendeto.ClickHouseNative.Cli's CliOptions.cs, compiled into
/// this program too; PostgresVersion.Parse never throws, so a bad version is never a usage error.
/// </summary>
internal sealed partial record CliOptions
{
    private const string ProgramName = "zendeto-pg";
    private const string DefaultDialect = "postgresql";
    private const string VersionSwitch = "--dialect-version";
    private const string ParserBackendRemoved = "--parser-backend was removed; the C# PostgreSQL prototype always uses tree-sitter parsing.";

    private static DialectVersion DefaultVersion => PostgresVersion.V18;

    private static DialectVersion ParseVersion(string value) => PostgresVersion.Parse(value);
}
