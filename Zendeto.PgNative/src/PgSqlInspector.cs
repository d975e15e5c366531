using Zendeto.ClickHouseNative;

namespace Zendeto.PgNative;

/// <summary>
/// The zendeto.sql.inspect.v1 payload for native PostgreSQL SQL, from Zendeto.ClickHouseNative's inspector (without its
/// ClickHouse text fast path), with row shapes in PostgreSQL type names.
/// </summary>
public static class PgSqlInspector
{
    public static ClickHouseSqlInspectionResult Inspect(string sql, PgCatalog catalog, PostgresVersion version) =>
        ClickHouseSqlInspector.Inspect(sql, PgSqlSemanticChecker.Dialect(catalog, version));
}
