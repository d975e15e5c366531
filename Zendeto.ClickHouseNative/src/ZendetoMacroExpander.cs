using System.Text;
using System.Text.RegularExpressions;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Text macros, expanded before the source is parsed. A definition is a line of its own,
/// <c>macro name(a, b) = body</c>, or <c>macro name = body</c> without parameters. Everywhere
/// else <c>name(x, y)</c> becomes the body with the words a and b replaced by x and y, and the
/// word of a parameterless macro becomes its body; the result is expanded again. Text in quotes
/// and comments is left alone. Definition lines turn into blanks, so the lines of the expanded
/// text are those of the source; diagnostic spans point into the source.
/// </summary>
internal static class ZendetoMacroExpander
{
    private static readonly Regex DefinitionLine = new(
        @"^[ \t]*macro(?![\p{L}\p{Nd}_])",
        RegexOptions.CultureInvariant);

    private static readonly Regex Definition = new(
        @"^[ \t]*macro[ \t]+(?<name>[\p{L}_][\p{L}\p{Nd}_]*)[ \t]*(?:\((?<parameters>[^)]*)\))?[ \t]*=(?<body>.*)$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Word = new(@"^[\p{L}_][\p{L}\p{Nd}_]*$", RegexOptions.CultureInvariant);

    public static ZendetoMacroExpansionResult Expand(string source)
    {
        var lines = Lines(source).Where(line => DefinitionLine.IsMatch(line.Text)).ToArray();
        if (lines.Length == 0)
        {
            return new ZendetoMacroExpansionResult(source, []);
        }

        var sourceText = SourceText.From(source);
        var diagnostics = new List<ZendetoDiagnostic>();
        var macros = new Dictionary<string, MacroDefinition>(StringComparer.Ordinal);
        var blanked = new StringBuilder(source);
        foreach (var line in lines)
        {
            var span = sourceText.GetSpan(line.Start, line.Text.Length);
            for (var index = line.Start; index < line.Start + line.Text.Length; index++)
            {
                blanked[index] = ' ';
            }

            if (ParseDefinition(line.Text) is not { } macro)
            {
                diagnostics.Add(Error("Malformed macro definition; expected 'macro name(parameters) = body'.", span));
                continue;
            }

            // The same definition may arrive twice, for example from two imports of one module.
            if (macros.TryGetValue(macro.Name, out var existing) && existing != macro)
            {
                diagnostics.Add(Error($"Macro '{macro.Name}' is already defined.", span));
                continue;
            }

            macros[macro.Name] = macro;
        }

        var expanded = new Expansion(macros, sourceText, diagnostics).Run(blanked.ToString(), new HashSet<string>());
        return new ZendetoMacroExpansionResult(expanded, diagnostics);
    }

    /// <summary>
    /// The definition lines of a module, trimmed, for prepending to the text of an importer.
    /// </summary>
    public static IEnumerable<string> ExtractDefinitionTexts(string source)
    {
        return Lines(source)
            .Where(line => DefinitionLine.IsMatch(line.Text) && ParseDefinition(line.Text) != null)
            .Select(line => line.Text.Trim());
    }

    private static MacroDefinition? ParseDefinition(string line)
    {
        var match = Definition.Match(line.TrimEnd('\r'));
        if (!match.Success)
        {
            return null;
        }

        string[]? parameters = null;
        if (match.Groups["parameters"].Success)
        {
            var text = match.Groups["parameters"].Value;
            parameters = text.Trim().Length == 0 ? [] : text.Split(',').Select(parameter => parameter.Trim()).ToArray();
            if (parameters.Any(parameter => !Word.IsMatch(parameter)) || parameters.Distinct(StringComparer.Ordinal).Count() != parameters.Length)
            {
                return null;
            }
        }

        return new MacroDefinition(
            match.Groups["name"].Value,
            parameters == null ? null : string.Join(",", parameters),
            match.Groups["body"].Value.Trim());
    }

    /// <summary>
    /// Lines without their '\n'; Start is the offset of the first character.
    /// </summary>
    private static IEnumerable<(int Start, string Text)> Lines(string source)
    {
        for (var start = 0; start <= source.Length;)
        {
            var end = source.IndexOf('\n', start);
            if (end < 0)
            {
                yield return (start, source[start..]);
                yield break;
            }

            yield return (start, source[start..end]);
            start = end + 1;
        }
    }

    private static ZendetoDiagnostic Error(string message, SourceSpan span) =>
        new(ClickHouseDiagnosticCodes.ParseError, DiagnosticSeverity.Error, message, span);

    /// <summary>
    /// Parameters is null for a macro used as a bare word, and the comma-joined names otherwise,
    /// so that record equality compares whole definitions.
    /// </summary>
    private sealed record MacroDefinition(string Name, string? Parameters, string Body);

    private sealed class Expansion(
        IReadOnlyDictionary<string, MacroDefinition> macros,
        SourceText source,
        List<ZendetoDiagnostic> diagnostics)
    {
        /// <summary>
        /// Expands every macro use in text. Spans of uses in the source come from their offsets;
        /// inside a body, useSpan (the outermost use) stands for them. active holds the macros
        /// being expanded, which a body may not use again.
        /// </summary>
        public string Run(string text, IReadOnlySet<string> active, SourceSpan? useSpan = null) =>
            ReplaceWords(text, (name, start, end) =>
            {
                if (!macros.TryGetValue(name, out var macro))
                {
                    return (name, end);
                }

                string[] arguments = [];
                if (macro.Parameters != null && !TryReadArguments(text, end, out arguments, out end))
                {
                    return (name, end);
                }

                var span = useSpan ?? source.GetSpan(start, end - start);
                var parameters = macro.Parameters?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
                if (active.Contains(name))
                {
                    diagnostics.Add(Error($"Macro '{name}' is used in its own expansion.", span));
                    return (text[start..end], end);
                }

                if (arguments.Length != parameters.Length)
                {
                    diagnostics.Add(Error($"Macro '{name}' expects {parameters.Length} argument(s) but got {arguments.Length}.", span));
                    return (text[start..end], end);
                }

                var body = ReplaceWords(macro.Body, (word, _, wordEnd) =>
                    (Array.IndexOf(parameters, word) is var position and >= 0 ? arguments[position] : word, wordEnd));
                return (Run(body, new HashSet<string>(active) { name }, span), end);
            });

        /// <summary>
        /// Reads "(a, b)" after optional spaces and tabs at start. Commas split only at the top
        /// level, outside quotes and brackets; "()" gives no arguments.
        /// </summary>
        private static bool TryReadArguments(string text, int start, out string[] arguments, out int end)
        {
            arguments = [];
            end = start;
            var index = start;
            while (index < text.Length && text[index] is ' ' or '\t')
            {
                index++;
            }

            if (index >= text.Length || text[index] != '(')
            {
                return false;
            }

            var parts = new List<string>();
            var depth = 0;
            var partStart = index + 1;
            for (index++; index < text.Length; index++)
            {
                var skipped = SkipQuotedOrComment(text, index);
                if (skipped > index)
                {
                    index = skipped - 1;
                    continue;
                }

                switch (text[index])
                {
                    case '(' or '[' or '{':
                        depth++;
                        break;
                    case ',' when depth == 0:
                        parts.Add(text[partStart..index].Trim());
                        partStart = index + 1;
                        break;
                    case ')' when depth == 0:
                        parts.Add(text[partStart..index].Trim());
                        arguments = parts is [""] ? [] : parts.ToArray();
                        end = index + 1;
                        return true;
                    case ')' or ']' or '}':
                        depth--;
                        break;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Copies text, handing each word outside quotes and comments to replace with its start and
    /// end offsets; replace returns the text to put instead and the offset to go on from.
    /// </summary>
    private static string ReplaceWords(string text, Func<string, int, int, (string Text, int End)> replace)
    {
        var result = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var skipped = SkipQuotedOrComment(text, index);
            if (skipped > index)
            {
                result.Append(text, index, skipped - index);
                index = skipped;
                continue;
            }

            if (!IsWordStart(text[index]) || (index > 0 && IsWordPart(text[index - 1])))
            {
                result.Append(text[index++]);
                continue;
            }

            var end = index + 1;
            while (end < text.Length && IsWordPart(text[end]))
            {
                end++;
            }

            (var replacement, index) = replace(text[index..end], index, end);
            result.Append(replacement);
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns the offset after a quoted text or comment starting at index, or index itself.
    /// Single quotes escape by doubling, double quotes by backslash, as the lexer reads them; an
    /// unterminated one runs to the end.
    /// </summary>
    private static int SkipQuotedOrComment(string text, int index)
    {
        var current = text[index];
        var next = index + 1 < text.Length ? text[index + 1] : '\0';
        if (current == '/' && next == '/')
        {
            var newline = text.IndexOf('\n', index);
            return newline < 0 ? text.Length : newline;
        }

        if (current == '/' && next == '*')
        {
            var close = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
            return close < 0 ? text.Length : close + 2;
        }

        if (current is not ('\'' or '"'))
        {
            return index;
        }

        for (var end = index + 1; end < text.Length; end++)
        {
            if (current == '"' && text[end] == '\\')
            {
                end++;
            }
            else if (current == '\'' && text[end] == '\'' && end + 1 < text.Length && text[end + 1] == '\'')
            {
                end++;
            }
            else if (text[end] == current)
            {
                return end + 1;
            }
        }

        return text.Length;
    }

    private static bool IsWordStart(char value) => char.IsLetter(value) || value == '_';

    private static bool IsWordPart(char value) => char.IsLetterOrDigit(value) || value == '_';
}
