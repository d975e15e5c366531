/*
 * Parses source text into a document. Macros are expanded first, and the expanded text goes to the
 * tree-sitter mapper. If the mapper reports an error and the text is a bare "table name [col:
 * Type, ...]" declaration, a hand-written parse replaces the mapper's result. Macro diagnostics
 * are placed before those of the chosen result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ZendetoParser(ZendetoSyntaxDialect? dialect = null)
{
    public ZendetoParseResult Parse(string source)
    {
        var expanded = ZendetoMacroExpander.Expand(source);
        var result = new TreeSitterZendetoDocumentMapper(dialect).Map(expanded.Source);
        // The fallback is attempted only when an Error-severity diagnostic exists, and it replaces
        // the result only if it succeeds. Its diagnostics list is empty, so mapper diagnostics are
        // dropped.
        if (result.Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error) && TryParseTableDeclaration(expanded.Source, out var fallback))
        {
            result = fallback!;
        }

        return expanded.Diagnostics.Count == 0
            ? result
            : result with { Diagnostics = expanded.Diagnostics.Concat(result.Diagnostics).ToArray() };
    }

    /// <summary>
    /// Builds a single TableDeclarationStatement spanning the whole source. It returns false on any
    /// malformed column and also when there are no columns.
    /// </summary>
    private static bool TryParseTableDeclaration(string source, out ZendetoParseResult? parse)
    {
        parse = null;
        var text = source.Trim();
        if (!text.StartsWith("table ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The first '[' and the last ']' are used, so brackets inside column types stay in the
        // body; the ']' must end the text, so later statements are never dropped.
        var open = text.IndexOf('[');
        var close = text.LastIndexOf(']');
        // open must lie past the prefix so there is room for a name. For "table users [id:
        // UInt64]", the name is "users".
        if (open <= "table ".Length || close <= open || close != text.Length - 1)
        {
            return false;
        }

        var name = text["table ".Length..open].Trim();
        if (name.Length == 0)
        {
            return false;
        }

        var sourceText = SourceText.From(source);
        var columns = new List<ColumnDeclaration>();
        foreach (var declaration in SplitTopLevel(text[(open + 1)..close], ','))
        {
            // The first ':' splits name from type, so in "m: Map(String: UInt8)" the type is
            // "Map(String: UInt8)". A missing colon, a leading colon or a trailing colon rejects
            // the whole declaration.
            var separator = declaration.IndexOf(':');
            if (separator <= 0 || separator == declaration.Length - 1)
            {
                return false;
            }

            var columnName = declaration[..separator].Trim();
            var typeName = declaration[(separator + 1)..].Trim();
            if (columnName.Length == 0 || typeName.Length == 0)
            {
                return false;
            }

            // The span is found by searching the original source for the first occurrence of the
            // trimmed text. If it is not found, IndexOf gives -1 and the span is clamped to start
            // at 0.
            var start = source.IndexOf(declaration, StringComparison.Ordinal);
            columns.Add(new ColumnDeclaration(
                columnName,
                typeName,
                sourceText.GetSpan(Math.Max(0, start), declaration.Length)));
        }

        var document = new ZendetoDocument([
            new TableDeclarationStatement(
                name,
                columns,
                null,
                sourceText.GetSpan(0, source.Length))
        ], sourceText.GetSpan(0, source.Length));

        parse = new ZendetoParseResult(document, Array.Empty<ZendetoDiagnostic>());
        return columns.Count > 0;
    }

    /// <summary>
    /// Splits on separator only outside quotes and at parenthesis depth 0. "a: Decimal(10, 2), b:
    /// String" gives two parts. Square brackets do not change depth.
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevel(string text, char separator)
    {
        var result = new List<string>();
        var start = 0;
        var depth = 0;
        var inString = false;
        var doubleString = false;
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            // Each quote kind toggles its own flag, and it is ignored while the other kind is
            // open. A doubled quote toggles twice, leaving the state unchanged.
            if (current == '\'' && !doubleString)
            {
                inString = !inString;
                continue;
            }
            if (current == '"' && !inString)
            {
                doubleString = !doubleString;
                continue;
            }
            if (inString || doubleString)
            {
                continue;
            }

            if (current == '(')
            {
                depth++;
                continue;
            }

            if (current == ')')
            {
                // A stray ')' cannot push depth below zero.
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (depth == 0 && current == separator)
            {
                result.Add(text[start..index].Trim());
                start = index + 1;
            }
        }

        result.Add(text[start..].Trim());
        // Parts are trimmed and empty ones are dropped, so trailing or repeated separators produce
        // no entries.
        return result.Where(part => part.Length > 0).ToArray();
    }
}
