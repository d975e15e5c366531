namespace Zendeto.ClickHouseNative;

/// <summary>
/// The target a Zendeto syntax gate reports for. One grammar serves every dialect, so only the name in
/// messages and the unsupported-feature code differ.
/// </summary>
public sealed record ZendetoSyntaxDialect(string DisplayName, string UnsupportedFeatureCode)
{
    public static ZendetoSyntaxDialect ClickHouse { get; } = new("ClickHouse", ClickHouseDiagnosticCodes.UnsupportedFeature);
}
