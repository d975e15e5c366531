/*
 * Reformats source text from scratch. It first rejects input that has a line comment outside
 * quotes or that the parser reports errors for. It then sets aside macro definition lines, splits
 * the rest into word, literal, operator, punctuation and comment tokens with all original
 * whitespace dropped, and lays those tokens out again. Render walks the tokens once, tracking
 * brace nesting for indentation and paren and bracket depth so that only top-level chain steps and
 * statement ends start new lines. Each finished line passes through FlushLine, which wraps
 * over-long lines at commas, while AppendToken and NeedsSpace decide single spaces between
 * neighbouring tokens.
 */
using System.Text;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// ZENDETO formatter.
/// Deterministic clause wrapping, indentation, and spacing; skips files with comments.
/// </summary>
public sealed class ZendetoSourceFormatter(ZendetoSyntaxDialect? dialect = null) {
    // Verbs that start a chained call (``.verb(...)``) and should sit on their own line.
    private static readonly HashSet<string> ChainSteps = new(StringComparer.OrdinalIgnoreCase) {
        "arrayJoin", "asofJoin", "crossApply", "crossJoin", "delete", "deleteFrom",
        "distinct", "distinctOn", "except", "forJsonAuto", "forJsonPath", "format",
        "fullJoin", "groupBy", "innerJoin", "insert", "insertByName", "intersect",
        "join", "leftArrayJoin", "leftAsofJoin", "leftJoin", "limit", "limitBy",
        "mergeInto", "offset", "orderBy", "outerApply", "prewhere", "qualify",
        "returning", "returningWith", "rightJoin", "rowShape", "sample", "select",
        "settings", "tableSample", "tableSampleSystem", "union", "unionAll",
        "unionAllByName", "unionByName", "update", "where",
    };

    /// <summary>
    /// Characters that become Operator tokens on their own, so NeedsSpace puts spaces around them.
    /// </summary>
    private static readonly HashSet<char> OperatorChars = new() {
        '=', '<', '>', '+', '-', '*', '/', '!', ':',
    };

    public const string UnsupportedCommentsDiagnosticCode = "unsupported_comments";

    /// <summary>
    /// Returns either the line-ending-normalized source, unformatted, with error diagnostics, or
    /// the formatted text with every parser diagnostic attached, warnings included. Line comments
    /// are checked before parsing, so a file with both problems reports only the comment.
    /// </summary>
    public ZendetoFormatResult Format(string source, ZendetoFormatOptions? options = null) {
        options ??= ZendetoFormatOptions.Default;
        var normalized = NormalizeLineEndings(source);
        if (FindLineComment(normalized) is { } commentIndex) {
            // The span covers the two slashes of the first comment found, and the parser is never
            // run for such input.
            var span = SourceText.From(normalized).GetSpan(commentIndex, 2);
            return new ZendetoFormatResult(normalized, new[] {
                new ZendetoDiagnostic(
                    UnsupportedCommentsDiagnosticCode,
                    DiagnosticSeverity.Error,
                    "Line comments are not supported by the formatter yet.",
                    span),
            });
        }

        // The dialect may be null here. Only Error severity stops formatting, so warnings still
        // reach the final result.
        var parse = new ZendetoParser(dialect).Parse(normalized);
        var errors = parse.Diagnostics
            .Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error)
            .ToArray();
        if (errors.Length > 0) {
            return new ZendetoFormatResult(normalized, errors);
        }

