using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// What checking, inspecting and reversing native SQL ask of a dialect, bound to one catalog and
/// version. ClickHouseSqlSemanticChecker, ClickHouseSqlInspector and ClickHouseNativeParser hold the
/// logic; ClickHouse and PostgreSQL (whose PgCatalog shares this catalog form) each give one of these.
/// TypeName spells a catalog or parser type name for display; column TypeNames are as the catalog has them.
/// </summary>
internal sealed record NativeSqlDialect(
    string Name,
    string UnknownSourceCode,
    string UnknownColumnCode,
    string VersionGateCode,
    string UnsupportedFeatureCode,
    ClickHouseCatalog Catalog,
    Func<string, SqlDialectParseResult> Parse,
    Func<string, SourceSpan, IReadOnlyList<ZendetoDiagnostic>> VersionGate,
    Func<string, string> TypeName,
    Func<string, string> SumType,
    string CountType,
    string AverageType)
{
    public static NativeSqlDialect ClickHouse(ClickHouseCatalog catalog, ClickHouseVersion version) => new(
        "ClickHouse",
        ClickHouseDiagnosticCodes.UnknownSource,
        ClickHouseDiagnosticCodes.UnknownColumn,
        ClickHouseDiagnosticCodes.VersionGate,
        ClickHouseDiagnosticCodes.UnsupportedFeature,
        catalog,
        sql => SqlDialectParserRegistry.Resolve("clickhouse").Parse(sql),
        (sql, span) => ClickHouseSqlVersionGate.Diagnostics(sql, version, span),
        typeName => ClickHouseTypes.Parse(typeName).DisplayName,
        typeName => ClickHouseLowerer.SumType(ClickHouseTypes.Parse(typeName)).DisplayName,
        "UInt64",
        "Float64");

    /// <summary>
    /// A table's columns. A qualified name also matches a transient view of the same schema, since
    /// the project compiler keys exported views by their bare name.
    /// </summary>
    public IReadOnlyList<SqlDialectColumnDeclaration>? FindTable(string? schema, string name) =>
        (Catalog.FindTable(schema, name)
            ?? (Catalog.TransientTables.GetValueOrDefault(name) is { } transient && StringComparer.OrdinalIgnoreCase.Equals(transient.SchemaName, schema ?? "") ? transient : null))
        ?.Columns.Select(Column).ToArray();

    /// <summary>The first column of that name in any table.</summary>
    public SqlDialectColumnDeclaration? FindColumn(string name) =>
        Catalog.Tables.Concat(Catalog.TransientTables.Values).Select(table => table.FindColumn(name)).OfType<ClickHouseColumn>().Select(Column).FirstOrDefault();

    /// <summary>A routine of the catalog, a bare name also in the default schema.</summary>
    public bool HasCallable(SqlDialectObjectName name) =>
        Catalog.FindCallable(name.Key) is not null
        || (name.Parts.Count == 1 && Catalog.DefaultSchema is { } schema && Catalog.FindCallable(schema + "." + name.Name) is not null);

    private static SqlDialectColumnDeclaration Column(ClickHouseColumn column) => new(column.Name, column.Type.DisplayName);
}
