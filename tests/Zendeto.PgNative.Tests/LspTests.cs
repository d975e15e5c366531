/*
 * Drives the PostgreSQL language server end to end. Each test builds a temporary project with
 * Workspace, starts the server over in-memory pipes through LspSession (or over TCP in one test),
 * sends JSON-RPC messages and asserts on the JSON that comes back. Open and Change each wait for
 * the publishDiagnostics that follows them, which keeps the test's reads in step with the server.
 * Tests using LiveDatabase need ZENDETO_TEST_PG. Without a db-url, the same requests report an
 * unconnected or synthetic result.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Zendeto.PgNative.Lsp;

namespace Zendeto.PgNative.Tests;

public sealed class LspTests
{
    private const string Views = """
        view active_names =
          users.where(user_id > 1).select(name)

        view totals =
          active_names.select(name)

        """;

    private const string RegionalRevenue = """
        view regional_revenue =
          users.innerJoin(orders.as(o) on user_id == o.buyer_id)
            .select(name, o.amount)

        """;

    [Fact]
    public async Task DidOpenPublishesAMisspeltColumnAndDidChangeThatFixesItPublishesNone()
    {
        await using var lsp = new LspSession(Workspace());
        var text = Views.Replace("> 1).select(name)", "> 1).select(nmae)");
        Assert.Contains(await lsp.Open(text), diagnostic => diagnostic!["message"]!.GetValue<string>().Contains("'nmae'"));

        var start = text.Split('\n')[1].IndexOf("nmae", StringComparison.Ordinal);
        Assert.Empty(await lsp.Change(new JsonObject { ["start"] = At(1, start), ["end"] = At(1, start + 4) }, "name"));
    }

    [Fact]
    public async Task CompletionOffersStepsTablesAndAfterInnerJoinARelationThenAJoinPredicate()
    {
        await using var lsp = new LspSession(Workspace());
        await lsp.Open("view j =\n  users.innerJoin(ord");
        var items = (await lsp.Request("textDocument/completion", lsp.Position(1, 21)))!["items"]!.AsArray();
        var orders = items.First(item => item!["label"]!.GetValue<string>() == "orders")!;
        Assert.Equal("orders on ${1:condition}", orders["textEdit"]!["newText"]!.GetValue<string>());
        Assert.Equal(18, orders["textEdit"]!["range"]!["start"]!["character"]!.GetValue<int>());
        Assert.Contains(items, item => item!["label"]!.GetValue<string>() == "where");
        Assert.Contains(items, item => item!["label"]!.GetValue<string>() == "users" && item["kind"]!.GetValue<int>() == 6);

        await lsp.Change(null, "view j =\n  users.innerJoin(orders o on ");
        items = (await lsp.Request("textDocument/completion", lsp.Position(1, 30)))!["items"]!.AsArray();
        Assert.Equal("users.user_id == o.buyer_id", items[0]!["label"]!.GetValue<string>());
    }

    [Fact]
    public async Task HoverDefinitionAndReferencesFollowTheDeclaration()
    {
        await using var lsp = new LspSession(Workspace());
        await lsp.Open(Views);
        var use = lsp.Position(4, 4);
        Assert.Equal("view `active_names`", (await lsp.Request("textDocument/hover", use))!["contents"]!["value"]!.GetValue<string>());
        Assert.Equal(0, (await lsp.Request("textDocument/definition", use))!["range"]!["start"]!["line"]!.GetValue<int>());
        var references = (await lsp.Request("textDocument/references", use))!.AsArray();
        Assert.Equal([0, 4], references.Select(reference => reference!["range"]!["start"]!["line"]!.GetValue<int>()).Order());
    }

    [Fact]
    public async Task SymbolsOfTheDocumentAndTheWorkspaceAndSemanticTokens()
    {
        var root = Workspace();
        // A second source file makes workspace/symbol search beyond the opened document. The
        // upper-case query "TOTALS" finding both names shows that matching ignores case and
        // accepts substrings.
        File.WriteAllText(Path.Combine(root, "src", "b.zendeto"), "view order_totals =\n  orders.select(amount)\n");
        await using var lsp = new LspSession(root);
        await lsp.Open(Views);

        var symbols = (await lsp.Request("textDocument/documentSymbol", lsp.Document()))!.AsArray();
        Assert.Equal(["active_names", "totals"], symbols.Select(symbol => symbol!["name"]!.GetValue<string>()));
        // Kind 5 is the LSP symbol kind Class, expected for every view.
        Assert.All(symbols, symbol => Assert.Equal(5, symbol!["kind"]!.GetValue<int>()));

        var found = (await lsp.Request("workspace/symbol", new JsonObject { ["query"] = "TOTALS" }))!.AsArray();
        Assert.Equal(["order_totals", "totals"], found.Select(symbol => symbol!["name"]!.GetValue<string>()).Order());

        var data = (await lsp.Request("textDocument/semanticTokens/full", lsp.Document()))!["data"]!.AsArray();
        // LSP encodes each semantic token as five integers, so a non-empty, whole-token array has
        // a length that is a multiple of five.
        Assert.True(data.Count > 0 && data.Count % 5 == 0);
    }

    [Fact]
    public async Task FormattingReplacesTheWholeDocumentOnceAndThenNothing()
    {
        await using var lsp = new LspSession(Workspace());
        // Irregular spacing gives the formatter something to change. After the one whole-document
        // edit is applied, a second request must return no edits.
        await lsp.Open("view   active_names = users.where(user_id>1).select(name)");
        var edits = (await lsp.Request("textDocument/formatting", lsp.Document()))!.AsArray();
        var formatted = Assert.Single(edits)!["newText"]!.GetValue<string>();

        await lsp.Change(null, formatted);
        Assert.Empty((await lsp.Request("textDocument/formatting", lsp.Document()))!.AsArray());
    }

    [Fact]
    public async Task AnUnknownMethodIsAnErrorAndShutdownAnswersNull()
    {
        await using var lsp = new LspSession(Workspace());
        Assert.Equal("zendeto-pg-native-lsp", (await lsp.Request("initialize"))!["serverInfo"]!["name"]!.GetValue<string>());
        // Send rather than Request, because the answer carries error instead of result; -32601 is
        // the JSON-RPC "method not found" code.
        Assert.Equal(-32601, (await lsp.Send("zendeto/nothing"))["error"]!["code"]!.GetValue<int>());
        var shutdown = await lsp.Send("shutdown");
        // The key must be present with a null value; a missing result would also read as null, so
        // ContainsKey tells the two apart.
        Assert.True(shutdown.ContainsKey("result") && shutdown["result"] is null);
    }

    [Fact]
    public async Task ATcpSessionIsServedAndOptionErrorsExitWithTwo()
    {
        // Both option lists are rejected before any server starts, each with exit code 2.
        Assert.Equal(2, await NativeLspServer.Main(["--port", "x"]));
        Assert.Equal(2, await NativeLspServer.Main(["--parser-backend", "tree-sitter"]));

        // Binding port 0 lets the system pick a free loopback port, which is released and then
        // handed to the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var run = new NativeLspServer(LspOptions.Parse(["--tcp", "--port", port.ToString(), "--workspace-root", Workspace()])).RunAsync();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(LspSession.Frame(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "initialize" }));
        // The test reads the answer through the same JsonRpcConnection class the server uses. The
        // exit notification must then end RunAsync with 0.
        var answer = await new JsonRpcConnection(stream, stream).ReadAsync();
        Assert.Equal(1, answer!["id"]!.GetValue<int>());
        await stream.WriteAsync(LspSession.Frame(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "exit" }));
        Assert.Equal(0, await run);
    }

    [Fact]
    public async Task BuildProjectWritesTheExampleProjectsSql()
    {
        var example = Cli.Example("pg-shop");
        var root = Directory.CreateTempSubdirectory("zendeto-lsp-").FullName;
        // Copies the example project, skipping any path containing "generated". The build
        // therefore writes its outputs fresh into a temporary folder and leaves the example itself
        // unchanged.
        foreach (var file in Directory.EnumerateFiles(example, "*", SearchOption.AllDirectories).Where(file => !file.Contains("generated")))
        {
            var copy = Path.Combine(root, Path.GetRelativePath(example, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        await using var lsp = new LspSession(root);
        var built = (await lsp.Request("zendeto/buildProject"))!;
        Assert.True(built["ok"]!.GetValue<bool>());
        var written = built["modules"]!.AsArray().Select(module => Path.GetRelativePath(root, module!["outputPath"]!.GetValue<string>()));
        // Exactly these two outputs are expected, compared after ordering so the module order does
        // not matter.
        Assert.Equal([Path.Combine("generated", "orders.sql"), Path.Combine("generated", "revenue.sql")], written.Order());
        Assert.Contains("create view", File.ReadAllText(Path.Combine(root, "generated", "revenue.sql")), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task InspectSqlReadsAnInlineCatalogAndReportsOneThatDoesNotLoad()
    {
        await using var lsp = new LspSession(Workspace());
        // "catalog" passes the catalog as a JSON object. The second request instead passes
        // "catalogJson" as text that is not complete JSON, which must come back as a catalog-load
        // diagnostic.
        var inspected = (await lsp.Request("zendeto/inspectSql", new JsonObject { ["sql"] = "select name from users", ["catalog"] = JsonNode.Parse(Catalog) }))!;
        Assert.Equal("ok", inspected["status"]!.GetValue<string>());

        var broken = (await lsp.Request("zendeto/inspectSql", new JsonObject { ["sql"] = "select 1", ["catalogJson"] = "{\"schemas\": 1" }))!;
        Assert.Equal("ZENDETO_PG_CATALOG_LOAD", broken["diagnostics"]![0]!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task ReversePreviewGivesZendetoAndTheDemoProfileRefusesItAndTheDebugger()
    {
        // The first session sits in its own block, so it has exited and been checked before the
        // demo-profile session starts.
        await using (var lsp = new LspSession(Workspace()))
        {
            var preview = (await lsp.Request("zendeto/reversePreview", new JsonObject { ["sql"] = "select name from users where user_id > 1" }))!;
            Assert.True(preview["ok"]!.GetValue<bool>());
            Assert.Contains("users", preview["canonicalZendeto"]!.GetValue<string>());
        }

        // The extra arguments are appended after --workspace-root by LspSession.
        await using var demo = new LspSession(Workspace(), "--artifact-profile", "demo");
        await demo.Open(RegionalRevenue);
        var refused = (await demo.Request("zendeto/reversePreview", new JsonObject { ["sql"] = "select 1" }))!;
        Assert.Contains("'demo' artifact profile", refused["message"]!.GetValue<string>());
        var debug = (await demo.Request("zendeto/debugLaunchTarget", new JsonObject { ["uri"] = demo.Uri }))!;
        Assert.False(debug["ok"]!.GetValue<bool>());
        Assert.Contains("'demo' artifact profile", debug["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task SchemaComparisonListsWhatDiffersOnTheLiveServerAndWithoutADbUrlNothingConnects()
    {
        // The live users table has user_id as text, while the catalog says int8, and the database
        // has no orders table. That is exactly the two entries expected below, in this order.
        await using var database = await LiveDatabase.CreateAsync("create table users (user_id text, name text)");
        await using (var lsp = new LspSession(Workspace(database)))
        {
            var live = (await lsp.Request("zendeto/schemaComparison"))!;
            Assert.True(live["serverConnected"]!.GetValue<bool>());
            var entries = live["entries"]!.AsArray().Select(entry => entry!["name"] + " " + entry["serverStatus"]);
            Assert.Equal(["public.orders missing", "public.users.user_id changed"], entries);
        }

        // Workspace without a database writes no db-url, so the comparison must report an
        // unconnected server with this message.
        await using var offline = new LspSession(Workspace());
        var result = (await offline.Request("zendeto/schemaComparison"))!;
        Assert.False(result["serverConnected"]!.GetValue<bool>());
        Assert.Equal("No PostgreSQL db-url is configured for this workspace.", result["serverError"]!.GetValue<string>());
    }

    [Fact]
    public async Task ADebugSessionOnAViewStepsKeepsItsHistoryAndIsGoneAfterTerminate()
    {
        await using var lsp = new LspSession(Workspace());
        await lsp.Open(RegionalRevenue);
        var target = (await lsp.Request("zendeto/debugLaunchTarget", new JsonObject { ["uri"] = lsp.Uri, ["line"] = 1 }))!;
        Assert.Equal(("view", "regional_revenue", 0, 1), (target["kind"]!.GetValue<string>(), target["symbolName"]!.GetValue<string>(),
            target["declarationLine"]!.GetValue<int>(), target["queryStartLine"]!.GetValue<int>()));

        var session = new JsonObject { ["uri"] = lsp.Uri, ["line"] = 1 };
        var started = (await lsp.Request("zendeto/debugSession/start", session))!;
        Assert.Equal("entry", started["stopReason"]!.GetValue<string>());
        // The first frame lists three steps for this query.
        Assert.Equal(3, started["frames"]![0]!["steps"]!.AsArray().Count);
        // Holds only sessionId and is reused for every later request. With copies it before adding
        // an action, so id itself never gains one.
        var id = new JsonObject { ["sessionId"] = started["sessionId"]!.GetValue<string>() };

        Assert.Equal("step", (await lsp.Request("zendeto/debugSession/command", With(id, "action", "next")))!["stopReason"]!.GetValue<string>());
        var done = (await lsp.Request("zendeto/debugSession/command", With(id, "action", "continue")))!;
        Assert.True(done["completed"]!.GetValue<bool>());
        var history = (await lsp.Request("zendeto/debugSession/history", id))!["entries"]!.AsArray();
        // History ordinals start at 0 with the start entry; each command adds one entry with its
        // action and stop reason.
        Assert.Equal(["0 start entry", "1 next step", "2 continue completed"],
            history.Select(entry => $"{entry!["ordinal"]} {entry["action"]} {entry["stopReason"]}"));
        var restarted = (await lsp.Request("zendeto/debugSession/command", With(id, "action", "restartFromHistory")))!;
        Assert.Equal(("entry", true), (restarted["stopReason"]!.GetValue<string>(), restarted["active"]!.GetValue<bool>()));

        // After terminate, the session is inactive, and asking for its state reports status
        // "error".
        Assert.False((await lsp.Request("zendeto/debugSession/terminate", id))!["active"]!.GetValue<bool>());
        Assert.Equal("error", (await lsp.Request("zendeto/debugSession/state", id))!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task EvaluateReadsRowsFromTheLiveServerAndWithoutADbUrlIsSynthetic()
    {
        await using var database = await LiveDatabase.CreateAsync("""
            create schema analytics;
            create table analytics.users (user_id int8, user_name text, region text, active boolean);
            create table analytics.orders (order_id int8, buyer_id int8, amount numeric, status text);
            insert into analytics.users values (1, 'ann', 'coast', true), (2, 'bob', 'inland', false);
            insert into analytics.orders values (10, 1, 150, 'paid'), (11, 2, 300, 'paid'), (12, 1, 50, 'open');
            """);
        // With a db-url, the rows come from this database and executionMode is live-bridge.
        Assert.Equal(["live-bridge ann 150"], await Evaluate(Workspace(database)));
        // Without one, executionMode is synthetic, and the row has neither user_name nor amount.
        // Missing nodes interpolate as empty text, which leaves the two trailing spaces.
        Assert.Equal(["synthetic  "], await Evaluate(Workspace()));

        static async Task<IEnumerable<string>> Evaluate(string root)
        {
            await using var lsp = new LspSession(root);
            await lsp.Open(RegionalRevenue);
            var started = (await lsp.Request("zendeto/debugSession/start", new JsonObject { ["uri"] = lsp.Uri, ["line"] = 1 }))!;
            var result = (await lsp.Request("zendeto/debugSession/evaluate", new JsonObject { ["sessionId"] = started["sessionId"]!.GetValue<string>() }))!;
            Assert.Equal("ok", result["status"]!.GetValue<string>());
            return result["rows"]!.AsArray().Select(row => $"{result["executionMode"]} {row!["user_name"]} {row["amount"]}");
        }
    }

    /// <summary>
    /// Written as schemas.json by Workspace and passed inline to inspectSql. Both tables are in the
    /// public schema.
    /// </summary>
    private const string Catalog = """
        {"defaultSchema": "public", "schemas": {"public": {"tables": {
          "users": {"columns": {"user_id": "int8", "name": "text"}},
          "orders": {"columns": {"order_id": "int8", "buyer_id": "int8", "amount": "numeric"}}}}}}
        """;

    /// <summary>A project folder: project.json (with the database's db-url when given), schemas.json and src/a.zendeto.</summary>
    private static string Workspace(LiveDatabase? database = null)
    {
        // Each call creates its own temporary folder, so sessions in one test do not share files.
        var root = Directory.CreateTempSubdirectory("zendeto-lsp-").FullName;
        var project = new JsonObject
        {
            ["target-dialect"] = "postgresql",
            ["target-dialect-version"] = "17",
            ["input-folder"] = "src",
            ["output-folder"] = "generated"
        };
        // Connection details are written only for a live database. Their absence is what the
        // offline assertions rely on.
        if (database is not null)
        {
            project["db-url"] = database.DbUrl;
            project["username"] = database.Username;
            project["password"] = database.Password;
        }

        File.WriteAllText(Path.Combine(root, "project.json"), project.ToJsonString());
        File.WriteAllText(Path.Combine(root, "schemas.json"), Catalog);
        Directory.CreateDirectory(Path.Combine(root, "src"));
        File.WriteAllText(Path.Combine(root, "src", "a.zendeto"), Views);
        return root;
    }

    /// <summary>
    /// LSP positions are zero-based line and character.
    /// </summary>
    private static JsonObject At(int line, int character) => new() { ["line"] = line, ["character"] = character };

    private static JsonObject With(JsonObject parameters, string name, string value)
    {
        // The deep copy leaves the caller's object, here the shared session id, unchanged.
        var copy = (JsonObject)parameters.DeepClone();
        copy[name] = value;
        return copy;
    }

    /// <summary>
    /// The server's loop on two in-memory pipes, as RunAsync joins it to its streams. The test is the
    /// client: it frames its own messages and reads the server's through JsonRpcConnection.
    /// </summary>
    private sealed class LspSession : IAsyncDisposable
    {
        /// <summary>
        /// _toServer carries the test's framed messages to the server, and _toClient carries the
        /// server's answers back.
        /// </summary>
        private readonly Pipe _toServer = new();
        private readonly Pipe _toClient = new();
        private readonly JsonRpcConnection _client;
        /// <summary>
        /// Completes with the value HandleConnectionAsync returns. DisposeAsync requires that value
        /// to be true after exit.
        /// </summary>
        private readonly Task<bool> _loop;
        /// <summary>
        /// _id numbers requests from 1. _version is 1 for didOpen and increases with each change.
        /// </summary>
        private int _id;
        private int _version = 1;

        public LspSession(string root, params string[] args)
        {
            // The URI of the src/a.zendeto that Workspace writes, so the opened document is also a
            // workspace file.
            Uri = new Uri(Path.Combine(root, "src", "a.zendeto")).AbsoluteUri;
            var server = new NativeLspServer(LspOptions.Parse(["--workspace-root", root, .. args]));
            _loop = Task.Run(async () =>
            {
                // A server that fails ends the client's reads too, so the test sees its exception.
                try
                {
                    return await server.HandleConnectionAsync(new JsonRpcConnection(_toServer.Reader.AsStream(), _toClient.Writer.AsStream()));
                }
                finally
                {
                    await _toClient.Writer.CompleteAsync();
                }
            });
            // The client only reads through this connection. Its writer is Stream.Null because the
            // test writes framed bytes straight into _toServer.
            _client = new JsonRpcConnection(_toClient.Reader.AsStream(), Stream.Null);
        }

        public string Uri { get; }

        /// <summary>
        /// LSP base-protocol framing: a Content-Length header counting the UTF-8 body bytes, a
        /// blank line, then the body. For example, a 7-byte body is preceded by "Content-Length:
        /// 7\r\n\r\n".
        /// </summary>
        public static byte[] Frame(JsonObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToJsonString());
            return [.. Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"), .. body];
        }

        public JsonObject Document() => new() { ["textDocument"] = new JsonObject { ["uri"] = Uri } };

        public JsonObject Position(int line, int character)
        {
            var parameters = Document();
            parameters["position"] = At(line, character);
            return parameters;
        }

        public async Task<JsonObject> Send(string method, JsonObject? parameters = null)
        {
            var id = ++_id;
            // Params are deep-copied because a JsonNode can belong to only one parent. Without the
            // copy, a caller's object could not be attached again in a later request.
            await Write(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters?.DeepClone() ?? new JsonObject() });
            while (true)
            {
                // Messages without a matching id, such as publishDiagnostics notifications, are
                // read and discarded until the answer to this request arrives.
                var message = await Read();
                if (message["id"]?.GetValue<int>() == id) return message;
            }
        }

        /// <summary>
        /// Returns null both for a null result and when the answer is an error.
        /// </summary>
        public async Task<JsonNode?> Request(string method, JsonObject? parameters = null) => (await Send(method, parameters))["result"];

        public async Task<JsonArray> Open(string text)
        {
            // Relies on the server publishing diagnostics right after didOpen. The next message
            // must be that notification, or the assertion in PublishedDiagnostics fails.
            await Notify("textDocument/didOpen", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = Uri, ["version"] = _version, ["languageId"] = "zendeto", ["text"] = text }
            });
            return await PublishedDiagnostics();
        }

        /// <summary>One content change: a ranged edit, or the whole text when range is null.</summary>
        public async Task<JsonArray> Change(JsonObject? range, string text)
        {
            var change = new JsonObject { ["text"] = text };
            // LSP treats a change without a range as a replacement of the whole text.
            if (range is not null) change["range"] = range;
            await Notify("textDocument/didChange", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = Uri, ["version"] = ++_version },
                ["contentChanges"] = new JsonArray(change)
            });
            return await PublishedDiagnostics();
        }

        public async ValueTask DisposeAsync()
        {
            // Sends exit without a shutdown request first. The server loop must still end and
            // return true.
            await Notify("exit", new JsonObject());
            Assert.True(await _loop);
        }

        private Task Notify(string method, JsonObject parameters) =>
            Write(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });

        private async Task<JsonArray> PublishedDiagnostics()
        {
            var message = await Read();
            Assert.Equal("textDocument/publishDiagnostics", message["method"]!.GetValue<string>());
            return message["params"]!["diagnostics"]!.AsArray();
        }

        private async Task<JsonObject> Read()
        {
            var message = await _client.ReadAsync();
            // A null message means the server's stream has ended. Awaiting the loop surfaces the
            // server's exception, if any, before EndOfStreamException is thrown.
            if (message is not null) return message;
            await _loop;
            throw new EndOfStreamException("The server ended the connection.");
        }

        private async Task Write(JsonObject message) => await _toServer.Writer.WriteAsync(Frame(message));
    }
}
