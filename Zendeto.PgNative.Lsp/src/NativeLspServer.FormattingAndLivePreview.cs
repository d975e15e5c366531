/*
 * Serves LSP formatting by reformatting the whole document and replying with a single edit, and
 * serves live debug previews by running SQL on the workspace's PostgreSQL server and turning the
 * result into JSON. BuildDebugPreviewServer takes the project settings from the catalog cache, and
 * the preview server uses them for both the query and error redaction. SchemaComparisonCounts
 * tallies schema comparison statuses.
 */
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
    /// <summary>
    /// An immutable tally: Add returns a new value, so callers must keep its result, e.g. starting
    /// from (0,0,0), Add("changed","changed") gives (1,1,1).
    /// </summary>
    private readonly record struct SchemaComparisonCounts(int ServerChanged, int LocalChanged, int BothChanged)
    {
        public int ServerChanged { get; init; } = ServerChanged;
        public int LocalChanged { get; init; } = LocalChanged;
        public int BothChanged { get; init; } = BothChanged;

        public SchemaComparisonCounts Add(string serverStatus, string localStatus)
        {
            var serverChanged = ServerChanged + (serverStatus == "added" || serverStatus == "missing" || serverStatus == "changed" ? 1 : 0);
            // The local side also counts "present", unlike the server side, so
            // Add("unchanged","present") gives (0,1,0).
            var localChanged = LocalChanged + (localStatus == "added" || localStatus == "missing" || localStatus == "changed" || localStatus == "present" ? 1 : 0);
            var bothChanged = BothChanged + (serverStatus == "changed" && localStatus == "changed" ? 1 : 0);
            return new(serverChanged, localChanged, bothChanged);
        }
    }

    private sealed partial record SchemaComparisonPayload;

    /// <summary>
    /// Answers with an empty edit list or one edit that replaces the full text.
    /// </summary>
    private async Task FormattingAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        var text = DocumentText(parameters);
        var formatted = new ZendetoSourceFormatter(TreeSitterPostgresqlSyntaxGate.Dialect).Format(text, null);
        // On formatter failure or an identical result, the client gets an empty array and the
        // document is left alone.
        if (!formatted.Ok || string.Equals(text, formatted.Text, StringComparison.Ordinal))
        {
            await rpc.ResponseAsync(requestId, new JsonArray());
            return;
        }

        // Spans offset 0 to text.Length, converted to line and character positions, so the edit
        // replaces the whole document.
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

    /// <summary>
    /// The live half of debugSession/evaluate, which picks the SQL and answers its synthetic result
    /// when this throws: without a db-url, or when the server fails.
    /// </summary>
    private DebugPreviewServer BuildDebugPreviewServer(NativeDebugSession session) => new(_catalogCache.Get().Settings, session);

    /// <summary>
    /// Keeps the settings captured when it was built, and the session supplies the default row
    /// limit and the display name.
    /// </summary>
    private sealed class DebugPreviewServer(PgProjectSettings settings, NativeDebugSession session)
    {
        /// <summary>
        /// Runs the request's sql, at most limit rows, on the workspace's server in a transaction that
        /// is always rolled back.
        /// </summary>
        public async Task<JsonObject> LspDebugEvaluationAsync(JsonObject parameters)
        {
            // Only driver, timeout, IO and invalid-operation errors are rewrapped; any other
            // exception propagates unchanged.
            try
            {
                // A missing sql becomes an empty string; a missing limit falls back to the
                // session's RowLimit.
                var result = await new PgDebugPreviewExecutor().ExecuteReadOnlyPreviewAsync(
                    settings, parameters["sql"]?.GetValue<string>() ?? "", parameters["limit"]?.GetValue<int>() ?? session.RowLimit);
                return new JsonObject
                {
                    ["status"] = "ok",
                    ["displayText"] = $"Native debugger preview (live PostgreSQL): {session.DisplayName}",
                    ["rolledBack"] = result.RolledBack,
                    ["rowLimit"] = result.RowLimit,
                    ["capped"] = result.Capped,
                    ["schema"] = new JsonArray(result.Schema.Select(column => (JsonNode)new JsonObject { ["name"] = column.Name, ["typeName"] = column.TypeName }).ToArray()),
                    ["rows"] = result.Rows
                };
            }
            catch (Exception ex) when (ex is NpgsqlException or TimeoutException or IOException or InvalidOperationException)
            {
                // The driver's message can name the server and its credentials, so it is redacted
                // before the caller reports it.
                throw new InvalidOperationException(PgLiveSchemaReader.RedactConnectionDetails(ex.Message, settings), ex);
            }
        }
    }
}
