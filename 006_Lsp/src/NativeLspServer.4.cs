using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Zendeto.Native.Core;
using Zendeto.PgNative;
using Npgsql;

internal sealed partial class NativeLspServer
{
    private readonly record struct SchemaComparisonCounts(int ServerChanged, int LocalChanged, int BothChanged)
    {
        public int ServerChanged { get; init; } = ServerChanged;
        public int LocalChanged { get; init; } = LocalChanged;
        public int BothChanged { get; init; } = BothChanged;

        /// <summary>
        /// Returns a new value and leaves the receiver unchanged, so callers must keep the result.
        /// </summary>
        public SchemaComparisonCounts Add(string serverStatus, string localStatus)
        {
            var serverChanged = ServerChanged + (serverStatus == "added" || serverStatus == "missing" || serverStatus == "changed" ? 1 : 0);
            // Unlike the server side, a local status of "present" also counts as a change here.
            var localChanged = LocalChanged + (localStatus == "added" || localStatus == "missing" || localStatus == "changed" || localStatus == "present" ? 1 : 0);
            // Counts only when both sides report "changed". An added or missing entry on either
            // side never counts here.
            var bothChanged = BothChanged + (serverStatus == "changed" && localStatus == "changed" ? 1 : 0);
            return new(serverChanged, localChanged, bothChanged);
        }
    }

    private sealed partial record SchemaComparisonPayload;

    private async Task HandleFormattingAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var text = DocumentText(parameters);
        var formatted = new ZendetoSourceFormatter().Format(text, null);
        // An empty edit list tells the client there is nothing to apply, both on formatter failure
        // and on unchanged text.
        if (!formatted.Ok || string.Equals(text, formatted.Text, StringComparison.Ordinal))
        {
            await rpc.ResponseAsync(requestId, new JsonArray());
            return;
        }

        // A single edit spans offset 0 to text.Length, so the whole document is replaced.
        var edit = new JsonObject
        {
            ["range"] = new JsonObject
            {
                ["start"] = LineCharacter(text, 0),
                ["end"] = LineCharacter(text, text.Length)
            },
            ["newText"] = formatted.Text
        };
        await rpc.ResponseAsync(requestId, new JsonArray(edit));
    }

    private async Task<JsonObject> EvaluateDebugStepAsync(JsonObject parameters)
    {
        var session = NativeDebugSessionFor(parameters);
        if (session is null)
        {
            return new JsonObject
            {
                ["status"] = "error",
                ["displayText"] = "Unknown native debug session.",
                ["schema"] = new JsonArray(),
                ["rows"] = new JsonArray()
            };
        }

        var frames = DebugFrames(session).OfType<JsonObject>();
        var frame = frames.LastOrDefault();
        var steps = frame?["steps"]?.AsArray();
        // Picks the first step not marked "executed", ignoring case. If every step is executed, it
        // takes the last step. With no frame or steps, the label becomes "completed".
        var step = steps?.OfType<JsonObject>().FirstOrDefault(item => !string.Equals(item["state"]?.GetValue<string>(), "executed", StringComparison.OrdinalIgnoreCase))
            ?? frame?["steps"]?.AsArray().OfType<JsonObject>().LastOrDefault();
        var declaration = frame?["displayName"]?.GetValue<string>() ?? session.DisplayName;
        var label = step?["label"]?.GetValue<string>() ?? "completed";

        if (!TryBuildDebugPreviewSql(session, declaration, out var previewSql))
        {
            return SyntheticDebugEvaluation(declaration, label, session.Completed, null);
        }

        var settings = _catalogCache.Get().Settings;
        // Without a database URL there is nothing to connect to, so the simulated result is
        // returned with no error text.
        if (string.IsNullOrWhiteSpace(settings.DbUrl))
        {
            return SyntheticDebugEvaluation(declaration, label, session.Completed, null);
        }

        try
        {
            var result = await new PgDebugPreviewExecutor().ExecuteReadOnlyPreviewAsync(settings, previewSql, session.RowLimit);
            return new JsonObject
            {
                ["status"] = "ok",
                ["displayText"] = $"Native debugger preview (live PostgreSQL): {declaration}/{label}",
                ["executionMode"] = "live",
                ["rolledBack"] = result.RolledBack,
                ["rowLimit"] = result.RowLimit,
                ["capped"] = result.Capped,
                ["schema"] = new JsonArray(result.Schema.Select(column => (JsonNode)new JsonObject { ["name"] = column.Name, ["typeName"] = column.TypeName }).ToArray()),
                ["rows"] = result.Rows
            };
        }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException or IOException or InvalidOperationException)
        {
            // Only these exception types fall back to the simulated result, and any other
            // exception propagates. The message is redacted before it reaches the client.
            return SyntheticDebugEvaluation(declaration, label, session.Completed, PgLiveSchemaReader.RedactConnectionDetails(ex.Message, settings));
        }
    }
}
