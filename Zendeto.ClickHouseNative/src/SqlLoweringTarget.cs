using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// The SQL that ClickHouseLowerer writes: ClickHouse unless Zendeto.PgNative hands it PostgreSQL's. The lowering
/// keeps its ClickHouse type records, which then hold the target's type names: ParseType reads a
/// declared type and also the built-in names the lowering uses (Bool, String, Float64, Int64,
/// UInt64, Int32, Date, DateTime). Codes maps a ClickHouse diagnostic code to the target's own;
/// RenderStatement writes a statement inside a routine body (PostgreSQL only).
/// </summary>
internal sealed record SqlLoweringTarget(
    string Name,
    bool PostgreSql,
    int Major,
    string VersionText,
    Func<string, ClickHouseTypeRef> ParseType,
    Func<ClickHouseTypeRef, ClickHouseTypeRef> SumType,
    Func<string, string> QuoteName,
    IReadOnlyDictionary<string, string> Codes,
    Func<string, SourceSpan, IReadOnlyList<ZendetoDiagnostic>> GateRawSql,
    Func<SqlStatement, string>? RenderStatement = null)
{
    public static SqlLoweringTarget ClickHouse(ClickHouseVersion version) => new(
        "ClickHouse",
        false,
        version.Major,
        version.ToString(),
        ClickHouseTypes.Parse,
        ClickHouseLowerer.SumType,
        ClickHouseLowerer.QuoteClickHouseName,
        new Dictionary<string, string>(),
        (sql, span) => ClickHouseSqlVersionGate.Diagnostics(sql, version, span));

    public string Code(string code) => Codes.GetValueOrDefault(code, code);
}
