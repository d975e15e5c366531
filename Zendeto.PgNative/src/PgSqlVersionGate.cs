/*
 * Scans SQL text for keyword patterns that belong to newer PostgreSQL features and reports one
 * error diagnostic per feature the target version lacks. Diagnostics runs four independent checks,
 * each pairing a version test with a text matcher. All matchers ignore case and rest on
 * IndexOfWord and MatchesWordAt, which demand identifier boundaries so a keyword inside a longer
 * name does not count. Matching is purely textual, so keywords inside string literals or comments
 * match too.
 */
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

internal static class PgSqlVersionGate
{
    public static IReadOnlyList<ZendetoDiagnostic> Diagnostics(string sql, PostgresVersion version, SourceSpan span)
    {
        // Stays null until Add first runs, so SQL with no gated feature returns an empty
        // collection.
        List<ZendetoDiagnostic>? diagnostics = null;

        if (!version.SupportsJsonTable && ContainsWordFollowedByOpenParen(sql, "json_table"))
        {
            Add(Error("PostgreSQL 17 or newer is required for JSON_TABLE.", span, "17", "jsonTable"));
        }

        if (!version.SupportsReturningWith && ContainsWordSequence(sql, "returning", "with"))
        {
            Add(Error("PostgreSQL 18 or newer is required for RETURNING WITH old/new aliases.", span, "18", "returningWith"));
        }

        if (!version.SupportsWithoutOverlaps && ContainsWordSequence(sql, "without", "overlaps"))
        {
            Add(Error("PostgreSQL 18 or newer is required for WITHOUT OVERLAPS constraints.", span, "18", "withoutOverlaps"));
        }

        // Gated on Major instead of a feature flag; the statement must begin with MERGE after
        // leading whitespace, while RETURNING may appear anywhere in the text.
        if (version.Major < 18 && StartsWithWord(sql, "merge") && ContainsWord(sql, "returning"))
        {
            Add(Error("PostgreSQL 18 or newer is required for MERGE RETURNING.", span, "18", "mergeReturning"));
        }

        return diagnostics ?? [];

        void Add(ZendetoDiagnostic diagnostic)
        {
            diagnostics ??= [];
            diagnostics.Add(diagnostic);
        }
    }

    /// <summary>
    /// The details dictionary repeats the required major version and a feature key alongside the
    /// human-readable message.
    /// </summary>
    private static ZendetoDiagnostic Error(string message, SourceSpan span, string requiredVersion, string feature)
    {
        return new ZendetoDiagnostic(
            PgDiagnosticCodes.VersionGate,
            DiagnosticSeverity.Error,
            message,
            span,
            new Dictionary<string, string>
            {
                ["requiredVersion"] = requiredVersion,
                ["feature"] = feature,
            });
    }

    private static bool StartsWithWord(string text, string word)
    {
        var index = 0;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }

        return MatchesWordAt(text, word, index);
    }

    private static bool ContainsWordFollowedByOpenParen(string text, string word)
    {
        var offset = -1;
        // Each search restarts one past the previous hit, so every whole-word occurrence is tried
        // until one is followed by '(' after optional whitespace.
        while ((offset = IndexOfWord(text, word, offset + 1)) >= 0)
        {
            var next = offset + word.Length;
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
        var offset = -1;
        while ((offset = IndexOfWord(text, first, offset + 1)) >= 0)
        {
            var next = offset + first.Length;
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

    private static bool ContainsWord(string text, string word)
    {
        return IndexOfWord(text, word, 0) >= 0;
    }

    private static int IndexOfWord(string text, string word, int startIndex)
    {
        // IndexOf jumps straight to the next raw occurrence; if that is not a whole word, the loop
        // increment moves one past it. For "xjson_table json_table" the hit at 1 fails the
        // boundary test and the search continues to 12.
        for (var offset = Math.Max(0, startIndex); offset < text.Length; offset++)
        {
            offset = text.IndexOf(word, offset, StringComparison.OrdinalIgnoreCase);
            if (offset < 0 || MatchesWordAt(text, word, offset))
            {
                return offset;
            }
        }

        return -1;
    }

    private static bool MatchesWordAt(string text, string word, int index)
    {
        // Lets callers pass an index at or past the end, as ContainsWordSequence does when the
        // first word ends the text.
        if (index < 0 || index + word.Length > text.Length)
        {
            return false;
        }

        if (!text.AsSpan(index, word.Length).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only letters, digits and '_' block a match, so "t.returning" still matches "returning".
        var beforeOk = index == 0 || !IsIdentifierChar(text[index - 1]);
        var afterIndex = index + word.Length;
        var afterOk = afterIndex == text.Length || !IsIdentifierChar(text[afterIndex]);
        return beforeOk && afterOk;
    }

    private static bool IsIdentifierChar(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_';
    }
}
