/*
 * Scans raw SQL text for a few keyword patterns and returns one error diagnostic per feature that
 * the chosen ClickHouse version or this implementation cannot handle. Matching is by whole words,
 * compared without regard to case, where a word boundary is any character other than a letter,
 * digit or underscore. Every check runs on its own, so one statement can yield several
 * diagnostics, all sharing the caller's span. The result list is only allocated when something
 * matches; otherwise an empty list is returned.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal static class ClickHouseSqlVersionGate
{
    public static IReadOnlyList<ZendetoDiagnostic> Diagnostics(
        string sql,
        ClickHouseVersion version,
        SourceSpan span)
    {
        List<ZendetoDiagnostic>? diagnostics = null;
        void Add(ZendetoDiagnostic diagnostic)
        {
            diagnostics ??= [];
            diagnostics.Add(diagnostic);
        }

        // Matches "JSON_TABLE (" with any whitespace before the parenthesis, but not a column
        // named json_table with no call after it.
        if (!version.SupportsJsonTable && ContainsWordFollowedByOpenParen(sql, "json_table"))
        {
            Add(Error("ClickHouse 17 or newer is required for JSON_TABLE.", span, "17", "jsonTable"));
        }

        // Only whitespace may separate the two words, so "RETURNING\n WITH" matches while
        // "RETURNING x WITH" does not.
        if (ContainsWordSequence(sql, "returning", "with"))
        {
            Add(Unsupported(
                "ClickHouse SQL RETURNING WITH old/new aliases are not supported by the native C# ClickHouse prototype.",
                span,
                "returningWith"));
        }

        if (ContainsWordSequence(sql, "without", "overlaps"))
        {
            Add(Unsupported(
                "ClickHouse WITHOUT OVERLAPS constraints are not supported by the native C# ClickHouse prototype.",
                span,
                "withoutOverlaps"));
        }

        // Both parts must hold: the statement's first word is MERGE, and RETURNING appears
        // anywhere, so "  merge into t ... returning *" matches but "merged" as the first word
        // does not.
        if (StartsWithWord(sql, "merge") && ContainsWord(sql, "returning"))
        {
            Add(Unsupported("ClickHouse MERGE RETURNING is not supported by the native C# ClickHouse prototype.", span, "mergeReturning"));
        }

        return diagnostics ?? [];
    }

    /// <summary>
    /// Carries the required version in its metadata, where the Unsupported helper below carries
    /// only the feature name.
    /// </summary>
    private static ZendetoDiagnostic Error(
        string message,
        SourceSpan span,
        string requiredVersion,
        string feature) => new(
        "ZENDETO_CLICKHOUSE_VERSION_GATE",
        DiagnosticSeverity.Error,
        message,
        span,
        new Dictionary<string, string>
        {
            ["requiredVersion"] = requiredVersion,
            ["feature"] = feature,
        });

    private static ZendetoDiagnostic Unsupported(string message, SourceSpan span, string feature) => new(
        "ZENDETO_CLICKHOUSE_UNSUPPORTED_FEATURE",
        DiagnosticSeverity.Error,
        message,
        span,
        new Dictionary<string, string> { ["feature"] = feature });

    private static bool StartsWithWord(string text, string word)
    {
        var start = 0;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        return MatchesWordAt(text, word, start);
    }

    private static bool ContainsWordFollowedByOpenParen(string text, string word)
    {
        var index = -1;
        // Each new search starts one past the previous hit, so every occurrence of the first word
        // is tried.
        while ((index = IndexOfWord(text, word, index + 1)) >= 0)
        {
            var next = index + word.Length;
            while (next < text.Length && char.IsWhiteSpace(text[next]))
            {
                next++;
            }

            if (next < text.Length && text[next] == '(')
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsWordSequence(string text, string first, string second)
    {
        var index = -1;
        while ((index = IndexOfWord(text, first, index + 1)) >= 0)
        {
            var next = index + first.Length;
            while (next < text.Length && char.IsWhiteSpace(text[next]))
            {
                next++;
            }

            if (MatchesWordAt(text, second, next))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsWord(string text, string word) => IndexOfWord(text, word, 0) >= 0;

    private static int IndexOfWord(string text, string word, int startIndex)
    {
        for (var index = Math.Max(0, startIndex); index < text.Length; index++)
        {
            // The loop index jumps to each raw match; when it sits inside a longer identifier,
            // such as "json_table" within "json_tables", the loop's increment moves one past it
            // and the search goes on.
            index = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase);
            if (index < 0 || MatchesWordAt(text, word, index))
            {
                return index;
            }
        }

        return -1;
    }

    private static bool MatchesWordAt(string text, string word, int index)
    {
        // Rejects negative or overrunning positions before comparing, so callers may pass an index
        // at or past the end.
        if (index < 0
            || index + word.Length > text.Length
            || !text.AsSpan(index, word.Length).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Both neighbours must be non-identifier characters or text edges, so "my_returning" does
        // not count as the word "returning".
        return (index == 0 || !IsIdentifierChar(text[index - 1]))
               && (index + word.Length == text.Length || !IsIdentifierChar(text[index + word.Length]));
    }

    private static bool IsIdentifierChar(char value) => char.IsLetterOrDigit(value) || value == '_';
}
