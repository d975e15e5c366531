/*
 * Turns type names written in ClickHouse or SQL style into a canonical ClickHouse spelling tagged
 * with a family, and decides whether a value of one type may go where another is expected. Parse
 * is the entry point. A name ending in one parenthesized group is split into base name and
 * arguments. Wrapper types recurse through Wrap, and composite types go through
 * CanonicalizeTypeArguments, which uses quote- and parenthesis-aware splitters. Bare names go
 * through a lookup switch. InferLiteral and IsAssignable build on Parse's families, and nothing is
 * stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public static class ClickHouseTypes
{
    /// <summary>
    /// Returns the input as typed alongside a canonical spelling and family. Spellings it cannot
    /// classify keep a canonical form but get the Unknown family, which IsAssignable accepts
    /// against anything.
    /// </summary>
    public static ClickHouseTypeRef Parse(string typeName)
    {
        var value = typeName.Trim();
        // Blank or whitespace-only input yields a fixed sentinel rather than an error, with the
        // Unknown family.
        if (value.Length == 0)
        {
            return new ClickHouseTypeRef("UNKNOWN", "unknown", ClickHouseTypeFamily.Unknown);
        }

        // The uppercased whole name is only used by the bare-name switch below. Internal
        // whitespace must match exactly, so "double  precision" with two spaces falls to the
        // default arm.
        var upper = value.ToUpperInvariant();
        // Succeeds only when the name is a non-empty base followed by a single balanced group that
        // closes at the very end, as in "Decimal(10,2)".
        if (TrySplitTypeModifier(value, out var baseName, out var inside))
        {
            // The modifier always starts with '(' and ends with ')', so this strips exactly the
            // outer pair.
            var arguments = inside[1..^1];
            switch (baseName.Trim().ToUpperInvariant())
            {
                case "LOWCARDINALITY":
                    // Wrappers take their whole argument string as one inner type and recurse. For
                    // example, "lowcardinality(nullable(varchar))" becomes
                    // "LowCardinality(Nullable(String))" with the LowCardinality family.
                    return Wrap(value, "LowCardinality", arguments, ClickHouseTypeFamily.LowCardinality);
                case "NULLABLE":
                    return Wrap(value, "Nullable", arguments, ClickHouseTypeFamily.Nullable);
                case "ARRAY":
                    return Wrap(value, "Array", arguments, ClickHouseTypeFamily.Array);
                case "MAP":
                    // Composite arguments are canonicalized one by one and joined without spaces,
                    // so "map(string, uint64)" becomes "Map(String,UInt64)".
                    return new ClickHouseTypeRef(
                        value,
                        $"Map({CanonicalizeTypeArguments(arguments)})",
                        ClickHouseTypeFamily.Map);
                case "TUPLE":
                    return new ClickHouseTypeRef(
                        value,
                        $"Tuple({CanonicalizeTypeArguments(arguments)})",
                        ClickHouseTypeFamily.Tuple);
                case "NESTED":
                    return new ClickHouseTypeRef(
                        value,
                        $"Nested({CanonicalizeTypeArguments(arguments)})",
                        ClickHouseTypeFamily.Nested);
                case "DATETIME64":
                    // Only the spacing of DateTime64 arguments changes: "DateTime64(3,'UTC')"
                    // becomes "DateTime64(3, 'UTC')".
                    return new ClickHouseTypeRef(value, $"DateTime64({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.DateTime);
                case "TIMESTAMP":
                case "TIMESTAMPTZ":
                case "TIMESTAMP WITH TIME ZONE":
                    // A timestamp with arguments maps to DateTime64 with those arguments. Without
                    // arguments, the bare-name switch maps it to DateTime instead.
                    return new ClickHouseTypeRef(value, $"DateTime64({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.DateTime);
                case "VARCHAR":
                case "CHARACTER VARYING":
                    // The length argument of a varying string is dropped, so "varchar(255)"
                    // becomes plain "String".
                    return new ClickHouseTypeRef(value, "String", ClickHouseTypeFamily.Text);
                case "CHARACTER":
                case "FIXEDSTRING":
                case "CHAR":
                    // Fixed-width character types keep their length as a FixedString argument, so
                    // "char(10)" becomes "FixedString(10)".
                    return new ClickHouseTypeRef(value, $"FixedString({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Text);
                case "DEC":
                case "DECIMAL":
                case "NUMERIC":
                    return new ClickHouseTypeRef(value, $"Decimal({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Decimal);
                case "DECIMAL32":
                    return new ClickHouseTypeRef(value, $"Decimal32({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Decimal);
                case "DECIMAL64":
                    return new ClickHouseTypeRef(value, $"Decimal64({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Decimal);
                case "DECIMAL128":
                    return new ClickHouseTypeRef(value, $"Decimal128({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Decimal);
                case "DECIMAL256":
                    return new ClickHouseTypeRef(value, $"Decimal256({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.Decimal);
                case "DATETIME":
                    return new ClickHouseTypeRef(value, $"DateTime({NormalizeTypeArgumentWhitespace(arguments)})", ClickHouseTypeFamily.DateTime);
                case "OBJECT":
                    // Accepts json in any case, quoted or not. Any other Object argument breaks
                    // out to the generic path below with the Unknown family.
                    if (arguments.Trim().Trim('\'', '"').Equals("JSON", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ClickHouseTypeRef(value, "Object('json')", ClickHouseTypeFamily.Json);
                    }
                    break;
            }

            // Unrecognized parameterized types keep their arguments with normalized spacing, for
            // example "enum8('a' = 1)" becomes "Enum8('a' = 1)", and are marked Unknown.
            return new ClickHouseTypeRef(
                value,
                $"{CanonicalClickHouseTypeName(baseName)}({NormalizeTypeArgumentWhitespace(arguments)})",
                ClickHouseTypeFamily.Unknown);
        }

        // Unsigned 32-bit and wider integers fall in BigInteger, not Integer. As a result,
        // IsAssignable lets Int32 flow into UInt32 but not the reverse.
        return upper switch
        {
            "BOOL" or "BOOLEAN" => new ClickHouseTypeRef(value, "Bool", ClickHouseTypeFamily.Boolean),
            "INT8" or "TINYINT" => new ClickHouseTypeRef(value, "Int8", ClickHouseTypeFamily.Integer),
            "INT16" or "SMALLINT" => new ClickHouseTypeRef(value, "Int16", ClickHouseTypeFamily.Integer),
            "INTEGER" or "INT32" or "INT" => new ClickHouseTypeRef(value, "Int32", ClickHouseTypeFamily.Integer),
            "INT64" or "BIGINT" => new ClickHouseTypeRef(value, "Int64", ClickHouseTypeFamily.BigInteger),
            "INT128" => new ClickHouseTypeRef(value, "Int128", ClickHouseTypeFamily.BigInteger),
            "INT256" => new ClickHouseTypeRef(value, "Int256", ClickHouseTypeFamily.BigInteger),
            "UINT8" => new ClickHouseTypeRef(value, "UInt8", ClickHouseTypeFamily.Integer),
            "UINT16" => new ClickHouseTypeRef(value, "UInt16", ClickHouseTypeFamily.Integer),
            "UINT32" => new ClickHouseTypeRef(value, "UInt32", ClickHouseTypeFamily.BigInteger),
            "UINT64" => new ClickHouseTypeRef(value, "UInt64", ClickHouseTypeFamily.BigInteger),
            "UINT128" => new ClickHouseTypeRef(value, "UInt128", ClickHouseTypeFamily.BigInteger),
            "UINT256" => new ClickHouseTypeRef(value, "UInt256", ClickHouseTypeFamily.BigInteger),
            "REAL" or "FLOAT32" or "FLOAT" => new ClickHouseTypeRef(value, "Float32", ClickHouseTypeFamily.Float),
            "FLOAT64" or "DOUBLE" or "DOUBLE PRECISION" => new ClickHouseTypeRef(value, "Float64", ClickHouseTypeFamily.Float),
            "DECIMAL" or "NUMERIC" or "DEC" => new ClickHouseTypeRef(value, "Decimal", ClickHouseTypeFamily.Decimal),
            "TEXT" or "CHAR" or "VARCHAR" or "STRING" or "CHARACTER" or "CHARACTER VARYING" or "FIXEDSTRING" =>
                new ClickHouseTypeRef(value, upper == "FIXEDSTRING" ? "FixedString" : "String", ClickHouseTypeFamily.Text),
            "UUID" => new ClickHouseTypeRef(value, "UUID", ClickHouseTypeFamily.Text),
            "JSON" => new ClickHouseTypeRef(value, "JSON", ClickHouseTypeFamily.Json),
            "OBJECT('JSON')" or "OBJECT(\"JSON\")" => new ClickHouseTypeRef(value, "Object('json')", ClickHouseTypeFamily.Json),
            "DATE" => new ClickHouseTypeRef(value, "Date", ClickHouseTypeFamily.Date),
            "DATE32" => new ClickHouseTypeRef(value, "Date32", ClickHouseTypeFamily.Date),
            "DATETIME" or "TIMESTAMP" or "TIMESTAMPTZ" or "TIMESTAMP WITH TIME ZONE" => new ClickHouseTypeRef(value, "DateTime", ClickHouseTypeFamily.DateTime),
            "DATETIME64" => new ClickHouseTypeRef(value, "DateTime64", ClickHouseTypeFamily.DateTime),
            "IPV4" => new ClickHouseTypeRef(value, "IPv4", ClickHouseTypeFamily.Text),
            "IPV6" => new ClickHouseTypeRef(value, "IPv6", ClickHouseTypeFamily.Text),
            "NOTHING" => new ClickHouseTypeRef(value, "Nothing", ClickHouseTypeFamily.Unknown),
            _ => new ClickHouseTypeRef(value, CanonicalClickHouseTypeName(value), ClickHouseTypeFamily.Unknown),
        };
    }

    /// <summary>
    /// The result's family is the wrapper's own, and the inner type's family shows up only in its
    /// SqlName text.
    /// </summary>
    private static ClickHouseTypeRef Wrap(string source, string wrapper, string arguments, ClickHouseTypeFamily family)
    {
        var inner = Parse(arguments);
        return new ClickHouseTypeRef(source, $"{wrapper}({inner.SqlName})", family);
    }

    /// <summary>
    /// Handles Map, Tuple and Nested. For example, "x Nullable(String)" parses as Unknown, splits
    /// into name "x" and type "Nullable(String)", and is kept as "x Nullable(String)".
    /// </summary>
    private static string CanonicalizeTypeArguments(string arguments)
    {
        var parts = SplitTopLevel(arguments, ',')
            .Select(argument => argument.Trim())
            .Select(argument =>
            {
                // An argument counts as named when it has at least two top-level words, the first
                // is a bare identifier and the whole is no known type such as "double precision".
                // The rest is then parsed as the type.
                if (Parse(argument).Family == ClickHouseTypeFamily.Unknown && TrySplitNamedTypeArgument(argument, out var name, out var type))
                {
                    return $"{name} {Parse(type).SqlName}";
                }

                return Parse(argument).SqlName;
            });
        // Empty arguments have already been dropped by SplitTopLevel, so "Tuple(a,,b)" yields two
        // arguments.
        return string.Join(",", parts);
    }

    /// <summary>
    /// A quoted name such as "\"my col\" Int32" fails the bare-identifier test, so the caller keeps
    /// the whole argument as an Unknown name.
    /// </summary>
    private static bool TrySplitNamedTypeArgument(string value, out string name, out string type)
    {
        name = "";
        type = "";
        var parts = SplitTopLevelWhitespace(value);
        // A single word cannot be a name-type pair, because a name needs a type after it.
        if (parts.Count < 2 || !IsBareIdentifier(parts[0]))
        {
            return false;
        }

        name = parts[0];
        // The remaining top-level words are rejoined with single spaces, so "b  double
        // precision" gives the type "double precision", which Parse recognizes.
        type = string.Join(" ", parts.Skip(1));
        return true;
    }

    /// <summary>
    /// Splits at top-level commas and rejoins with ", ", so nested commas such as those inside
    /// "Tuple(a,b)" stay untouched.
    /// </summary>
    private static string NormalizeTypeArgumentWhitespace(string arguments)
    {
        return string.Join(", ", SplitTopLevel(arguments, ',').Select(argument => argument.Trim()));
    }

    /// <summary>
    /// Fixes the casing of the six wrapper names exactly. For anything else it only uppercases the
    /// first character, so "myenum" becomes "Myenum" and "dateTime" becomes "DateTime".
    /// </summary>
    private static string CanonicalClickHouseTypeName(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return "UNKNOWN";
        }

        if (trimmed.Equals("LowCardinality", StringComparison.OrdinalIgnoreCase)) return "LowCardinality";
        if (trimmed.Equals("Nullable", StringComparison.OrdinalIgnoreCase)) return "Nullable";
        if (trimmed.Equals("Array", StringComparison.OrdinalIgnoreCase)) return "Array";
        if (trimmed.Equals("Map", StringComparison.OrdinalIgnoreCase)) return "Map";
        if (trimmed.Equals("Tuple", StringComparison.OrdinalIgnoreCase)) return "Tuple";
        if (trimmed.Equals("Nested", StringComparison.OrdinalIgnoreCase)) return "Nested";
        return char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
    }

    /// <summary>
    /// Quotes are not tracked here, so a parenthesis inside a quoted argument still counts toward
    /// the depth.
    /// </summary>
    private static bool TrySplitTypeModifier(string source, out string baseName, out string modifier)
    {
        baseName = "";
        modifier = "";
        var depth = 0;
        var first = -1;
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] == '(')
            {
                if (depth == 0)
                {
                    first = i;
                }

                depth++;
                continue;
            }

            if (source[i] != ')')
            {
                continue;
            }

            depth--;
            if (depth < 0)
            {
                return false;
            }

            // Rejects names whose top-level group closes before the end, such as "f(a)(b)" or
            // "Decimal(10,2) x".
            if (depth == 0 && i != source.Length - 1)
            {
                return false;
            }
        }

        // first <= 0 rejects names with no parenthesis and names that start with '(' and so have
        // no base.
        if (first <= 0 || depth != 0 || !source.EndsWith(")", StringComparison.Ordinal))
        {
            return false;
        }

        baseName = source[..first].Trim();
        modifier = source[first..].Trim();
        return baseName.Length > 0 && modifier.Length > 0;
    }

    /// <summary>
    /// Separators count only outside quotes and parentheses. Parts are trimmed and empty ones
    /// dropped, so an empty text gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevel(string text, char separator)
    {
        var parts = new List<string>();
        var start = 0;
        var depth = 0;
        var inString = false;
        var inQuotedIdentifier = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A single quote toggles string mode only outside a double-quoted identifier, and a
            // double quote works the other way round, so each may appear inside the other.
            if (ch == '\'' && !inQuotedIdentifier)
            {
                inString = !inString;
                continue;
            }

            if (ch == '"' && !inString)
            {
                inQuotedIdentifier = !inQuotedIdentifier;
                continue;
            }

            if (inString || inQuotedIdentifier)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                // Depth is clamped at zero, so a stray ')' cannot make later separators look
                // nested.
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0 && ch == separator)
            {
                parts.Add(text[start..i].Trim());
                start = i + 1;
            }
        }

        parts.Add(text[start..].Trim());
        // Blank parts, such as those from "a,,b" or a trailing comma, are dropped.
        return parts.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Whitespace inside quotes or parentheses stays inside its token, so "m Map(String, Int32)"
    /// splits into "m" and "Map(String, Int32)".
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevelWhitespace(string text)
    {
        var parts = new List<string>();
        var start = -1;
        var depth = 0;
        var inString = false;
        var inQuotedIdentifier = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // An opening quote also starts a token, so a quoted name stays whole together with the
            // text inside it.
            if (ch == '\'' && !inQuotedIdentifier)
            {
                if (start < 0)
                {
                    start = i;
                }

                inString = !inString;
                continue;
            }

            if (ch == '"' && !inString)
            {
                if (start < 0)
                {
                    start = i;
                }

                inQuotedIdentifier = !inQuotedIdentifier;
                continue;
            }

            if (inString || inQuotedIdentifier)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth = Math.Max(0, depth - 1);
            }

            // Whitespace at depth zero closes the current token if one is open. Runs of whitespace
            // therefore produce no empty tokens.
            if (depth == 0 && char.IsWhiteSpace(ch))
            {
                if (start >= 0)
                {
                    parts.Add(text[start..i].Trim());
                    start = -1;
                }

                continue;
            }

            if (start < 0)
            {
                start = i;
            }
        }

        if (start >= 0)
        {
            parts.Add(text[start..].Trim());
        }

        return parts.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Requires a letter or underscore first, then only letters, digits or underscores. Letters
    /// from any Unicode script count.
    /// </summary>
    private static bool IsBareIdentifier(string value)
    {
        return value.Length > 0
            && (char.IsLetter(value[0]) || value[0] == '_')
            && value.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
    }

    /// <summary>
    /// Every number literal is typed as Int32, whatever its text. Any other literal kind parses
    /// "UNKNOWN" through the default arm, giving the Unknown family.
    /// </summary>
    public static ClickHouseTypeRef InferLiteral(LiteralExpression literal)
    {
        return literal.Kind switch
        {
            LiteralKind.Boolean => Parse("Bool"),
            LiteralKind.Number => Parse("Int32"),
            LiteralKind.String => Parse("String"),
            _ => Parse("UNKNOWN"),
        };
    }

    /// <summary>
    /// Only families are compared, so "Array(Int8)" and "Array(String)" count as assignable, and so
    /// do two Nullable types with different inner types.
    /// </summary>
    public static bool IsAssignable(ClickHouseTypeRef actual, ClickHouseTypeRef expected)
    {
        // Unknown on either side is accepted, so names the parser cannot classify never cause a
        // rejection here.
        if (actual.Family == ClickHouseTypeFamily.Unknown || expected.Family == ClickHouseTypeFamily.Unknown)
        {
            return true;
        }

        if (actual.Family == expected.Family)
        {
            return true;
        }

        // The only cross-family widenings are from Integer to Float, Decimal or BigInteger, and to
        // PostgreSQL's Numeric from any integer or Decimal.
        // BigInteger to Integer, and anything between Text and Date, is rejected.
        return (actual.Family == ClickHouseTypeFamily.Integer
            && expected.Family is ClickHouseTypeFamily.Float or ClickHouseTypeFamily.Decimal or ClickHouseTypeFamily.BigInteger or ClickHouseTypeFamily.Numeric)
            || (actual.Family is ClickHouseTypeFamily.BigInteger or ClickHouseTypeFamily.Decimal && expected.Family == ClickHouseTypeFamily.Numeric);
    }
}
