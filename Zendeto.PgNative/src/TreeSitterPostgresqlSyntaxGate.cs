using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>
/// The Zendeto syntax gate for PostgreSQL: the one Zendeto grammar, loaded once through the ClickHouse
/// gate, with PostgreSQL's name and ZENDETO_PG_* codes in its findings.
/// </summary>
public static class TreeSitterPostgresqlSyntaxGate
{
    public static ZendetoSyntaxDialect Dialect { get; } = new("PostgreSQL", PgDiagnosticCodes.UnsupportedFeature);

    public static IReadOnlyList<ZendetoDiagnostic> Parse(string source) => TreeSitterClickHouseSyntaxGate.Parse(source, Dialect);

    public static ZendetoTreeSitterLspDocument CreateDocument(string source) => TreeSitterClickHouseSyntaxGate.CreateDocument(source, Dialect);
}
