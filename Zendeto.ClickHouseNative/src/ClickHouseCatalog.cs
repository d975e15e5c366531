using System.Text.Json;

namespace Zendeto.ClickHouseNative;

public sealed record ClickHouseTypeRef(string SourceName, string SqlName, ClickHouseTypeFamily Family)
{
    public string DisplayName => SqlName;
}

public sealed record ClickHouseColumn(string Name, ClickHouseTypeRef Type);

public sealed record ClickHouseTable(string SchemaName, string Name, IReadOnlyList<ClickHouseColumn> Columns)
{
    public ClickHouseColumn? FindColumn(string name) =>
        Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>ReturnColumns is set for table-valued routines; procedures have neither return.</summary>
public sealed record ClickHouseCallableSignature(
    string Name,
    IReadOnlyList<ClickHouseTypeRef> ParameterTypes,
    ClickHouseTypeRef? ReturnType,
    IReadOnlyList<ClickHouseColumn>? ReturnColumns);

/// <summary>
/// Tables read from catalog JSON, plus transient tables and callables (project exports, imports)
/// found by their exact key, which may be a bare local name or "schema.name". Names ignore case.
/// </summary>
public sealed partial class ClickHouseCatalog
{
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    private ClickHouseCatalog(
        string? defaultSchema,
        IReadOnlyList<ClickHouseTable> tables,
        IReadOnlyDictionary<string, ClickHouseTable> transientTables,
        IReadOnlyDictionary<string, ClickHouseCallableSignature> callables)
    {
        DefaultSchema = defaultSchema;
        Tables = tables;
        TransientTables = transientTables;
        Callables = callables;
    }

    public static ClickHouseCatalog Empty { get; } = new(null, [], new Dictionary<string, ClickHouseTable>(NameComparer), new Dictionary<string, ClickHouseCallableSignature>(NameComparer));

    public string? DefaultSchema { get; }
    public IReadOnlyList<ClickHouseTable> Tables { get; }
    public IReadOnlyDictionary<string, ClickHouseTable> TransientTables { get; }
    public IReadOnlyDictionary<string, ClickHouseCallableSignature> Callables { get; }

    /// <summary>
    /// Reads <c>{"defaultSchema": "s", "schemas": {"s": {"tables": {"t": {"columns": {"c": "UInt64"}}}}}}</c>;
    /// the root may also be the schema map itself (non-object root values are skipped there).
    /// Column order is kept. parseType reads the column type names (ClickHouse's by default).
    /// </summary>
    public static ClickHouseCatalog FromJson(string? json, Func<string, ClickHouseTypeRef>? parseType = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Empty;
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Catalog JSON must be an object.");
        }

        var defaultSchema = root.TryGetProperty("defaultSchema", out var defaultNode) ? Text(defaultNode, "defaultSchema") : null;
        var schemas = root.TryGetProperty("schemas", out var schemasNode) && schemasNode.ValueKind == JsonValueKind.Object ? schemasNode : root;
        var tables = new List<ClickHouseTable>();
        foreach (var schema in schemas.EnumerateObject().Where(schema => schema.Value.ValueKind == JsonValueKind.Object))
        {
            if (!schema.Value.TryGetProperty("tables", out var tablesNode) || tablesNode.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var table in tablesNode.EnumerateObject())
            {
                var columns = table.Value.ValueKind == JsonValueKind.Object && table.Value.TryGetProperty("columns", out var columnsNode)
                    ? columnsNode.EnumerateObject().Select(column => new ClickHouseColumn(column.Name, (parseType ?? ClickHouseTypes.Parse)(Text(column.Value, column.Name))))
                    : throw new InvalidOperationException($"Catalog table '{schema.Name}.{table.Name}' needs a \"columns\" object.");
                tables.Add(new ClickHouseTable(schema.Name, table.Name, columns.ToArray()));
            }
        }

        return new ClickHouseCatalog(defaultSchema, tables, Empty.TransientTables, Empty.Callables);
    }

    private static string Text(JsonElement node, string what) => node.ValueKind == JsonValueKind.String
        ? node.GetString()!
        : throw new InvalidOperationException($"Catalog value '{what}' must be a string.");

    /// <summary>
    /// A transient table whose key equals the name wins outright. Otherwise a qualified
    /// "schema.table" is looked up in that schema; a bare name in the active schemas, and only
    /// when none has it in the default schema (every schema when the catalog declares none).
    /// Several results mean the name is ambiguous.
    /// </summary>
    public IEnumerable<ClickHouseTable> FindTables(IReadOnlyList<string> activeSchemas, string name)
    {
        if (TransientTables.TryGetValue(name, out var transient))
        {
            return [transient];
        }

        var dot = name.LastIndexOf('.');
        if (dot >= 0)
        {
            return InSchemas([name[..dot]], name[(dot + 1)..]);
        }

        var active = InSchemas(activeSchemas, name);
        return active.Count > 0 ? active
            : DefaultSchema is null ? Tables.Where(table => NameComparer.Equals(table.Name, name)).ToArray()
            : InSchemas([DefaultSchema], name);
    }

    private List<ClickHouseTable> InSchemas(IEnumerable<string> schemas, string name) => schemas
        .SelectMany(schema => Tables.Where(table => NameComparer.Equals(table.SchemaName, schema) && NameComparer.Equals(table.Name, name)))
        .Distinct()
        .ToList();

    public ClickHouseTable? FindTable(string? schema, string name) =>
        FindTables([], schema is null ? name : schema + "." + name).FirstOrDefault();

    public ClickHouseCallableSignature? FindCallable(string name) => Callables.GetValueOrDefault(name);

    public ClickHouseCatalog WithTransientTables(IReadOnlyDictionary<string, ClickHouseTable> tables) =>
        WithTransientObjects(tables, Empty.Callables);

    /// <summary>The given entries are layered over the existing transient ones.</summary>
    public ClickHouseCatalog WithTransientObjects(
        IReadOnlyDictionary<string, ClickHouseTable> tables,
        IReadOnlyDictionary<string, ClickHouseCallableSignature> callables) =>
        new(DefaultSchema, Tables, Merge(TransientTables, tables), Merge(Callables, callables));

    private static Dictionary<string, T> Merge<T>(IReadOnlyDictionary<string, T> first, IReadOnlyDictionary<string, T> second)
    {
        var merged = new Dictionary<string, T>(first, NameComparer);
        foreach (var pair in second)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }
}
