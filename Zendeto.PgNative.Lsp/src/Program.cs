/*
 * Runs the language server and keeps each editor document's text, syntax tree and compiled
 * snapshot in step. Main parses the options and hands over to RunAsync. CompileForSnapshot
 * compiles text by one of three routes: macro text goes straight to the compiler, text whose
 * tree-sitter tree matches is mapped from that tree, and anything else is compiled from raw text.
 * Tree-sitter failures drop the tree and add a warning instead of throwing. The remaining helpers
 * convert between LSP line/character positions and string offsets and build the JSON for
 * diagnostics, semantic tokens and locations.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendeto.Native.Core;
using Zendeto.PgNative;
using Npgsql;

internal sealed partial class NativeLspServer
{
    /// <summary>
    /// A fixed list of completion labels, kept in the order shown.
    /// </summary>
    private static readonly string[] CompletionLabels =
    {
        "jsonTable", "jsonText", "rowsFromWithOrdinality", "where", "select", "innerJoin", "crossApply", "outerApply", "orderBy", "distinctOn", "returning", "returningWith",
    };

    /// <summary>
    /// An option error (a bad --port, the removed --parser-backend, a switch without its value)
    /// exits with 2, as the CLI does.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        LspOptions options;
        try
        {
            options = LspOptions.Parse(args);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            // Only the exception message goes to stderr; no stack trace is printed.
            await Console.Error.WriteLineAsync(ex.Message);
            return 2;
        }

        // The process exit code is whatever RunAsync returns once the server stops.
        return await new NativeLspServer(options).RunAsync();
    }

    /// <summary>
    /// Keeps the syntax diagnostics already found and adds one snapshot-unavailable warning after
    /// them; declarations, identifiers and semantic tokens are all empty, so features that read
    /// this index find nothing.
    /// </summary>
    private static ZendetoLspSyntaxIndex EmptySyntaxIndexWithDiagnostic(IReadOnlyList<ZendetoDiagnostic> syntaxDiagnostics, Exception ex)
    {
        return new ZendetoLspSyntaxIndex(
            syntaxDiagnostics.Append(SnapshotUnavailableDiagnostic(ex)).ToArray(),
            Array.Empty<ZendetoSyntaxDeclaration>(),
            Array.Empty<ZendetoSyntaxIdentifier>(),
            Array.Empty<ZendetoSemanticToken>());
    }

    private LspCompilationResult CompileForSnapshot(string text, ZendetoTreeSitterLspDocument? treeSitterDocument = null, LspDocumentSnapshot? previousSnapshot = null)
    {
        // The catalog is read once, so the settings, the catalog and its diagnostics used below
        // all come from the same cached entry.
        var catalog = _catalogCache.Get();
        var settings = catalog.Settings;
        var pgCatalog = catalog.Catalog;
        try
        {
            var compiler = new PgCompiler();
            // Text that defines a macro skips the tree-sitter route entirely and is compiled from
            // the raw text.
            if (ContainsMacroDefinition(text))
            {
                var compiled = WithCatalogDiagnostics(compiler.Compile(text, pgCatalog, settings.Version, false), catalog.Diagnostics);
                return new LspCompilationResult(compiled, LspSemanticFingerprint.Create(compiled.Document));
            }

            // The tree is reused only when its source is exactly this text; a tree built from
            // other text would map to the wrong offsets.
            if (treeSitterDocument is not null &&
                string.Equals(treeSitterDocument.Source, text, StringComparison.Ordinal))
            {
                var parsed = new TreeSitterZendetoDocumentMapper(TreeSitterPostgresqlSyntaxGate.Dialect).Map(
                    text,
                    treeSitterDocument.RootNode,
                    treeSitterDocument.SyntaxDiagnostics);
                var semanticFingerprint = LspSemanticFingerprint.Create(parsed.Document);
                // Shortcut: if the semantic fingerprint matches the previous snapshot and no
                // diagnostics exist anywhere, the full compile is skipped and the parsed document
                // is returned with null for the two compiled fields.
                if (previousSnapshot is not null &&
                    string.Equals(previousSnapshot.SemanticFingerprint, semanticFingerprint, StringComparison.Ordinal) &&
                    previousSnapshot.Diagnostics.Count == 0 &&
                    parsed.Diagnostics.Count == 0 &&
                    treeSitterDocument.SyntaxDiagnostics.Count == 0 &&
                    catalog.Diagnostics.Count == 0)
                {
                    return new LspCompilationResult(
                        new PgCompilationResult(parsed.Document, null, null, Array.Empty<ZendetoDiagnostic>()),
                        semanticFingerprint);
                }

                var parsedResult = WithCatalogDiagnostics(
                    compiler.Compile(parsed.Document, pgCatalog, settings.Version, false, parsed.Diagnostics),
                    catalog.Diagnostics);
                return new LspCompilationResult(
                    parsedResult,
                    semanticFingerprint);
            }

            // Used when no tree-sitter document is supplied or its source differs from the text.
            var result = WithCatalogDiagnostics(compiler.Compile(text, pgCatalog, settings.Version, false), catalog.Diagnostics);
            return new LspCompilationResult(result, LspSemanticFingerprint.Create(result.Document));
        }
        catch (Exception ex) when (IsRecoverableSnapshotFailure(ex))
        {
            // On a recoverable failure, the result is an empty document spanning all the text,
            // with the catalog diagnostics followed by one warning built from the exception.
            var span = Zendeto.Native.Core.SourceText.From(text).GetSpan(0, text.Length);
            var document = new ZendetoDocument(Array.Empty<ZendetoStatement>(), span);
            return new LspCompilationResult(
                new PgCompilationResult(
                    document,
                    null,
                    null,
                    catalog.Diagnostics.Append(SnapshotUnavailableDiagnostic(ex)).ToArray()),
                LspSemanticFingerprint.Create(document));
        }
    }

    /// <summary>
    /// Checks each line for the word "macro" after optional tabs and spaces. For example, "  macro
    /// x" is true, while "macros" and "x macro" are false. The following character must not be a
    /// letter, digit or underscore, unless the word ends the text.
    /// </summary>
    private static bool ContainsMacroDefinition(string text)
    {
        for (var offset = 0; offset < text.Length;)
        {
            var lineStart = offset;
            while (lineStart < text.Length && (text[lineStart] == '\t' || text[lineStart] == ' '))
            {
                lineStart++;
            }

            if (lineStart + "macro".Length <= text.Length &&
                text.AsSpan(lineStart, "macro".Length).Equals("macro".AsSpan(), StringComparison.Ordinal) &&
                (lineStart + "macro".Length == text.Length || !IsIdentifierChar(text[lineStart + "macro".Length])))
            {
                return true;
            }

            // The search starts at the line start, which is before the word, so it finds the
            // newline that ends this line.
            var newline = text.IndexOf('\n', offset);
            if (newline < 0)
            {
                break;
            }

            offset = newline + 1;
        }

        return false;
    }

    private static PgCompilationResult WithCatalogDiagnostics(
        PgCompilationResult result,
        IReadOnlyList<ZendetoDiagnostic> catalogDiagnostics)
    {
        // When there are no catalog diagnostics, the same instance is returned unchanged;
        // otherwise the catalog diagnostics follow the compiler's.
        if (catalogDiagnostics.Count == 0)
        {
            return result;
        }

        return result with
        {
            Diagnostics = result.Diagnostics.Concat(catalogDiagnostics).ToArray(),
        };
    }

    private ZendetoTreeSitterLspDocument? CreateTreeSitterDocument(string text, out IReadOnlyList<ZendetoDiagnostic> syntaxDiagnostics)
    {
        // The out value is set before the try, so callers always receive a list, even on failure.
        syntaxDiagnostics = Array.Empty<ZendetoDiagnostic>();
        try
        {
            var document = TreeSitterPostgresqlSyntaxGate.CreateDocument(text);
            syntaxDiagnostics = document.SyntaxDiagnostics;
            return document;
        }
        catch (Exception ex) when (IsTreeSitterFailure(ex))
        {
            // On failure the result is null, and the only diagnostic is a tree-sitter-unavailable
            // warning.
            syntaxDiagnostics = new[] { TreeSitterUnavailableDiagnostic(ex) };
            return null;
        }
    }

    private IReadOnlyList<ZendetoDiagnostic> UpdateTreeSitterDocument(LspDocumentState state, AppliedContentChanges applied)
    {
        try
        {
            // The first update, or the first one after a failure cleared the tree, builds a fresh
            // document from the full text.
            if (state.TreeSitterDocument is null)
            {
                state.TreeSitterDocument = TreeSitterPostgresqlSyntaxGate.CreateDocument(applied.Text);
                return state.TreeSitterDocument.SyntaxDiagnostics;
            }

            // Edits are applied in the order the client sent them, because each edit's offsets
            // refer to the text after the previous edits.
            foreach (var edit in applied.Edits)
            {
                state.TreeSitterDocument.ApplyEdit(edit);
            }

            // With no edits but changed text, the whole source is replaced so the tree cannot
            // drift from the document.
            if (applied.Edits.Count == 0 &&
                !string.Equals(state.TreeSitterDocument.Source, applied.Text, StringComparison.Ordinal))
            {
                state.TreeSitterDocument.ReplaceSource(applied.Text);
            }

            return state.TreeSitterDocument.SyntaxDiagnostics;
        }
        catch (Exception ex) when (IsTreeSitterFailure(ex))
        {
            // A failed tree is disposed and cleared, so the next update rebuilds it instead of
            // editing a broken tree.
            state.TreeSitterDocument?.Dispose();
            state.TreeSitterDocument = null;
            return new[] { TreeSitterUnavailableDiagnostic(ex) };
        }
    }

    /// <summary>
    /// Returns syntax diagnostics for the text without keeping a document around.
    /// </summary>
    private IReadOnlyList<ZendetoDiagnostic> ParseTreeSitterDiagnostics(string text)
    {
        try
        {
            return TreeSitterPostgresqlSyntaxGate.Parse(text);
        }
        catch (Exception ex) when (IsTreeSitterFailure(ex))
        {
            return new[] { TreeSitterUnavailableDiagnostic(ex) };
        }
    }

    /// <summary>
    /// Lists the exception types that count as a tree-sitter failure; other exceptions pass through
    /// these filters.
    /// </summary>
    private static bool IsTreeSitterFailure(Exception ex)
    {
        return ex is IOException or InvalidOperationException or PlatformNotSupportedException or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException or MissingMethodException or Win32Exception or ArgumentOutOfRangeException;
    }

    private static bool IsRecoverableSnapshotFailure(Exception ex)
    {
        // Snapshot failures must not poison the LSP document state. We recover
        // and publish a synthetic diagnostic.
        return ex is not OutOfMemoryException;
    }

    private static ZendetoDiagnostic TreeSitterUnavailableDiagnostic(Exception ex)
    {
        return new ZendetoDiagnostic(
            "ZENDETO_PARSE_ERROR",
            DiagnosticSeverity.Warning,
            $"Tree-sitter syntax index unavailable: {ex.Message}",
            SourceSpan.None);
    }

    /// <summary>
    /// Exceptions of a tree-sitter type keep the tree-sitter message; any other exception gets the
    /// snapshot-unavailable message.
    /// </summary>
    private static ZendetoDiagnostic SnapshotUnavailableDiagnostic(Exception ex)
    {
        if (!IsTreeSitterFailure(ex))
        {
            return new ZendetoDiagnostic(
                "ZENDETO_PARSE_ERROR",
                DiagnosticSeverity.Warning,
                $"LSP snapshot unavailable for current editor text: {ex.Message}",
            SourceSpan.None);
        }

        return TreeSitterUnavailableDiagnostic(ex);
    }

    /// <summary>
    /// Applies LSP content changes in order, each one against the text left by the ones before it.
    /// Entries that are not objects are skipped, and a missing "text" counts as empty. For example,
    /// "abc" with a range from (0,1) to (0,2) and text "X" gives offsets 1 and 2, so the result is
    /// "aXc".
    /// </summary>
    private static AppliedContentChanges ApplyContentChanges(string oldText, JsonArray? changes)
    {
        if (changes is null)
        {
            return new AppliedContentChanges(oldText, Array.Empty<ZendetoTextEdit>());
        }

        var text = oldText;
        var edits = new List<ZendetoTextEdit>();
        foreach (var node in changes)
        {
            if (node is not JsonObject change)
            {
                continue;
            }

            var replacement = change["text"]?.GetValue<string>() ?? "";
            var range = change["range"] as JsonObject;
            if (range is null)
            {
                // A change with no range replaces the whole text and is recorded as a whole-text
                // edit.
                edits.Add(new ZendetoTextEdit(0, text.Length, replacement, ReplaceWholeText: true));
                text = replacement;
                continue;
            }

            var startOffset = OffsetAtPosition(text, range["start"] as JsonObject ?? new JsonObject());
            var endOffset = OffsetAtPosition(text, range["end"] as JsonObject ?? new JsonObject());
            // Reversed ranges are swapped, so the slicing below never sees an end before its
            // start.
            if (endOffset < startOffset)
            {
                (startOffset, endOffset) = (endOffset, startOffset);
            }

            edits.Add(new ZendetoTextEdit(startOffset, endOffset, replacement, ReplaceWholeText: false));
            text = text[..startOffset] + replacement + text[endOffset..];
        }

        return new AppliedContentChanges(text, edits);
    }

    private LspDocumentSnapshot SnapshotFor(JsonObject parameters)
    {
        return SnapshotForUri(DocumentUri(parameters));
    }

    private LspDocumentSnapshot SnapshotForUri(string uri)
    {
        // Unknown URIs get a standalone snapshot with empty text and the value 0, rather than an
        // error.
        if (_documents.TryGetValue(uri, out var state))
        {
            return state.Snapshot;
        }

        return CreateStandaloneSnapshot(uri, "", 0);
    }

    private static ZendetoSyntaxIdentifier? IdentifierAtPosition(LspDocumentSnapshot snapshot, JsonObject position)
    {
        return snapshot.SyntaxIndex.TokenAtOffset(OffsetAtPosition(snapshot.Text, position));
    }

    private static JsonObject DiagnosticJsonRpc(ZendetoDiagnostic diagnostic)
    {
        return new JsonObject
        {
            ["range"] = RangeForSpan(diagnostic.Span),
            ["severity"] = diagnostic.Severity switch
            {
                DiagnosticSeverity.Error => 1,
                DiagnosticSeverity.Warning => 2,
                _ => 3,
            },
            ["code"] = diagnostic.Code,
            ["source"] = "zendeto-pg-native-prototype",
            ["message"] = diagnostic.Message,
        };
    }

    private static JsonObject SemanticTokens(LspDocumentSnapshot snapshot)
    {
        var data = new JsonArray();
        var previousLine = 0;
        var previousCharacter = 0;

        // Tokens are sorted by start offset, because every delta is measured from the token
        // before.
        foreach (var token in snapshot.SyntaxIndex.SemanticTokens.OrderBy(token => token.Span.Start.Offset))
        {
            // Empty tokens and tokens spanning more than one line are dropped, since one entry
            // cannot span lines.
            if (token.Span.IsEmpty || token.Span.Start.Line != token.Span.End.Line)
            {
                continue;
            }

            var line = Math.Max(0, token.Span.Start.Line - 1);
            var character = Math.Max(0, token.Span.Start.Column - 1);
            var length = Math.Max(1, token.Span.End.Column - token.Span.Start.Column);

            data.Add(line - previousLine);
            // The character delta is relative only when the token is on the same line; on a new
            // line it is the absolute column.
            data.Add(line == previousLine ? character - previousCharacter : character);
            data.Add(length);
            data.Add(ZendetoLspSyntaxIndex.SemanticTokenTypeIndex(token.Kind));
            data.Add(0);

            previousLine = line;
            previousCharacter = character;
        }

        return new JsonObject { ["data"] = data };
    }

    private static JsonObject Location(string uri, SourceSpan span)
    {
        return new JsonObject
        {
            ["uri"] = uri,
            ["range"] = RangeForSpan(span),
        };
    }

    private static JsonObject RangeForSpan(SourceSpan span)
    {
        // An empty span is sent as the zero-width range 0:0 to 0:0.
        if (span.IsEmpty)
        {
            return new JsonObject
            {
                ["start"] = new JsonObject { ["line"] = 0, ["character"] = 0 },
                ["end"] = new JsonObject { ["line"] = 0, ["character"] = 0 },
            };
        }

        return new JsonObject
        {
            ["start"] = new JsonObject { ["line"] = Math.Max(0, span.Start.Line - 1), ["character"] = Math.Max(0, span.Start.Column - 1) },
            ["end"] = new JsonObject { ["line"] = Math.Max(0, span.End.Line - 1), ["character"] = Math.Max(0, span.End.Column - 1) },
        };
    }

    private static JsonObject RangeForOffset(string text, int start, int length)
    {
        return new JsonObject
        {
            ["start"] = LineCharacter(text, start),
            ["end"] = LineCharacter(text, start + length),
        };
    }

    private string DocumentText(JsonObject parameters)
    {
        var uri = DocumentUri(parameters);
        return SnapshotForUri(uri).Text;
    }

    private static string DocumentUri(JsonObject parameters)
    {
        // Returns an empty string when the textDocument or uri is missing, so lookups fall back to
        // a standalone snapshot.
        return (parameters["textDocument"] as JsonObject)?["uri"]?.GetValue<string>() ?? "";
    }

    private static JsonObject Position(JsonObject parameters)
    {
        return parameters["position"] as JsonObject ?? new JsonObject();
    }

    private static int OffsetAtPosition(string text, JsonObject position)
    {
        var line = Math.Max(0, position["line"]?.GetValue<int?>() ?? 0);
        var character = Math.Max(0, position["character"]?.GetValue<int?>() ?? 0);
        var offset = 0;
        for (var currentLine = 0; currentLine < line && offset < text.Length;)
        {
            var nextLine = text.IndexOf('\n', offset);
            if (nextLine < 0)
            {
                return text.Length;
            }

            offset = nextLine + 1;
            currentLine++;
        }

        return Math.Min(text.Length, offset + character);
    }

    /// <summary>
    /// Expands from the offset in both directions across letters, digits and underscores, so a
    /// cursor just after a word still finds that word.
    /// </summary>
    private static string TokenAtPosition(string text, JsonObject position)
    {
        var offset = OffsetAtPosition(text, position);
        var start = offset;
        while (start > 0 && IsIdentifierChar(text[start - 1]))
        {
            start--;
        }

        var end = offset;
        while (end < text.Length && IsIdentifierChar(text[end]))
        {
            end++;
        }

        // With no identifier characters around the offset, the fixed token "zendeto" is returned
        // instead.
        return end > start ? text[start..end] : "zendeto";
    }

    /// <summary>
    /// Finds whole-word ordinal matches of the token, up to the limit. A token that is not an
    /// identifier returns an empty list. Because the limit is checked after each add, one match is
    /// still returned when the limit is 0.
    /// </summary>
    private static List<JsonObject> LocationsForToken(string text, string uri, string token, int limit)
    {
        var locations = new List<JsonObject>();
        if (!IsIdentifierToken(token))
        {
            return locations;
        }

        var searchOffset = 0;
        while (searchOffset <= text.Length - token.Length)
        {
            var found = text.IndexOf(token, searchOffset, StringComparison.Ordinal);
            if (found < 0)
            {
                break;
            }

            var prefixBoundary = found == 0 || !IsIdentifierChar(text[found - 1]);
            var end = found + token.Length;
            var suffixBoundary = end == text.Length || !IsIdentifierChar(text[end]);
            if (!prefixBoundary || !suffixBoundary)
            {
                // A match inside a longer identifier moves the search forward one character, so a
                // match starting within it can still be found.
                searchOffset = found + 1;
                continue;
            }

            locations.Add(new JsonObject
            {
                ["uri"] = uri,
                ["range"] = new JsonObject
                {
                    ["start"] = LineCharacter(text, found),
                    ["end"] = LineCharacter(text, end),
                },
            });

            if (locations.Count >= limit)
            {
                break;
            }

            // The search continues after the whole match, so matches never overlap.
            searchOffset = end;
        }

        return locations;
    }

    /// <summary>
    /// Uses the first ordinal occurrence, even inside a longer word; if the token is absent, the
    /// range starts at offset 0 with the token's length.
    /// </summary>
    private static JsonObject RangeForToken(string text, string token)
    {
        var offset = text.IndexOf(token, StringComparison.Ordinal);
        if (offset < 0)
        {
            offset = 0;
        }

        return new JsonObject
        {
            ["start"] = LineCharacter(text, offset),
            ["end"] = LineCharacter(text, offset + token.Length),
        };
    }

    private static JsonObject LineCharacter(string text, int offset)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        var line = 0;
        var lineStart = 0;
        for (var index = 0; index < offset; index++)
        {
            if (text[index] != '\n')
            {
                continue;
            }

            line++;
            lineStart = index + 1;
        }

        return new JsonObject
        {
            ["line"] = line,
            ["character"] = offset - lineStart,
        };
    }

    private static bool IsIdentifierChar(char value)
    {
        // Uses Unicode letters and digits, not just ASCII, plus the underscore.
        return char.IsLetterOrDigit(value) || value == '_';
    }

    private static void SkipWhitespace(string text, ref int offset)
    {
        while (offset < text.Length && char.IsWhiteSpace(text[offset]))
        {
            offset++;
        }
    }

    /// <summary>
    /// Returns "" and leaves the offset unchanged unless the text there starts with a letter or an
    /// underscore; otherwise it moves the offset past the identifier.
    /// </summary>
    private static string ReadIdentifier(string text, ref int offset)
    {
        var start = offset;
        if (offset >= text.Length || (!char.IsLetter(text[offset]) && text[offset] != '_'))
        {
            return "";
        }

        offset++;
        while (offset < text.Length && IsIdentifierChar(text[offset]))
        {
            offset++;
        }

        return text[start..offset];
    }

    /// <summary>
    /// Uses the same rule as ReadIdentifier, applied to the whole string: a letter or underscore
    /// first, then only letters, digits or underscores.
    /// </summary>
    private static bool IsIdentifierToken(string value)
    {
        if (value.Length == 0 || (!char.IsLetter(value[0]) && value[0] != '_'))
        {
            return false;
        }

        for (var index = 1; index < value.Length; index++)
        {
            if (!IsIdentifierChar(value[index]))
            {
                return false;
            }
        }

        return true;
    }

    private sealed partial record SchemaComparisonPayload(JsonArray Entries, JsonObject Summary);
}
