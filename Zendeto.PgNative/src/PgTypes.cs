namespace Zendeto.PgNative;

/// <summary>PostgreSQL type names (as written in a catalog or a column declaration) and their families.</summary>
public static class PgTypes
{
    /// <summary>
    /// Matches case-insensitively with whitespace folded; the trimmed input stays the source name, and
    /// the SQL name is its lower-case form. "x[]" and "_x" are arrays; anything not listed is Unknown.
    /// </summary>
    public static PgTypeRef Parse(string typeName)
    {
        var value = typeName.Trim();
        var sqlName = string.Join(' ', value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (value.Length == 0)
        {
            return new PgTypeRef("unknown", "unknown", PgTypeFamily.Unknown);
        }

        if (sqlName.EndsWith("[]", StringComparison.Ordinal) || (sqlName.StartsWith('_') && sqlName.Length > 1))
        {
            return new PgTypeRef(value, sqlName, PgTypeFamily.Array);
        }

        var open = sqlName.IndexOf('(');
        var baseName = open < 0 ? sqlName : sqlName[..open].TrimEnd();
        var family = baseName switch
        {
            "bool" or "boolean" => PgTypeFamily.Boolean,
            "int2" or "int4" or "smallint" or "integer" or "int" or "smallserial" or "serial" or "serial2" or "serial4" => PgTypeFamily.Integer,
            "int8" or "bigint" or "bigserial" or "serial8" => PgTypeFamily.BigInteger,
            "text" or "varchar" or "character varying" or "char" or "character" or "bpchar" or "name" or "citext" => PgTypeFamily.Text,
            "json" or "jsonb" => PgTypeFamily.Json,
            "date" => PgTypeFamily.Date,
            "timestamp" or "timestamptz" or "timestamp with time zone" or "timestamp without time zone" => PgTypeFamily.Timestamp,
            "int4range" or "int8range" or "numrange" or "tsrange" or "tstzrange" or "daterange" => PgTypeFamily.Range,
            "numeric" or "decimal" or "real" or "double precision" or "float4" or "float8" or "float" => PgTypeFamily.Numeric,
            _ => PgTypeFamily.Unknown
        };
        return new PgTypeRef(value, sqlName, family);
    }
}
