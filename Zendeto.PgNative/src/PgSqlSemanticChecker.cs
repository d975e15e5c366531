using Zendeto.ClickHouseNative;

namespace Zendeto.PgNative;

/// <summary>
/// Checks native PostgreSQL SQL with Zendeto.ClickHouseNative's checker: version gate and parse findings, then relations,
/// routines and columns against the catalog.
/// </summary>
public static class PgSqlSemanticChecker
{
    public static ClickHouseSqlSemanticCheckResult Check(string sql, PgCatalog catalog, PostgresVersion version) =>
        Check(sql, catalog, version, SqlDialectParserRegistry.Resolve("postgresql").Parse(sql));

    public static ClickHouseSqlSemanticCheckResult Check(string sql, PgCatalog catalog, PostgresVersion version, SqlDialectParseResult parsed) =>
        ClickHouseSqlSemanticChecker.Check(sql, Dialect(catalog, version), parsed);

    /// <summary>What differs for PostgreSQL in the shared checking, inspection and reverse.</summary>
    internal static NativeSqlDialect Dialect(PgCatalog catalog, PostgresVersion version) => new(
        "PostgreSQL",
        PgDiagnosticCodes.UnknownSource,
        PgDiagnosticCodes.UnknownColumn,
        PgDiagnosticCodes.VersionGate,
        PgDiagnosticCodes.UnsupportedFeature,
        catalog.Shared,
        sql => SqlDialectParserRegistry.Resolve("postgresql").Parse(sql),
        (sql, span) => PgSqlVersionGate.Diagnostics(sql, version, span),
        typeName => PgTypes.Parse(typeName).DisplayName,
        // sum widens smallint and integer to bigint, and bigint to numeric.
        typeName => PgTypes.Parse(typeName).Family switch
        {
            PgTypeFamily.Integer => "BIGINT",
            PgTypeFamily.BigInteger => "NUMERIC",
            _ => typeName,
        },
        "BIGINT",
        "NUMERIC");
}
