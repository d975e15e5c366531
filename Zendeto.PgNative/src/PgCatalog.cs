using Zendeto.ClickHouseNative;

namespace Zendeto.PgNative;

public sealed record PgTable(string SchemaName, string Name, IReadOnlyList<PgColumn> Columns)
{
    public PgColumn? FindColumn(string name) =>
        Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The PostgreSQL catalog: the same JSON form and name lookup as ClickHouseCatalog, which it holds with
/// each column typed by PgTypes (its family carried over), so the shared lowering reads it as it is.
/// </summary>
public sealed class PgCatalog
{
    internal PgCatalog(ClickHouseCatalog shared)
    {
        Shared = shared;
        Tables = shared.Tables.Select(Table).ToArray();
    }

    public static PgCatalog Empty { get; } = new(ClickHouseCatalog.Empty);

    internal ClickHouseCatalog Shared { get; }
    public string? DefaultSchema => Shared.DefaultSchema;
    public IReadOnlyList<PgTable> Tables { get; }

    /// <summary>Reads the catalog JSON of ClickHouseCatalog.FromJson, with PostgreSQL type names.</summary>
    public static PgCatalog FromJson(string? json) => new(ClickHouseCatalog.FromJson(json, SharedType));

    public IEnumerable<PgTable> FindTables(IReadOnlyList<string> activeSchemas, string name) =>
        Shared.FindTables(activeSchemas, name).Select(Table);

    public PgTable? FindTable(string? schema, string name) => Shared.FindTable(schema, name) is { } table ? Table(table) : null;

    /// <summary>The shared type keeps the PostgreSQL names; a family ClickHouse lacks (Range) is Unknown there.</summary>
    internal static ClickHouseTypeRef SharedType(string typeName)
    {
        var type = PgTypes.Parse(typeName);
        return new ClickHouseTypeRef(type.SourceName, type.SqlName,
            Enum.TryParse<ClickHouseTypeFamily>(type.Family.ToString(), out var family) ? family : ClickHouseTypeFamily.Unknown);
    }

    private static PgTable Table(ClickHouseTable table) =>
        new(table.SchemaName, table.Name, table.Columns.Select(column => new PgColumn(column.Name, PgTypes.Parse(column.Type.SourceName))).ToArray());
}
