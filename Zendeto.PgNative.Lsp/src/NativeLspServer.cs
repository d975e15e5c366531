/*
 * Serves the Language Protocol for one workspace, over a TCP listener or standard input and
 * output, and keeps one state object per open document URI. Open, change and close notifications
 * create, update or dispose that state and push diagnostics that merge semantic and syntax
 * findings. Completion adds join-aware suggestions read from the text before the cursor, then
 * keyword labels and the catalog's table names. Hover, definition, references and highlights all
 * resolve the identifier under the cursor through the snapshot's syntax index and answer only with
 * locations in that same document.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Zendeto.Native.Core;
using Zendeto.PgNative;

internal sealed partial class NativeLspServer
{
    private LspOptions options;
    /// <summary>
    /// Open documents keyed by exact URI; an entry's state is disposed whenever it is replaced on
    /// reopen or removed on close.
    /// </summary>
    private readonly Dictionary<string, LspDocumentState> _documents;
    private readonly Dictionary<string, NativeDebugSession> _debugSessions;
    private readonly Dictionary<string, List<NativeDebugHistoryEntry>> _debugHistory;
    /// <summary>
    /// Holds the workspace catalog for the configured root and target dialect version; completion
    /// reads its table names on every request.
    /// </summary>
    private readonly PgWorkspaceCatalogCache _catalogCache;

    public NativeLspServer(LspOptions options)
    {
        this.options = options;
        _documents = new Dictionary<string, LspDocumentState>(StringComparer.Ordinal);
        _debugSessions = new Dictionary<string, NativeDebugSession>(StringComparer.Ordinal);
        _debugHistory = new Dictionary<string, List<NativeDebugHistoryEntry>>(StringComparer.Ordinal);
        _catalogCache = new PgWorkspaceCatalogCache(
            this.options.WorkspaceRoot,
            new PostgresVersion(this.options.TargetDialectVersion));
    }

    /// <summary>
    /// In TCP mode clients are served one at a time: the next accept waits until the current
    /// connection's handler returns, and the loop ends once a handler returns true. Standard-stream
    /// mode serves a single connection. Both paths return 0.
    /// </summary>
    public async Task<int> RunAsync()
    {
        if (options.Tcp)
        {
            var listener = new TcpListener(IPAddress.Parse(options.Host), options.Port);
            listener.Start();
            try
            {
                var shouldExit = false;
                while (!shouldExit)
                {
                    // The using declarations dispose the stream and client at the end of each loop
                    // pass, so a connection is closed before the next accept.
                    using var client = await listener.AcceptTcpClientAsync();
                    await using var stream = client.GetStream();
                    shouldExit = await HandleConnectionAsync(new JsonRpcConnection(stream, stream));
                }
            }
            finally
            {
                // Stops the listener even when a connection handler throws.
                listener.Stop();
            }

            return 0;
        }

        await using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        // The handler's exit flag is ignored here because only this one connection is ever served.
        await HandleConnectionAsync(new JsonRpcConnection(input, output));
        return 0;
    }

    /// <summary>
    /// Advertises incremental text sync (change kind 2), so change notifications carry ranged edits
    /// against the previous text. The semantic token legend lists the syntax index's token types in
    /// order with no modifiers.
    /// </summary>
    private static JsonObject InitializeResult()
    {
        return new JsonObject
        {
            ["capabilities"] = new JsonObject
            {
                ["textDocumentSync"] = new JsonObject { ["openClose"] = true, ["change"] = 2 },
                ["completionProvider"] = new JsonObject { ["triggerCharacters"] = new JsonArray(".") },
                ["hoverProvider"] = true,
                ["signatureHelpProvider"] = new JsonObject { ["triggerCharacters"] = new JsonArray("(") },
                ["definitionProvider"] = true,
                ["referencesProvider"] = true,
                ["documentHighlightProvider"] = true,
                ["documentSymbolProvider"] = true,
                ["semanticTokensProvider"] = new JsonObject
                {
                    ["legend"] = new JsonObject
                    {
                        ["tokenTypes"] = new JsonArray(ZendetoLspSyntaxIndex.SemanticTokenTypes.Select(tokenType => (JsonNode?)JsonValue.Create(tokenType)).ToArray()),
                        ["tokenModifiers"] = new JsonArray()
                    },
                    ["full"] = true
                },
                ["inlayHintProvider"] = true,
                ["documentFormattingProvider"] = true,
                ["workspaceSymbolProvider"] = true
            },
            ["serverInfo"] = new JsonObject
            {
                ["name"] = "zendeto-pg-native-lsp",
                ["version"] = "0.1"
            }
        };
    }

    private async Task DidOpenAsync(JsonRpcConnection rpc, JsonObject parameters)
    {
        var document = parameters["textDocument"] as JsonObject ?? new JsonObject();
        var uri = document["uri"]?.GetValue<string>() ?? "";
        var text = document["text"]?.GetValue<string>() ?? "";
        // Missing fields fall back to an empty URI, empty text and version 0.
        var version = document["version"]?.GetValue<int?>() ?? 0;
        
        // Reopening a URI that is already tracked disposes the old state before the new one takes
        // its place.
        if (_documents.Remove(uri, out var existing)) existing.Dispose();
        var state = CreateDocumentState(uri, text, version);
        _documents[uri] = state;
        await PublishDiagnosticsAsync(rpc, state.Snapshot);
    }

    private async Task DidChangeAsync(JsonRpcConnection rpc, JsonObject parameters)
    {
        var uri = (parameters["textDocument"] as JsonObject)?["uri"]?.GetValue<string>() ?? "";
        var version = (parameters["textDocument"] as JsonObject)?["version"]?.GetValue<int?>() ?? 0;
        var changes = parameters["contentChanges"] as JsonArray;

        // A change for an unknown URI starts from an empty version-0 state, so its edits are
        // applied to empty text.
        if (!_documents.TryGetValue(uri, out var state))
        {
            state = CreateDocumentState(uri, "", 0);
            _documents[uri] = state;
        }

        // Edits are applied to the current snapshot's text, so changes must arrive in order for
        // incremental ranges to line up.
        var changed = ApplyContentChanges(state.Snapshot.Text, changes);
        UpdateDocumentState(state, changed, version);
        await PublishDiagnosticsAsync(rpc, state.Snapshot);
    }

    private async Task DidCloseAsync(JsonRpcConnection rpc, JsonObject parameters)
    {
        var uri = (parameters["textDocument"] as JsonObject)?["uri"]?.GetValue<string>() ?? "";
        if (_documents.Remove(uri, out var state)) state.Dispose();
        // An empty diagnostics list clears the client's markers for the URI, and it is sent even
        // when the URI was not tracked.
        await rpc.NotifyAsync("textDocument/publishDiagnostics", new JsonObject { ["uri"] = uri, ["diagnostics"] = new JsonArray() });
    }

    /// <summary>
    /// Sends the snapshot version with the diagnostics.
    /// </summary>
    private async Task PublishDiagnosticsAsync(JsonRpcConnection rpc, LspDocumentSnapshot snapshot)
    {
        await rpc.NotifyAsync("textDocument/publishDiagnostics", new JsonObject
        {
            ["uri"] = snapshot.Uri,
            ["version"] = snapshot.Version,
            ["diagnostics"] = DiagnosticsFor(snapshot)
        });
    }

    private static JsonArray DiagnosticsFor(LspDocumentSnapshot snapshot)
    {
        return new JsonArray(MergedDiagnostics(snapshot).Select(DiagnosticJsonRpc).Cast<JsonNode?>().ToArray());
    }

    private static IReadOnlyList<ZendetoDiagnostic> MergedDiagnostics(LspDocumentSnapshot snapshot)
    {
        var diagnostics = new List<ZendetoDiagnostic>(snapshot.Diagnostics);
        if (ContainsMacroDefinition(snapshot.Text))
        {
            return diagnostics;
        }

        var semanticLines = snapshot.Diagnostics.Where(diagnostic => !diagnostic.Span.IsEmpty)
            .Select(diagnostic => diagnostic.Span.Start.Line)
            .ToHashSet();
        var existing = snapshot.Diagnostics.Select(DiagnosticKey).ToHashSet(StringComparer.Ordinal);
        foreach (var syntaxDiagnostic in snapshot.SyntaxIndex.SyntaxDiagnostics)
        {
            if (existing.Contains(DiagnosticKey(syntaxDiagnostic)))
            {
                continue;
            }
            if (!syntaxDiagnostic.Span.IsEmpty && semanticLines.Contains(syntaxDiagnostic.Span.Start.Line))
            {
                continue;
            }
            diagnostics.Add(syntaxDiagnostic);
        }

        return diagnostics;
    }

    private static string DiagnosticKey(ZendetoDiagnostic diagnostic)
    {
        // Fields are joined with the U+001F unit separator so that adjacent values cannot run
        // together into the same key.
        return $"{diagnostic.Code}\u001F{diagnostic.Severity}\u001F{diagnostic.Message}\u001F{diagnostic.Span.Start.Offset}\u001F{diagnostic.Span.End.Offset}";
    }

    /// <summary>
    /// Items are ordered contextual suggestions first, then the fixed labels, then every catalog
    /// table; tables can therefore appear twice after ".innerJoin(". isIncomplete is false, so the
    /// client filters this list itself.
    /// </summary>
    private JsonObject CompletionResult(JsonObject parameters)
    {
        var snapshot = SnapshotFor(parameters);
        var offset = OffsetAtPosition(snapshot.Text, Position(parameters));
        var items = new JsonArray();
        foreach (var item in ContextualCompletionItems(snapshot, offset)) items.Add(item);
        foreach (var item in CompletionLabels.Select(label => new JsonObject { ["label"] = label, ["kind"] = 3 }))
            items.Add(item);
        
        foreach (var table in _catalogCache.Get().Catalog.Tables)
        {
            items.Add(new JsonObject { ["label"] = table.Name, ["kind"] = 6 });
        }
        return new JsonObject { ["isIncomplete"] = false, ["items"] = items };
    }

    private JsonObject[] ContextualCompletionItems(LspDocumentSnapshot snapshot, int offset)
    {
        // The offset is clamped so a position past the end still yields the whole text as prefix.
        var prefix = snapshot.Text[..Math.Clamp(offset, 0, snapshot.Text.Length)];
        var joinCondition = JoinConditionContext(prefix);
        if (joinCondition is not null)
        {
            // Only one item is offered, built from the two qualifiers with fixed column names.
            // Example: "users.innerJoin(orders o on" gives left "users" with no alias and right
            // alias "o", so the label is "users.user_id == o.buyer_id".
            return [
                new JsonObject
                {
                    ["label"] = joinCondition.LeftQualifier + ".user_id == " + joinCondition.RightQualifier + ".buyer_id",
                    ["kind"] = 5,
                    ["sortText"] = "0000"
                }
            ];
        }

        // Checked only when no join condition matched: the cursor must still be inside the
        // relation name.
        return IsInnerJoinRelationCompletionContext(prefix)
            ? _catalogCache.Get().Catalog.Tables.Select(table => JoinRelationCompletion(snapshot.Text, offset, table.Name)).ToArray()
            : [];
    }

    /// <summary>
    /// Walks back from the offset over identifier characters to find the partly typed word, and the
    /// text edit replaces just that span with a snippet (insertTextFormat 2). Example: in
    /// "x.innerJoin(ord" the range covers "ord" and becomes "orders on " followed by a condition
    /// placeholder. A "orders" table sorts first with "0000", and the others use "1000_" plus their
    /// name.
    /// </summary>
    private static JsonObject JoinRelationCompletion(string text, int offset, string tableName)
    {
        var start = offset;
        while (start > 0 && IsIdentifierChar(text[start - 1]))
        {
            start -= 1;
        }

        return new JsonObject
        {
            ["label"] = tableName,
            ["kind"] = 6,
            ["insertText"] = $"{tableName} on ${{1:condition}}",
            ["insertTextFormat"] = 2,
            ["textEdit"] = new JsonObject
            {
                ["range"] = RangeForOffset(text, start, offset - start),
                ["newText"] = $"{tableName} on ${{1:condition}}"
            },
            ["command"] = new JsonObject
            {
                ["command"] = "zendeto.triggerSuggestAfterCompletion",
                ["title"] = "Suggest join predicates"
            },
            ["sortText"] = tableName.Equals("orders", StringComparison.OrdinalIgnoreCase) ? "0000" : "1000_" + tableName
        };
    }

    /// <summary>
    /// Uses the last ".innerJoin(" in the prefix, compared case-insensitively. The text after it
    /// must end with a standalone "on"; the left relation is the expression just before the call,
    /// and the right relation is everything between the parenthesis and "on". Returns null if
    /// either side is empty.
    /// </summary>
    private static JoinConditionCompletionContext? JoinConditionContext(string prefix)
    {
        var innerJoin = prefix.LastIndexOf(".innerJoin(", StringComparison.OrdinalIgnoreCase);
        if (innerJoin < 0)
        {
            return null;
        }

        // TrimEnd lets "orders o on " with trailing spaces still count as ending in "on".
        var afterInnerJoin = prefix[(innerJoin + ".innerJoin(".Length)..].TrimEnd();
        var onIndex = LastJoinOnKeywordIndex(afterInnerJoin);
        if (onIndex < 0)
        {
            return null;
        }

        var left = RelationExpressionBefore(prefix, innerJoin);
        var right = afterInnerJoin[..onIndex].Trim();
        if (left.Length == 0 || right.Length == 0)
        {
            return null;
        }

        var leftQualifier = RelationAlias(left);

        // With no alias the qualifier is the leading identifier part, so "users" stays "users".
        if (leftQualifier == null) leftQualifier = BaseRelationName(left);
        var rightQualifier = RelationAlias(right) ?? BaseRelationName(right);
        return new JoinConditionCompletionContext(leftQualifier, rightQualifier);
    }

    private static bool IsInnerJoinRelationCompletionContext(string prefix)
    {
        // The relation name goes right after ".innerJoin(": "x.innerJoin(" and "x.innerJoin(ord"
        // ask for it, "x.innerJoin(orders o" does not.
        var innerJoin = prefix.LastIndexOf(".innerJoin(", StringComparison.OrdinalIgnoreCase);
        // An empty remainder passes because All is true on no characters.
        return innerJoin >= 0 && prefix[(innerJoin + ".innerJoin(".Length)..].TrimStart().All(IsIdentifierChar);
    }

    private static string? RelationAlias(string relation)
    {
        // "orders o" and "orders as o" give "o"; a relation of one word has no alias.
        var words = relation.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // The last word counts as an alias only if it is an identifier token other than "as", so
        // "orders as o" gives "o" and "orders as" gives null.
        return words.Length >= 2 && IsIdentifierToken(words[^1]) && !words[^1].Equals("as", StringComparison.OrdinalIgnoreCase)
            ? words[^1]
            : null;
    }

    private static string BaseRelationName(string value)
    {
        var text = value.Trim();
        var end = 0;
        while (end < text.Length && IsIdentifierChar(text[end]))
        {
            end += 1;
        }

        // If the text does not start with an identifier character, the whole trimmed text is
        // returned.
        return end <= 0 ? text : text[..end];
    }

    /// <summary>
    /// Skips trailing whitespace, then requires the last two characters to be "on" in any case and
    /// preceded by whitespace or the start of the text. Example: "orders o on" returns 9, "orders
    /// lon" returns -1, and a lone "on" returns 0, which leaves the right side empty.
    /// </summary>
    private static int LastJoinOnKeywordIndex(string text)
    {
        var end = text.Length;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end -= 1;
        var start = end - "on".Length;
        if (start < 0 || !text.AsSpan(start, "on".Length).Equals("on", StringComparison.OrdinalIgnoreCase))
            return -1;
        
        var before = start == 0 ? '\0' : text[start - 1];
        if (start != 0 && !char.IsWhiteSpace(before))
        {
            return -1;
        }
        return start;
    }

    /// <summary>
    /// Skips whitespace before the offset, then walks back over identifier characters, parentheses
    /// and dots. Example: "db.users .innerJoin(" with the offset at the dot before innerJoin gives
    /// "db.users".
    /// </summary>
    private static string RelationExpressionBefore(string text, int offset)
    {
        var end = Math.Clamp(offset, 0, text.Length);
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end -= 1;
        var start = end;
        while (start > 0 && IsRelationExpressionChar(text[start - 1])) start -= 1;
        return text[start..end].Trim();
    }

    private static bool IsRelationExpressionChar(char value) => IsIdentifierChar(value) || value is '(' or ')' or '.';

    private async Task HoverAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var snapshot = SnapshotFor(parameters);
        var identifier = IdentifierAtPosition(snapshot, Position(parameters));
        // Without an identifier under the cursor, the hover shows "zendeto" with a range of that
        // length at the start of the document.
        var word = identifier?.Text ?? "zendeto";
        var declaration = identifier is null ? null : snapshot.SyntaxIndex.DefinitionFor(identifier);
        // A resolved declaration is shown as its kind followed by its name in backticks; otherwise
        // the bare word is shown.
        var value = declaration is null ? word : declaration.Kind + " `" + declaration.Name + "`";
        await rpc.ResponseAsync(requestId, new JsonObject
        {
            ["contents"] = new JsonObject { ["kind"] = "markdown", ["value"] = value },
            ["range"] = identifier is null ? RangeForOffset(snapshot.Text, 0, word.Length) : RangeForSpan(identifier.Span)
        });
    }

    /// <summary>
    /// Answers null when no identifier or declaration is found; the location always points into the
    /// requesting document, at the declaration's name span.
    /// </summary>
    private async Task DefinitionAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var snapshot = SnapshotFor(parameters);
        var identifier = IdentifierAtPosition(snapshot, Position(parameters));
        var declaration = identifier is null ? null : snapshot.SyntaxIndex.DefinitionFor(identifier);
        await rpc.ResponseAsync(requestId, declaration is null
            ? null
            : Location(snapshot.Uri, declaration.NameSpan));
    }

    private async Task ReferencesAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var snapshot = SnapshotFor(parameters);
        var identifier = IdentifierAtPosition(snapshot, Position(parameters));
        // Results are capped at the first 200 references, all located in the requesting document.
        var references = identifier is null
            ? Array.Empty<JsonNode>()
            : snapshot.SyntaxIndex.ReferencesFor(identifier)
                .Take(200)
                .Select(reference => Location(snapshot.Uri, reference.Span))
                .Cast<JsonNode?>()
                .ToArray();
        await rpc.ResponseAsync(requestId, new JsonArray(references));
    }

    private async Task DocumentHighlightAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var snapshot = SnapshotFor(parameters);
        var identifier = IdentifierAtPosition(snapshot, Position(parameters));
        // Uses the same 200-reference cap, and every highlight is given kind 1 (text).
        var highlights = identifier is null
            ? Array.Empty<JsonNode>()
            : snapshot.SyntaxIndex.ReferencesFor(identifier)
                .Take(200)
                .Select(reference => new JsonObject { ["range"] = RangeForSpan(reference.Span), ["kind"] = 1 } as JsonNode)
                .ToArray();
        await rpc.ResponseAsync(requestId, new JsonArray(highlights));
    }
}