        // Macro definitions are whole lines, which the layout below would join, so they are kept as
        // written, ahead of the rest.
        var definitions = ZendetoMacroExpander.ExtractDefinitionTexts(normalized).ToArray();
        // A line is dropped when its trimmed text equals one of the extracted definition texts,
        // wherever it sits; the remaining lines are rejoined with newlines before tokenizing.
        var tokens = Tokenize(string.Join("\n", normalized.Split('\n').Where(line => !definitions.Contains(line.Trim()))));
        // Definitions are written back in extraction order, one per line and not reindented,
        // followed by one blank line; with no definitions the output is just the rendered tokens.
        var formatted = (definitions.Length == 0 ? "" : string.Join("\n", definitions) + "\n\n") + Render(tokens, options);
        return new ZendetoFormatResult(formatted, parse.Diagnostics);
    }

    /// <summary>
    /// Returns the index of the first slash pair outside a quoted literal, or null. Quotes are the
    /// only context skipped, so either quote kind hides the slashes it contains.
    /// </summary>
    private static int? FindLineComment(string source) {
        for (var index = 0; index < source.Length; index++) {
            var ch = source[index];
            if (ch is '"' or '\'') {
                // The returned index is the closing quote, and the loop increment moves past it.
                index = SkipQuotedLiteral(source, index, ch);
                continue;
            }
            if (ch == '/' && index + 1 < source.Length && source[index + 1] == '/') {
                return index;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the index of the quote closing the literal opened at start. Doubled quotes and
    /// backslash-escaped characters stay inside, so for 'it''s' starting at 0 the result is 6.
    /// </summary>
    private static int SkipQuotedLiteral(string source, int start, char quote) {
        var index = start + 1;
        while (index < source.Length) {
            if (source[index] == quote) {
                if (index + 1 < source.Length && source[index + 1] == quote) {
                    index += 2;
                    continue;
                }
                return index;
            }
            if (source[index] == '\\' && index + 1 < source.Length) {
                index += 2;
                continue;
            }
            index++;
        }
        // An unterminated literal reports the last index, so the caller's scan ends there.
        return source.Length - 1;
    }

    /// <summary>
    /// Tokens accumulate in line and are flushed into result at braces, semicolons, top-level chain
    /// steps and the keyword break. indent counts open braces, the depth counters only decide what
    /// is top level, and all three are clamped at zero so stray closers cannot drive them negative.
    /// </summary>
    private static string Render(IReadOnlyList<FormatToken> tokens, ZendetoFormatOptions options) {
        var result = new StringBuilder();
        var line = new StringBuilder();
        var indent = 0;
        var parenDepth = 0;
        var bracketDepth = 0;
        var previousKind = FormatTokenKind.None;

        for (var index = 0; index < tokens.Count; index++) {
            var token = tokens[index];
            var text = token.Text;

            switch (text) {
                // The opening brace ends its line and indents what follows, so 'if (x) {' stays on
                // one line and the body starts one level deeper.
                case "{":
                    AppendToken(line, token.Text, previousKind, token.Kind);
                    FlushLine(result, line, indent, options);
                    indent++;
                    previousKind = FormatTokenKind.None;
                    continue;
                // Pending text is flushed first so the brace sits at the reduced indent. Before
                // else, a comma or a closing paren the line stays open, giving '} else {' or '})';
                // otherwise the brace stands alone.
                case "}": {
                    FlushLine(result, line, indent, options);
                    indent = Math.Max(0, indent - 1);
                    AppendToken(line, token.Text, FormatTokenKind.None, token.Kind);
                    previousKind = token.Kind;
                    var afterBrace = NextText(tokens, index);
                    if (afterBrace is "else" or "," or ")") {
                        continue;
                    }
                    FlushLine(result, line, indent, options);
                    previousKind = FormatTokenKind.None;
                    continue;
                }
                case ";":
                    AppendToken(line, token.Text, previousKind, token.Kind);
                    FlushLine(result, line, indent, options);
                    previousKind = FormatTokenKind.None;
                    continue;
                // Brackets only update depth here, then fall through to the normal append below.
                case "(":
                    parenDepth++;
                    break;
                case ")":
                    parenDepth = Math.Max(0, parenDepth - 1);
                    break;
                case "[":
                    bracketDepth++;
                    break;
                case "]":
                    bracketDepth = Math.Max(0, bracketDepth - 1);
                    break;
            }

            // A top-level dot before a listed verb, compared ignoring case, starts a new line at
            // the same indent, so 'from(t).where(x).select(y)' becomes 'from(t)', '.where(x)' and
            // '.select(y)'. Inside parens or brackets the chain stays inline.
            if (token.Text == "." && parenDepth == 0 && bracketDepth == 0 && IsChainStep(NextText(tokens, index))) {
                FlushLine(result, line, indent, options);
                AppendToken(line, ".", FormatTokenKind.None, token.Kind);
                previousKind = token.Kind;
                continue;
            }

            AppendToken(line, token.Text, previousKind, token.Kind);
            previousKind = token.Kind;

            if (ShouldBreakAfterKeyword(token, NextText(tokens, index), parenDepth, bracketDepth)) {
                FlushLine(result, line, indent, options);
                previousKind = FormatTokenKind.None;
            }
        }

        FlushLine(result, line, indent, options);

        // Trim trailing blank lines, ensure single trailing newline.
        while (result.Length > 1 && result[^1] == '\n' && result[^2] == '\n') {
            result.Remove(result.Length - 1, 1);
        }
        // An empty token list therefore renders as a single newline.
        if (result.Length == 0 || result[^1] != '\n') {
            result.Append('\n');
        }
        return result.ToString();
    }

    /// <summary>
    /// True only for a top-level word using or import, in any case, whose next token is a
    /// semicolon; Render then flushes before that semicolon.
    /// </summary>
    private static bool ShouldBreakAfterKeyword(FormatToken token, string? next, int parenDepth, int bracketDepth) {
        return parenDepth == 0
            && bracketDepth == 0
            && next is not null
            && token.Kind == FormatTokenKind.Word
            && (string.Equals(token.Text, "using", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token.Text, "import", StringComparison.OrdinalIgnoreCase))
            && next == ";";
    }

    /// <summary>
    /// Trims the collected text and clears the buffer for the next line; text that is empty after
    /// trimming is dropped, so repeated flushes add no blank lines.
    /// </summary>
    private static void FlushLine(StringBuilder builder, StringBuilder line, int indent, ZendetoFormatOptions options) {
        var text = line.ToString().Trim();
        line.Clear();
        if (text.Length == 0) {
            return;
        }

        // AppendIndentedLine ends every line with a newline, so this only adds one if the builder
        // holds unterminated text.
        if (builder.Length > 0 && builder[^1] != '\n') {
            builder.Append('\n');
        }
        AppendWrappedLine(builder, text, indent, options);
    }

    /// <summary>
    /// Lines that fit, indent included, are written as is; longer ones are cut after commas and
    /// repacked greedily, the first piece at the line's indent and later ones one step deeper. With
    /// indent 1, IndentSize 4 and MaxLineLength 20, 'select(a, bb, cccccccccc, d)' becomes
    /// 'select(a, bb,' at 4 spaces, then 'cccccccccc,' and 'd)' at 8.
    /// </summary>
    private static void AppendWrappedLine(StringBuilder builder, string text, int indent, ZendetoFormatOptions options) {
        // Negative indent or size counts as zero and a limit below one as one.
        var indentWidth = Math.Max(0, indent) * Math.Max(0, options.IndentSize);
        var maxLength = Math.Max(1, options.MaxLineLength);
        if (indentWidth + text.Length <= maxLength) {
            AppendIndentedLine(builder, text, indentWidth);
            return;
        }

        var segments = SplitCommaSegments(text);
        // Text with no comma to split at is kept whole even when it stays too long.
        if (segments.Count <= 1) {
            AppendIndentedLine(builder, text, indentWidth);
            return;
        }

        // Continuations indent at least one column even when IndentSize is zero.
        var continuationIndent = indentWidth + Math.Max(1, options.IndentSize);
        var current = new StringBuilder();
        var currentIndent = indentWidth;
        foreach (var segment in segments) {
            var trimmed = segment.Trim();
            if (trimmed.Length == 0) {
                continue;
            }

            var candidate = current.Length == 0 ? trimmed : current + " " + trimmed;
            // When the current line is empty the segment is taken even if it alone exceeds the
            // limit, so no piece is lost.
            if (current.Length > 0 && currentIndent + candidate.Length > maxLength) {
                AppendIndentedLine(builder, current.ToString(), currentIndent);
                current.Clear();
                current.Append(trimmed);
                currentIndent = continuationIndent;
            } else {
                current.Clear();
                current.Append(candidate);
            }
        }

        if (current.Length > 0) {
            AppendIndentedLine(builder, current.ToString(), currentIndent);
        }
    }

    private static void AppendIndentedLine(StringBuilder builder, string text, int indentWidth) {
        builder.Append(' ', indentWidth);
        builder.Append(text);
        builder.Append('\n');
    }

    /// <summary>
    /// Splits after each comma outside quotes, keeping the comma on the left piece, so 'a, b' gives
    /// 'a,' and ' b'. Parentheses are not considered, so commas inside calls are split points too.
    /// </summary>
    private static IReadOnlyList<string> SplitCommaSegments(string text) {
        var segments = new List<string>();
        var start = 0;
        char? quote = null;
        for (var index = 0; index < text.Length; index++) {
            var ch = text[index];
            // Commas inside quoted text are not split points; doubled quotes, and as the lexer reads
            // them backslash-escaped characters inside double quotes, stay inside the literal.
            if (quote is { } q) {
                if (ch == '\\' && q == '"') {
                    index++;
                    continue;
                }
                if (ch == q) {
                    if (index + 1 < text.Length && text[index + 1] == q) {
                        index++;
                        continue;
                    }
                    quote = null;
                }
                continue;
            }
            if (ch is '"' or '\'') {
                quote = ch;
                continue;
            }
            // From a slash pair onward nothing is split; the rest stays in the final segment.
            if (ch == '/' && index + 1 < text.Length && text[index + 1] == '/') {
                break;
            }
            if (ch == ',') {
                segments.Add(text[start..(index + 1)]);
                start = index + 1;
            }
        }
        segments.Add(text[start..]);
        return segments;
    }

    /// <summary>
    /// The space check runs only when the line already has text, so a line never starts with a
    /// space.
    /// </summary>
    private static void AppendToken(
        StringBuilder line,
        string text,
        FormatTokenKind previous,
        FormatTokenKind current) {
        if (line.Length > 0 && NeedsSpace(line, text, previous, current)) {
            line.Append(' ');
        }
        line.Append(text);
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. Closers, dots, commas and semicolons
    /// attach left, a comma is followed by a space, nothing follows an opener or dot, operators get
    /// spaces on both sides, and adjacent words, literals or comments are separated. So 'x=f(a,b)'
    /// renders as 'x = f(a, b)'.
    /// </summary>
    private static bool NeedsSpace(StringBuilder line, string text, FormatTokenKind previous, FormatTokenKind current) {
        if (text is "." or "," or ")" or "]" or "}" or ";") {
            return false;
        }
        if (line[^1] == ',') {
            return true;
        }
        if (line[^1] is '(' or '.' or '[' or '{') {
            return false;
        }
        // This comes after the comma check, so ', (' keeps its space while 'f(' and 'a[' do not.
        if (text is "(" or "[") {
            return false;
        }
        if (text == "{") {
            return true;
        }
        // A word after a closing bracket or brace starts a new clause, as in "} else" or "as(u) on".
        if (line[^1] is ')' or ']' or '}' && current == FormatTokenKind.Word) {
            return true;
        }
        // Unary signs are spaced too, except right after an opener, where '(-1' has already
        // returned without a space.
        if (current == FormatTokenKind.Operator || previous == FormatTokenKind.Operator) {
            return true;
        }
        if (previous is FormatTokenKind.Word or FormatTokenKind.Literal or FormatTokenKind.Comment
            && current is FormatTokenKind.Word or FormatTokenKind.Literal or FormatTokenKind.Comment) {
            return true;
        }
        // Punctuation such as '@' or a lone '&' reaches here and attaches to both neighbours
        // unless an earlier rule applied.
        return false;
    }

    private static string? NextText(IReadOnlyList<FormatToken> tokens, int index) {
        return index + 1 < tokens.Count ? tokens[index + 1].Text : null;
    }

    private static bool IsChainStep(string? text) {
        return text is not null && ChainSteps.Contains(text);
    }

    /// <summary>
    /// Whitespace is dropped, and line breaks matter only for ending line comments. Each branch
    /// consumes one whole token and leaves index on the next unread character.
    /// </summary>
    private static IReadOnlyList<FormatToken> Tokenize(string source) {
        var tokens = new List<FormatToken>();
        var index = 0;
        while (index < source.Length) {
            var ch = source[index];
            if (char.IsWhiteSpace(ch)) {
                index++;
                continue;
            }

            if (ch == '/' && index + 1 < source.Length && source[index + 1] == '/') {
                var start = index;
                index += 2;
                while (index < source.Length && source[index] != '\n') {
                    index++;
                }
                // A line comment runs up to, but not including, the newline.
                tokens.Add(new FormatToken(source[start..index], FormatTokenKind.Comment));
                continue;
            }

            if (ch == '/' && index + 1 < source.Length && source[index + 1] == '*') {
                var start = index;
                index += 2;
                // An unterminated block comment runs to the end of the source, and Math.Min keeps
                // the end inside the string.
                while (index + 1 < source.Length && !(source[index] == '*' && source[index + 1] == '/')) {
                    index++;
                }
                index = Math.Min(source.Length, index + 2);
                tokens.Add(new FormatToken(source[start..index], FormatTokenKind.Comment));
                continue;
            }

            // Escapes follow the same rules as SkipQuotedLiteral, but the end is one past the
            // closing quote; an unterminated literal takes the rest of the source.
            if (ch is '"' or '\'') {
                var quote = ch;
                var start = index++;
                while (index < source.Length) {
                    if (source[index] == quote) {
                        if (index + 1 < source.Length && source[index + 1] == quote) {
                            index += 2;
                            continue;
                        }
                        index++;
                        break;
                    }
                    if (source[index] == '\\' && index + 1 < source.Length) {
                        index += 2;
                        continue;
                    }
                    index++;
                }
                tokens.Add(new FormatToken(source[start..index], FormatTokenKind.Literal));
                continue;
            }

            if (char.IsLetter(ch) || ch == '_') {
                var start = index++;
                while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] == '_')) {
                    index++;
                }
                tokens.Add(new FormatToken(source[start..index], FormatTokenKind.Word));
                continue;
            }

            // Digits and dots are taken greedily, so '3.14' is one literal, and so is '1.2.3'.
            if (char.IsDigit(ch)) {
                var start = index++;
                while (index < source.Length && (char.IsDigit(source[index]) || source[index] == '.')) {
                    index++;
                }
                tokens.Add(new FormatToken(source[start..index], FormatTokenKind.Literal));
                continue;
            }

            // Two-character operators are tried first, so '<=' is one token rather than '<' and
            // '='.
            if (index + 1 < source.Length) {
                var two = source.Substring(index, 2);
                if (two is "==" or "=>" or "!=" or "<=" or ">=" or "&&" or "||" or ":=") {
                    tokens.Add(new FormatToken(two, FormatTokenKind.Operator));
                    index += 2;
                    continue;
                }
            }

            // Any other character, braces, parens, dots, commas and semicolons included, becomes a
            // one-character Punctuation token.
            var kind = OperatorChars.Contains(ch)
                ? FormatTokenKind.Operator
                : FormatTokenKind.Punctuation;
            tokens.Add(new FormatToken(ch.ToString(), kind));
            index++;
        }
        return tokens;
    }

    /// <summary>
    /// CR LF pairs are replaced first, so each becomes one newline rather than two; a lone CR then
    /// becomes a newline too.
    /// </summary>
    private static string NormalizeLineEndings(string source) {
        return source.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    private readonly record struct FormatToken(string Text, FormatTokenKind Kind);

    /// <summary>
    /// None marks that no token precedes on the current line, and Render sets it after each flush.
    /// </summary>
    private enum FormatTokenKind {
        None,
        Word,
        Literal,
        Operator,
        Punctuation,
        Comment,
    }
}
