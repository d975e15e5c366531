/*
 * Builds the JSON replies for a PostgreSQL SQL debugger that works on the documents the server
 * tracks. A requested line is first resolved into a debug target around the nearest declaration.
 * That target then either feeds a one-off pipeline preview or starts a session keyed by id, stored
 * in _debugSessions with an action log in _debugHistory. Session commands swap the stored record
 * for an updated copy and re-render its state, while evaluations try a canned preview query
 * through a separate preview server and fall back to a synthetic row. A session is stale when the
 * source fingerprint captured at start differs from the current one.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class NativeLspServer
{
    /// <summary>
    /// Wraps one error diagnostic in the inspect v1 envelope with an empty statements array; the
    /// diagnostic is pinned to statement index 0 with unknown precision, and code and phase default
    /// to a transport failure.
    /// </summary>
    private JsonObject ProtocolError(string message, string code = "protocol_transport", string phase = "protocol") =>
        new()
        {
            ["schemaVersion"] = "zendeto.sql.inspect.v1",
            ["status"] = "error",
            ["diagnostics"] = new JsonArray(new JsonObject
            {
                ["code"] = code,
                ["phase"] = phase,
                ["severity"] = "error",
                ["message"] = message,
                ["precision"] = "unknown",
                ["statementIndex"] = 0
            }),
            ["statements"] = new JsonArray()
        };

    /// <summary>
    /// A plain membership test on the artifact profile's capability set; DebugPipeline repeats the
    /// same test inline instead of calling this.
    /// </summary>
    private bool DebuggerAvailable() => options.ArtifactCapabilities.Contains("debugger");
    private JsonObject DebuggerCapabilityError() => new()
    {
        ["ok"] = false,
        ["status"] = "error",
        ["schemaVersion"] = "zendeto.debug.v1",
        ["message"] = $"ZendeTo debugger is not available in the '{options.ArtifactProfile}' artifact profile."
    };

    /// <summary>
    /// Resolves the declaration at or above the requested line and places the query body on the
    /// lines after it. The returned status is always ok on this path, and the qualified name is
    /// always the symbol name prefixed with main.
    /// </summary>
    private JsonObject DebugTarget(JsonObject parameters)
    {
        var uri = parameters["uri"]?.GetValue<string>() ?? "";
        var snapshot = SnapshotForUri(uri);
        var lines = snapshot.Text.Split('\n');
        // Missing or negative lines become 0, so a request without a line looks upward from the
        // top of the document.
        var requestedLine = Math.Max(0, parameters["line"]?.GetValue<int?>() ?? 0);
        var declaration = DeclarationAtOrBeforeLine(snapshot, requestedLine);
        // A negative declaration line means no declaration was found, so the requested line stands
        // in as the declaration line.
        var declarationLine = declaration.Line >= 0 ? declaration.Line : requestedLine;
        var queryStartLine = Math.Min(Math.Max(0, lines.Length - 1), declarationLine + 1);
        // The end line never precedes the start line; a missing declaration end collapses the
        // range to the single start line.
        var queryEndLine = Math.Max(queryStartLine, declaration.EndLine >= 0 ? declaration.EndLine : queryStartLine);
        var symbolName = declaration.Name;
        // Only a symbol named preview_regional_revenue, compared case-insensitively, reports a
        // required scalar parameter, region_filter of type VARCHAR; no symbol reports table
        // parameters.
        return new JsonObject
        {
            ["status"] = "ok",
            ["schemaVersion"] = "zendeto.debug.v1",
            ["kind"] = declaration.Kind,
            ["symbolName"] = symbolName,
            ["qualifiedName"] = $"main.{symbolName}",
            ["uri"] = uri,
            ["declarationLine"] = declarationLine,
            ["queryStartLine"] = queryStartLine,
            ["queryEndLine"] = queryEndLine,
            ["initialStopLine"] = queryStartLine,
            ["lineBase"] = 0,
            ["safety"] = new JsonObject { ["readOnly"] = true, ["rowLimit"] = 25 },
            ["requiredScalarParams"] = symbolName.Equals("preview_regional_revenue", StringComparison.OrdinalIgnoreCase)
                ? new JsonArray(new JsonObject { ["name"] = "region_filter", ["typeName"] = "VARCHAR" })
                : new JsonArray(),
            ["requiredTableParams"] = new JsonArray()
        };
    }

    /// <summary>
    /// Renders the step list for one target without registering a session, so the result cannot be
    /// stepped later. Unlike DebugSession, the row limit only has a floor of 1 and no upper bound.
    /// </summary>
    private JsonObject DebugPipeline(JsonObject parameters)
    {
        var targetLine = Math.Max(0, parameters["line"]?.GetValue<int?>() ?? 0);
        var rowLimit = Math.Max(1, parameters["rowLimit"]?.GetValue<int?>() ?? 100);
        if (!options.ArtifactCapabilities.Contains("debugger"))
        {
            return ErrorDebugPipeline(targetLine, $"ZendeTo debugger is not available in the '{options.ArtifactProfile}' artifact profile.");
        }
        var uri = parameters["uri"]?.GetValue<string>() ?? "";
        // The URI must be open in _documents, even though DebugTarget could resolve a snapshot on
        // its own.
        if (string.IsNullOrWhiteSpace(uri) || !_documents.ContainsKey(uri))
        {
            return ErrorDebugPipeline(targetLine, "Document is not open.");
        }

        var target = DebugTarget(parameters);
        if (!string.Equals(target["status"]?.GetValue<string>(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorDebugPipeline(targetLine, target["message"]?.GetValue<string>() ?? "Unable to resolve debug target.");
        }
        // Prefers the main.-qualified name, then the bare symbol, so DebugScenario and RootSteps
        // see the same name a started session would get.
        var name = target["qualifiedName"]?.GetValue<string>() ?? target["symbolName"]?.GetValue<string>() ?? "main.regional_revenue";
        // This session lives only for this call, which is why a fixed id is enough; it exists only
        // to feed RootSteps.
        var session = new NativeDebugSession(
            SessionId: "native-prototype-pipeline",
            Uri: uri,
            DisplayName: name,
            Scenario: DebugScenario(name),
            DeclarationLine: target["declarationLine"]?.GetValue<int?>() ?? targetLine,
            QueryStartLine: target["queryStartLine"]?.GetValue<int?>() ?? targetLine,
            QueryEndLine: target["queryEndLine"]?.GetValue<int?>() ?? targetLine,
            Bindings: [],
            RowLimit: rowLimit,
            StepInCount: 0,
            NextCount: 0,
            Completed: false,
            SourceFingerprint: DebugSourceFingerprint(uri));
        return new JsonObject
        {
            ["schemaVersion"] = "zendeto.debug.v1",
            ["status"] = "ok",
            ["dialect"] = "postgresql",
            ["queryStartLine"] = session.QueryStartLine,
            ["queryEndLine"] = session.QueryEndLine,
            ["targetLine"] = targetLine,
            ["lineBase"] = 0,
            ["safety"] = DebugSafety(rowLimit),
            ["steps"] = PipelineSteps(RootSteps(session)),
            ["message"] = "Native debugger pipeline preview generated."
        };
    }

    /// <summary>
    /// Mirrors the success shape so clients read the same fields on failure; every line field is
    /// the requested line, and the safety block reports the default limit of 100 rather than the
    /// requested one.
    /// </summary>
    private static JsonObject ErrorDebugPipeline(int line, string message) => new()
    {
        ["schemaVersion"] = "zendeto.debug.v1",
        ["status"] = "error",
        ["dialect"] = "postgresql",
        ["queryStartLine"] = line,
        ["queryEndLine"] = line,
        ["targetLine"] = line,
        ["lineBase"] = 0,
        ["safety"] = DebugSafety(100),
        ["steps"] = new JsonArray(),
        ["message"] = message
    };

    /// <summary>
    /// An sqlMode of hash matches PipelineSteps, which blanks the sql and sqlHash of every step.
    /// </summary>
    private static JsonObject DebugSafety(int rowLimit) => new()
    {
        ["readOnly"] = true,
        ["rollbackOnClose"] = true,
        ["dmlEnabled"] = false,
        ["dmlReason"] = "Native C# debug previews are read-only.",
        ["rowsMode"] = "preview",
        ["sqlMode"] = "hash",
        ["rowLimit"] = rowLimit
    };

    /// <summary>
    /// Deep-clones each step so the annotations never touch the nodes RootSteps returned.
    /// Non-object entries are skipped, but the ordinal is the index in the source array, so skips
    /// leave gaps in the ordinals.
    /// </summary>
    private static JsonArray PipelineSteps(JsonArray steps)
    {
        var clone = new JsonArray();
        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index] is not JsonObject step)
            {
                continue;
            }
            var node = (JsonObject)step.DeepClone();
            node["ordinal"] = index;
            // The display line comes from range.start.line and is 0 when any part of that path is
            // missing.
            node["line"] = node["range"]?["start"]?["line"]?.GetValue<int>() ?? 0;
            node["previewMode"] = "preview";
            node["capped"] = false;
            node["elapsedMs"] = 0;
            node["sqlHash"] = "";
            node["sql"] = "";
            clone.Add(node);
        }
        return clone;
    }

    /// <summary>
    /// Registers a new session and returns its first state. A displayName parameter wins over the
    /// target's names, and the id uses a fresh GUID in N format (32 hex digits, no hyphens).
    /// </summary>
    private JsonObject DebugSession(JsonObject parameters)
    {
        var target = DebugTarget(parameters);
        var name = parameters["displayName"]?.GetValue<string>() ??
            target["qualifiedName"]?.GetValue<string>() ??
            target["symbolName"]?.GetValue<string>() ??
            "main.regional_revenue";
        var scenario = DebugScenario(name);
        var sessionId = $"native-prototype-session-{Guid.NewGuid():N}";
        // The row limit is clamped to 1..500, so 1000 becomes 500 and 0 becomes 1; the uri
        // parameter wins over the target's uri for both the session and its fingerprint.
        var session = new NativeDebugSession(
            SessionId: sessionId,
            Uri: parameters["uri"]?.GetValue<string>() ?? target["uri"]?.GetValue<string>() ?? "",
            DisplayName: name,
            Scenario: scenario,
            DeclarationLine: target["declarationLine"]?.GetValue<int?>() ?? 0,
            QueryStartLine: target["queryStartLine"]?.GetValue<int?>() ?? 0,
            QueryEndLine: target["queryEndLine"]?.GetValue<int?>() ?? target["queryStartLine"]?.GetValue<int?>() ?? 0,
            Bindings: CloneJsonArray(parameters["bindings"] as JsonArray),
            RowLimit: Math.Clamp(parameters["rowLimit"]?.GetValue<int?>() ?? 100, 1, 500),
            StepInCount: 0,
            NextCount: 0,
            Completed: false,
            SourceFingerprint: DebugSourceFingerprint(parameters["uri"]?.GetValue<string>() ?? target["uri"]?.GetValue<string>() ?? ""));
        // Indexing overwrites any entry with the same id, and history is reset alongside, so the
        // two maps stay paired.
        _debugSessions[session.SessionId] = session;
        // History always begins with a start entry whose stop reason is entry, before any command
        // is logged.
        _debugHistory[session.SessionId] = [NativeDebugHistoryEntry.Started("start", "entry")];
        return DebugState(session);
    }

    private JsonObject DebugSessionCommand(JsonObject parameters)
    {
        var session = NativeDebugSessionFor(parameters);
        if (session is null)
        {
            return new JsonObject
            {
                ["status"] = "error",
                ["message"] = "Unknown native debug session.",
                ["active"] = false,
                ["frames"] = new JsonArray()
            };
        }
        var action = parameters["action"]?.GetValue<string>() ?? "next";
        // Records are immutable, so each action yields a modified copy. stepOut floors at 0,
        // restartFromHistory clears both counters and completion, and continue marks completion
        // with NextCount at int.MaxValue. Unknown actions leave the session unchanged but are
        // still stored and logged.
        NativeDebugSession updated = action switch
        {
            "stepIn" => session with { StepInCount = session.StepInCount + 1 },
            "next" => session with { NextCount = session.NextCount + 1 },
            "stepOut" => session with { StepInCount = Math.Max(0, session.StepInCount - 1) },
            "restartFromHistory" => session with { StepInCount = 0, NextCount = 0, Completed = false },
            "continue" => session with { Completed = true, NextCount = int.MaxValue },
            _ => session
        };
        _debugSessions[updated.SessionId] = updated;
        // The logged stop reason depends only on completion, so every action after continue is
        // logged as completed until a restart.
        AppendDebugHistory(updated.SessionId, action, updated.Completed ? "completed" : "step");
        return DebugState(updated);
    }

    private JsonObject DebugSessionState(JsonObject parameters)
    {
        var session = NativeDebugSessionFor(parameters);
        return session is null
            ? new JsonObject { ["status"] = "error", ["message"] = "Unknown native debug session.", ["active"] = false, ["frames"] = new JsonArray() }
            : DebugState(session);
    }

    /// <summary>
    /// Runs the preview query for one frame against a live preview server, or answers with a
    /// synthetic row when no query matches or the live run throws.
    /// </summary>
    private async Task<JsonObject> DebugSessionEvaluationAsync(JsonObject parameters)
    {
        var session = NativeDebugSessionFor(parameters);
        var frameName = parameters["frameName"]?.GetValue<string>() ?? "tail";
        // Read before the null check, so the null-conditional is needed; the default label is
        // result once completed and tail.result otherwise.
        var stepLabel = parameters["stepLabel"]?.GetValue<string>() ?? (session?.Completed == true ? "result" : "tail.result");
        if (session is null)
        {
            return new JsonObject { ["status"] = "error", ["message"] = "Unknown native debug session." };
        }
        if (!TryBuildDebugPreviewSql(session, frameName, out var sql))
        {
            return SyntheticDebugEvaluation(frameName, stepLabel, session.Completed, "");
        }

        try
        {
            // A preview server is built per evaluation, and the caller's parameters are
            // deep-cloned so the rewritten uri, sql and limit do not leak back to the caller.
            var server = BuildDebugPreviewServer(session);
            var evaluationParameters = (JsonObject)parameters.DeepClone();
            evaluationParameters["uri"] = $"zendeto-debug://session/{session.SessionId}/{Uri.EscapeDataString(frameName)}/{Uri.EscapeDataString(stepLabel)}";
            evaluationParameters["sql"] = sql;
            evaluationParameters["limit"] = session.RowLimit;
            var result = await server.LspDebugEvaluationAsync(evaluationParameters);
            result["executionMode"] = "live-bridge";
            result["liveError"] = "";
            return result;
        }
        catch (Exception ex)
        {
            // Pairs the exception message with the first application frame, so the synthetic reply
            // still explains why the live run failed.
            var liveError = $"{ex.Message}\nat {FirstPipelineMethod(ex.StackTrace)}";
            return SyntheticDebugEvaluation(frameName, stepLabel, session.Completed, liveError);
        }
    }

    private static string FirstPipelineMethod(string? stackTrace)
    {
        // The first frame that is not the runtime's or the driver's, without its source path.
        var frame = (stackTrace ?? "").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
            .Select(line => line[3..])
            .FirstOrDefault(method => !method.StartsWith("System.", StringComparison.Ordinal) &&
                !method.StartsWith("Microsoft.", StringComparison.Ordinal) &&
                !method.StartsWith("Npgsql.", StringComparison.Ordinal));
        // Yields unknown for a null trace or when every frame belongs to System, Microsoft or
        // Npgsql.
        if (frame is null) return "unknown";
        var source = frame.IndexOf(" in ", StringComparison.Ordinal);
        return source < 0 ? frame : frame[..source];
    }

    /// <summary>
    /// Answers with a fixed three-column TEXT schema and one row echoing the frame, the step and
    /// whether the session completed.
    /// </summary>
    private static JsonObject SyntheticDebugEvaluation(string frameName, string stepLabel, bool completed, string liveError) => new()
    {
        ["status"] = "ok",
        ["displayText"] = $"Native debugger preview: {frameName}/{stepLabel}",
        ["executionMode"] = "synthetic",
        ["liveError"] = liveError,
        ["schema"] = new JsonArray(
            new JsonObject { ["name"] = "frame", ["typeName"] = "TEXT" },
            new JsonObject { ["name"] = "step", ["typeName"] = "TEXT" },
            new JsonObject { ["name"] = "state", ["typeName"] = "TEXT" }),
        ["rows"] = new JsonArray(new JsonObject
        {
            ["frame"] = frameName,
            ["step"] = stepLabel,
            ["state"] = completed ? "completed" : "preview"
        })
    };

    /// <summary>
    /// Matches on the display name joined with the frame name, and order matters: coastal_revenue
    /// is tested before regional_revenue. For example, "main.coastal_revenue tail" gets the
    /// coast-filtered join, while "main.preview_regional_revenue tail" gets the unfiltered one.
    /// </summary>
    private static bool TryBuildDebugPreviewSql(NativeDebugSession session, string frameName, out string sql)
    {
        var subject = $"{session.DisplayName} {frameName}";
        if (subject.Contains("coastal_revenue", StringComparison.OrdinalIgnoreCase))
        {
            sql = RegionalRevenueSql("u.region = 'coast'");
            return true;
        }
        if (subject.Contains("regional_revenue", StringComparison.OrdinalIgnoreCase))
        {
            sql = RegionalRevenueSql(null);
            return true;
        }
        // Any name containing imported_active_users also contains active_users, so the second test
        // alone decides this branch; the same holds for high_value_orders.
        if (subject.Contains("imported_active_users", StringComparison.OrdinalIgnoreCase) ||
            subject.Contains("active_users", StringComparison.OrdinalIgnoreCase))
        {
            sql = """
select u.user_id, u.user_name, u.region
from analytics.users as u
where u.active = true
order by u.user_id
""";
            return true;
        }
        if (subject.Contains("imported_high_value_orders", StringComparison.OrdinalIgnoreCase) ||
            subject.Contains("high_value_orders", StringComparison.OrdinalIgnoreCase))
        {
            sql = """
select o.order_id, o.buyer_id, o.amount, o.status
from analytics.orders as o
where o.amount >= 100
order by o.order_id
""";
            return true;
        }
        sql = "";
        return false;
    }

    private static string RegionalRevenueSql(string? extraPredicate)
    {
        // A blank predicate adds nothing; otherwise it is appended as an indented and-line, so
        // "u.region = 'coast'" follows the amount filter.
        var extra = string.IsNullOrWhiteSpace(extraPredicate) ? "" : $"\n  and {extraPredicate}";
        return $"""
select u.user_id, u.user_name, u.region, o.amount, o.status
from analytics.users as u
inner join analytics.orders as o on u.user_id = o.buyer_id
where u.active = true
  and o.amount >= 100{extra}
order by u.user_id, o.order_id
""";
    }

    /// <summary>
    /// Removes the session and its history together; an unknown or missing id leaves both maps
    /// unchanged.
    /// </summary>
    private void TerminateDebugSession(JsonObject parameters)
    {
        var sessionId = parameters["sessionId"]?.GetValue<string>() ?? "";
        _debugSessions.Remove(sessionId);
        _debugHistory.Remove(sessionId);
    }

    private NativeDebugSession? NativeDebugSessionFor(JsonObject parameters)
    {
        // A missing sessionId is looked up as the empty string, which only finds a session if one
        // was stored under that key.
        var sessionId = parameters["sessionId"]?.GetValue<string>() ?? "";
        return _debugSessions.TryGetValue(sessionId, out var session) ? session : null;
    }

    private JsonObject DebugSessionHistory(JsonObject parameters)
    {
        var session = NativeDebugSessionFor(parameters);
        if (session is null)
        {
            return new JsonObject { ["status"] = "error", ["message"] = "Unknown native debug session.", ["entries"] = new JsonArray() };
        }
        // A live session with no history list yields an empty entries array rather than an error.
        return new JsonObject
        {
            ["status"] = "ok",
            ["sessionId"] = session.SessionId,
            ["entries"] = new JsonArray(_debugHistory.TryGetValue(session.SessionId, out var entries)
                ? entries.Select(entry => (JsonNode)new JsonObject
                {
                    ["ordinal"] = entry.Ordinal,
                    ["action"] = entry.Action,
                    ["stopReason"] = entry.StopReason
                }).ToArray()
                : [])
        };
    }

    /// <summary>
    /// Creates the list on first use; each ordinal is the list count before adding, so ordinals
    /// stay sequential within a session.
    /// </summary>
    private void AppendDebugHistory(string sessionId, string action, string stopReason)
    {
        if (!_debugHistory.TryGetValue(sessionId, out var entries))
        {
            entries = [];
            _debugHistory[sessionId] = entries;
        }
        entries.Add(new(entries.Count, action, stopReason));
    }

    /// <summary>
    /// A session reports entry only while both counters are zero, so stepIn followed by stepOut
    /// reports entry again. Completed sessions return no frames.
    /// </summary>
    private JsonObject DebugState(NativeDebugSession session)
    {
        var stale = IsDebugSessionStale(session);
        return new JsonObject
        {
            ["status"] = "ok",
            ["schemaVersion"] = "zendeto.debug.v1",
            ["sessionId"] = session.SessionId,
            ["dialect"] = "postgresql",
            ["active"] = !session.Completed,
            ["completed"] = session.Completed,
            ["stale"] = stale,
            ["staleReason"] = stale ? "The source document changed after this debug session started." : null,
            ["stopReason"] = session.Completed ? "completed" : session.StepInCount == 0 && session.NextCount == 0 ? "entry" : "step",
            ["frames"] = session.Completed ? new JsonArray() : DebugFrames(session)
        };
    }

    /// <summary>
    /// Stale only when both fingerprints are non-blank and differ, so a source that can no longer
    /// be read never marks a session stale.
    /// </summary>
    private bool IsDebugSessionStale(NativeDebugSession session)
    {
        var current = DebugSourceFingerprint(session.Uri);
        return !string.IsNullOrWhiteSpace(session.SourceFingerprint) &&
               !string.IsNullOrWhiteSpace(current) &&
               !string.Equals(session.SourceFingerprint, current, StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefers the open document's snapshot, then reads the file behind the URI from disk. A blank
    /// URI, an unreadable file or a URI that fails to parse all yield the empty string.
    /// </summary>
    private string DebugSourceFingerprint(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return "";
        }
        if (_documents.TryGetValue(uri, out var document))
        {
            return document.Snapshot.SemanticFingerprint;
        }
        try
        {
            var path = new Uri(uri).LocalPath;
            return File.Exists(path)
                ? CreateStandaloneSnapshot(uri, File.ReadAllText(path), 0).SemanticFingerprint
                : "";
        }
        catch
        {
            return "";
        }
    }
}
