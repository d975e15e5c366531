/*
 * Reads JSON-RPC messages from one connection in a loop and routes each by its "method" string,
 * replying under the request's id where a reply is expected. Document open, change and close
 * messages go to handlers that receive the connection themselves. Most query methods are answered
 * inline through ResponseAsync. Every debugger method first checks DebuggerAvailable and otherwise
 * replies with DebuggerCapabilityError. The loop ends with false when the reader yields no message
 * and with true on "exit".
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;

internal sealed partial class NativeLspServer
{
    /// <summary>
    /// Returns false when the input ends before an "exit" message arrives, and true when "exit" is
    /// received.
    /// </summary>
    internal async Task<bool> HandleConnectionAsync(JsonRpcConnection rpc)
    {
        while (true)
        {
            var message = await rpc.ReadAsync();
            // A null message means ReadAsync has nothing more to return.
            if (message is null)
                return false;
            // A missing "method" leaves this null, which matches no case and falls through to the
            // default branch.
            var method = message["method"]?.GetValue<string>();
            // The id is kept as a raw JsonNode and passed back unchanged, so a numeric or string
            // id is echoed in its original form. It is null for notifications.
            var id = message["id"];
            // Requests without params get an empty object, so handlers can index into parameters without
            // null checks.
            var parameters = message["params"] as JsonObject ?? new JsonObject();

            switch (method)
            {
                case "initialize":
                    await rpc.ResponseAsync(id, InitializeResult());
                    break;
                // "initialized" is a notification, so nothing is sent back.
                case "initialized":
                    break;
                case "textDocument/didOpen":
                    await DidOpenAsync(rpc, parameters);
                    break;
                case "textDocument/didChange":
                    await DidChangeAsync(rpc, parameters);
                    break;
                case "textDocument/didClose":
                    await DidCloseAsync(rpc, parameters);
                    break;
                case "textDocument/completion":
                    await rpc.ResponseAsync(id, CompletionResult(parameters));
                    break;
                case "textDocument/hover":
                    await HoverAsync(rpc, id, parameters);
                    break;
                case "textDocument/signatureHelp":
                    // Replies with one fixed signature that has an empty parameter list, with the
                    // active signature and active parameter both set to index 0.
                    await rpc.ResponseAsync(id, new JsonObject { ["signatures"] = new JsonArray(new JsonObject { ["label"] = "ZendeTo callable", ["documentation"] = "Native prototype signature placeholder.", ["parameters"] = new JsonArray() }), ["activeSignature"] = 0, ["activeParameter"] = 0 });
                    break;
                case "textDocument/definition":
                    await DefinitionAsync(rpc, id, parameters);
                    break;
                case "textDocument/references":
                    await ReferencesAsync(rpc, id, parameters);
                    break;
                case "textDocument/documentHighlight":
                    await DocumentHighlightAsync(rpc, id, parameters);
                    break;
                case "textDocument/documentSymbol":
                    await rpc.ResponseAsync(id, DocumentSymbols(SnapshotFor(parameters)));
                    break;
                case "textDocument/semanticTokens/full":
                    await rpc.ResponseAsync(id, SemanticTokens(SnapshotFor(parameters)));
                    break;
                case "textDocument/inlayHint":
                    // Inlay hint requests always get an empty array.
                    await rpc.ResponseAsync(id, new JsonArray());
                    break;
                case "textDocument/formatting":
                    await FormattingAsync(rpc, id, parameters);
                    break;
                case "workspace/symbol":
                    // A missing query becomes an empty string before it reaches WorkspaceSymbols.
                    await rpc.ResponseAsync(id, WorkspaceSymbols(parameters["query"]?.GetValue<string>() ?? ""));
                    break;
                case "zendeto/buildProject":
                    await BuildProjectAsync(rpc, id);
                    break;
                case "zendeto/inspectSql":
                    await InspectSqlAsync(rpc, id, parameters);
                    break;
                case "zendeto/reversePreview":
                    await rpc.ResponseAsync(id, ReversePreview(parameters));
                    break;
                case "zendeto/schemaComparison":
                    // The comparison is awaited first, and its finished result is then sent as the
                    // response.
                    await rpc.ResponseAsync(id, await SchemaComparisonAsync());
                    break;
                case "zendeto/debugPipeline":
                    await rpc.ResponseAsync(id, DebugPipeline(parameters));
                    break;
                case "zendeto/debugLaunchTarget":
                    // Debugger availability is checked again on every request rather than once per
                    // connection.
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? DebugTarget(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/start":
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? DebugSession(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/command":
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? DebugSessionCommand(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/state":
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? DebugSessionState(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/history":
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? DebugSessionHistory(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/evaluate":
                    // Evaluate is the only debug method whose result is awaited inside the
                    // conditional.
                    await rpc.ResponseAsync(id, DebuggerAvailable() ? await DebugSessionEvaluationAsync(parameters) : DebuggerCapabilityError());
                    break;
                case "zendeto/debugSession/terminate":
                    // After TerminateDebugSession returns, the reply is a fixed payload marking
                    // the session inactive and completed, with no frames.
                    if (DebuggerAvailable())
                    {
                        TerminateDebugSession(parameters);
                        await rpc.ResponseAsync(id, new JsonObject { ["status"] = "ok", ["active"] = false, ["completed"] = true, ["frames"] = new JsonArray() });
                    }
                    else
                    {
                        await rpc.ResponseAsync(id, DebuggerCapabilityError());
                    }
                    break;
                case "shutdown":
                    // Shutdown gets a null result but the loop keeps reading; only "exit" leaves
                    // the loop.
                    await rpc.ResponseAsync(id, null);
                    break;
                case "exit":
                    return true;
                default:
                    // Unknown requests get the JSON-RPC "method not found" code -32601. Unknown
                    // notifications carry no id and are dropped without a reply.
                    if (id is not null) await rpc.ErrorAsync(id, -32601, $"Unknown method: {method}");
                    break;
            }
        }
    }
}
