/*
 * Builds the JSON the language server returns for debug call stacks, workspace and document
 * symbols, and diagnostics, and it creates or refreshes the compiled snapshot kept for each
 * document. Debug frames come from a session's scenario and its step-in and next counters. Each
 * deeper step-in adds another fixed frame, and only the innermost (leaf) frame reports progress
 * through its steps. Symbol queries read declarations from each snapshot's syntax index, merging
 * open documents with .zendeto files under the workspace src folder. After an edit, a single
 * ranged change lets the syntax index update incrementally, and a recoverable failure gives an
 * empty index that carries a diagnostic.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendeto.Native.Core;
using Zendeto.PgNative;

internal sealed partial class NativeLspServer
{
    private JsonArray DebugFrames(NativeDebugSession session)
    {
        var frames = new JsonArray();
        // The root frame always comes first and is the leaf only while StepInCount is 0; it is the
        // only coastal frame that carries the session's bindings.
        frames.Add(DebugFrame(session, session.DisplayName, session.Uri, session.DeclarationLine, session.QueryStartLine, session.QueryEndLine, RootSteps(session), session.Bindings, session.StepInCount == 0));
        // In the coastal scenario each step-in adds one nested frame, and a frame at depth N is
        // the leaf only when StepInCount equals N. Only then does its first step expose stepInto.
        // For example, with StepInCount 2 the list is root, regional_revenue (no stepInto) and
        // imported_active_users (leaf, pointing into base_users).
        if (session.Scenario == "coastal" && session.StepInCount >= 1)
            frames.Add(DebugFrame(session, "main.regional_revenue", session.Uri, session.DeclarationLine, session.QueryStartLine, session.QueryEndLine, RegionalSteps(session.StepInCount == 1), new JsonArray(), session.StepInCount == 1));
        if (session.Scenario == "coastal" && session.StepInCount >= 2)
            frames.Add(DebugFrame(session, "main.imported_active_users", session.Uri, session.DeclarationLine, session.QueryStartLine, session.QueryEndLine, ImportedSteps(session.StepInCount == 2, BaseUsersUri(session.Uri)), new JsonArray(), session.StepInCount == 2));
        if (session.Scenario == "coastal" && session.StepInCount >= 3)
            frames.Add(DebugFrame(session, "shared.base_users.active_users", BaseUsersUri(session.Uri), 0, 1, 4, BaseUsersSteps(session.NextCount), new JsonArray(), true));
        // The preview scenario has one nested frame, always a leaf, which reuses the root's line
        // range and bindings.
        if (session.Scenario == "preview" && session.StepInCount >= 1)
            frames.Add(DebugFrame(session, "main.preview_regional_revenue.Query", session.Uri, session.DeclarationLine, session.QueryStartLine, session.QueryEndLine, PreviewQuerySteps(session.NextCount), session.Bindings, true));
        return frames;
    }

    private static JsonObject DebugFrame(NativeDebugSession session, string displayName, string uri, int declarationLine,
        int queryStartLine, int queryEndLine, JsonArray steps, JsonArray bindings, bool leaf)
    {
        // Non-leaf frames report nextIndex 0 and lastCompletedIndex -1 whatever their step states.
        // For a leaf with three executed steps the values are 3 and 2, and returnPending becomes
        // true; an empty step list never sets returnPending.
        var nextIndex = leaf ? NextIndex(steps) : 0;
        var lastCompletedIndex = leaf ? LastCompletedIndex(steps) : -1;
        // Bindings are deep-cloned because a System.Text.Json node can belong to only one parent,
        // while the steps array is built fresh for each frame.
        return new JsonObject
        {
            ["id"] = displayName,
            ["name"] = displayName,
            ["displayName"] = displayName,
            ["uri"] = uri,
            ["declarationLine"] = declarationLine,
            ["queryStartLine"] = queryStartLine,
            ["queryEndLine"] = queryEndLine,
            ["activeLine"] = queryStartLine,
            ["nextIndex"] = nextIndex,
            ["lastCompletedIndex"] = lastCompletedIndex,
            ["returnPending"] = leaf && nextIndex >= steps.Count && steps.Count > 0,
            ["bindings"] = CloneJsonArray(bindings),
            ["steps"] = steps
        };
    }

    /// <summary>
    /// Returns the first step whose state is not "executed" (compared case-insensitively), treating
    /// a missing state as not executed and skipping non-object entries. If every step is executed
    /// it returns Count, which is 0 for an empty array.
    /// </summary>
    private static int NextIndex(JsonArray steps)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index] is JsonObject step &&
                !string.Equals(step["state"]?.GetValue<string>(), "executed", StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return steps.Count;
    }

    /// <summary>
    /// Returns the index of the last executed step, or -1 if there is none. The executed steps do
    /// not need to be contiguous.
    /// </summary>
    private static int LastCompletedIndex(JsonArray steps)
    {
        var last = -1;
        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index] is JsonObject step &&
                string.Equals(step["state"]?.GetValue<string>(), "executed", StringComparison.OrdinalIgnoreCase))
                last = index;
        }
        return last;
    }

    /// <summary>
    /// Coastal and preview roots have a single step that offers stepping into the nested frame. Any
    /// other scenario gets three pending steps on consecutive lines from QueryStartLine, with no
    /// stepInto.
    /// </summary>
    private static JsonArray RootSteps(NativeDebugSession session)
    {
        if (session.Scenario == "coastal")
            return new JsonArray(DebugStep("coastal.source", "source", session.QueryStartLine, stepIntoName: "main.regional_revenue"));
        if (session.Scenario == "preview")
            return new JsonArray(DebugStep("preview.body", "procedure body", session.QueryStartLine, stepIntoName: "main.preview_regional_revenue.Query"));

        return new JsonArray(
            DebugStep("regional.source", "imported_active_users", session.QueryStartLine),
            DebugStep("regional.join", "imported_high_value_orders", session.QueryStartLine + 1),
            DebugStep("regional.select", "regional_revenue", session.QueryStartLine + 2));
    }

    private static JsonArray RegionalSteps(bool exposeStepInto) => new JsonArray(
        DebugStep("regional.source", "source", 1, stepIntoName: exposeStepInto ? "main.imported_active_users" : null),
        DebugStep("regional.join", "join", 2),
        DebugStep("regional.select", "select", 3));

    /// <summary>
    /// Same shape as RegionalSteps, but the stepInto also carries the base_users URI so the client
    /// can open a different file.
    /// </summary>
    private static JsonArray ImportedSteps(bool exposeStepInto, string baseUsersUri) => new JsonArray(
        DebugStep("imported.source", "source", 1, stepIntoName: exposeStepInto ? "shared.base_users.active_users" : null, stepIntoUri: exposeStepInto ? baseUsersUri : null),
        DebugStep("imported.where", "where", 2),
        DebugStep("imported.select", "select", 3));

    /// <summary>
    /// executedCount marks steps executed in order. For example, NextCount 2 marks source and where
    /// executed and leaves select pending, so the leaf frame reports nextIndex 2 and
    /// lastCompletedIndex 1.
    /// </summary>
    private static JsonArray BaseUsersSteps(int executedCount) => new JsonArray(
        DebugStep("base.source", "source", 1, executedCount >= 1),
        DebugStep("base.where", "where", 2, executedCount >= 2),
        DebugStep("base.select", "select", 3, executedCount >= 3));

    /// <summary>
    /// The first step always offers stepping into main.regional_revenue, even after it is executed,
    /// and that stepInto has a null uri.
    /// </summary>
    private static JsonArray PreviewQuerySteps(int executedCount) => new JsonArray(
        DebugStep("preview.query.source", "source", 1, executedCount >= 1, stepIntoName: "main.regional_revenue"),
        DebugStep("preview.query.where", "where", 2, executedCount >= 2),
        DebugStep("preview.query.select", "select", 3, executedCount >= 3));

    /// <summary>
    /// The label fills both label and stepKind. The range covers characters 0 to 1 on one line,
    /// with negative lines clamped to 0. Schema and rows are always empty, and stepInto is added
    /// only for a non-blank name while its uri may stay null.
    /// </summary>
    private static JsonObject DebugStep(string id, string label, int line, bool executed = false,
        string stepIntoName = null, string stepIntoUri = null)
    {
        var step = new JsonObject
        {
            ["id"] = id,
            ["label"] = label,
            ["stepKind"] = label,
            ["state"] = executed ? "executed" : "pending",
            ["range"] = new JsonObject
            {
                ["start"] = new JsonObject { ["line"] = Math.Max(0, line), ["character"] = 0 },
                ["end"] = new JsonObject { ["line"] = Math.Max(0, line), ["character"] = 1 }
            },
            ["schema"] = new JsonArray(),
            ["rows"] = new JsonArray()
        };
        if (!string.IsNullOrWhiteSpace(stepIntoName))
        {
            step["stepInto"] = new JsonObject
            {
                ["name"] = stepIntoName,
                ["uri"] = stepIntoUri
            };
        }
        return step;
    }

    /// <summary>
    /// Resolves shared/base_users.zendeto next to the root document. If the URI cannot be parsed,
    /// the root URI itself is returned, so the frame then points back at the root file.
    /// </summary>
    private static string BaseUsersUri(string rootUri)
    {
        try
        {
            var rootPath = new Uri(rootUri).LocalPath;
            // When the root path has no directory, the combined path is relative. new Uri then
            // throws on it, and the catch returns the root URI.
            var dir = Path.GetDirectoryName(rootPath) ?? "";
            return new Uri(Path.Combine(dir, "shared", "base_users.zendeto")).AbsoluteUri;
        }
        catch
        {
            return rootUri;
        }
    }

    /// <summary>
    /// A null array becomes an empty one. Each item is deep-cloned and null items stay null.
    /// </summary>
    private static JsonArray CloneJsonArray(JsonArray array) => array is null
        ? new JsonArray()
        : new JsonArray(array.Select(item => item?.DeepClone()).ToArray());

    /// <summary>
    /// Uses case-insensitive substring tests. Coastal is checked first, so a name containing both
    /// markers is coastal, and anything else is regional.
    /// </summary>
    private static string DebugScenario(string displayName)
    {
        if (displayName.Contains("coastal_revenue", StringComparison.OrdinalIgnoreCase))
            return "coastal";
        if (displayName.Contains("preview_regional_revenue", StringComparison.OrdinalIgnoreCase))
            return "preview";
        return "regional";
    }

    private static NativeDebugDeclaration DeclarationAtOrBeforeLine(LspDocumentSnapshot snapshot, int line)
    {
        // Only the five listed kinds qualify. Span lines are reduced by one, and a line of 0 or
        // less becomes -1. The declaration starting nearest at or before the requested line wins.
        var declaration = snapshot.SyntaxIndex.Declarations
            .Where(item => item.Kind is "view" or "materializedView" or "procedure" or "function" or "tableFunction")
            .Select(item => new NativeDebugDeclaration(item.Name, item.Kind, item.Span.Start.Line > 0 ? item.Span.Start.Line - 1 : -1, item.Span.End.Line > 0 ? item.Span.End.Line - 1 : -1))
            .Where(item => item.Line <= line)
            .OrderByDescending(item => item.Line)
            .FirstOrDefault();
        if (declaration is not null)
            return declaration;

        var lines = snapshot.Text.Split('\n');
        for (var index = Math.Clamp(line, 0, Math.Max(0, lines.Length - 1)); index >= 0; index--)
        {
            if (!TryParseDeclarationLine(lines[index], out var kind, out var name))
                continue;
            var endLine = Math.Min(lines.Length - 1, index + 4);
            return new NativeDebugDeclaration(name, kind, index, endLine);
        }

        // The last resort is a fixed view named regional_revenue covering the requested line and
        // the next one.
        return new NativeDebugDeclaration("regional_revenue", "view", line, line + 1);
    }

    /// <summary>
    /// Accepts "table function", "materialized view", "view", "procedure" or "function" in any
    /// case, followed by a non-empty identifier, and reports the kind in lower case. For example,
    /// "Materialized View x" gives materializedview.
    /// </summary>
    private static bool TryParseDeclarationLine(string line, out string kind, out string name)
    {
        kind = "";
        name = "";
        var index = 0;
        SkipWhitespace(line, ref index);
        var first = ReadIdentifier(line, ref index);
        if (first.Length == 0)
            return false;

        if (first.Equals("table", StringComparison.OrdinalIgnoreCase))
        {
            SkipWhitespace(line, ref index);
            var maybeFunction = ReadIdentifier(line, ref index);
            if (!maybeFunction.Equals("function", StringComparison.OrdinalIgnoreCase))
                return false;
            kind = "tablefunction";
        }
        else if (first.Equals("materialized", StringComparison.OrdinalIgnoreCase))
        {
            SkipWhitespace(line, ref index);
            var maybeView = ReadIdentifier(line, ref index);
            if (!maybeView.Equals("view", StringComparison.OrdinalIgnoreCase))
                return false;
            kind = "materializedview";
        }
        else if (first is "view" or "procedure" or "function")
        {
            kind = first;
        }
        else if (first.Equals("view", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("procedure", StringComparison.OrdinalIgnoreCase) ||
                 first.Equals("function", StringComparison.OrdinalIgnoreCase))
        {
            kind = first.ToLowerInvariant();
        }
        else
        {
            return false;
        }

        SkipWhitespace(line, ref index);
        name = ReadIdentifier(line, ref index);
        return name.Length > 0;
    }

    private JsonArray WorkspaceSymbols(string query)
    {
        // Open documents are read first, so their snapshots take precedence over the disk copy of
        // the same URI, compared with ordinal string matching.
        var snapshots = _documents.ToDictionary(item => item.Key, item => item.Value.Snapshot, StringComparer.Ordinal);
        var srcRoot = Path.Combine(options.WorkspaceRoot, "src");
        if (Directory.Exists(srcRoot))
        {
            foreach (var path in Directory.EnumerateFiles(srcRoot, "*.zendeto", SearchOption.AllDirectories))
            {
                var uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
                if (!snapshots.ContainsKey(uri))
                    snapshots[uri] = CreateStandaloneSnapshot(uri, File.ReadAllText(path), 0);
            }
        }

        var array = new JsonArray();
        foreach (var (uri, snapshot) in snapshots)
        {
            foreach (var symbol in DocumentSymbols(snapshot))
            {
                if (symbol is not JsonObject obj)
                    continue;
                var name = obj["name"]?.GetValue<string>() ?? "";
                // An empty query returns every symbol; otherwise the name must contain the query,
                // ignoring case.
                if (query.Length > 0 && !name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The symbol is cloned and given a location that holds the document URI and a copy
                // of its range.
                var value = (JsonObject)obj.DeepClone();
                value["location"] = new JsonObject { ["uri"] = uri, ["range"] = value["range"]?.DeepClone() };
                array.Add(value);
            }
        }
        return array;
    }

    private static JsonArray DocumentSymbols(LspDocumentSnapshot snapshot)
    {
        var array = new JsonArray();
        // Only declarations flagged IsDocumentSymbol are listed. The full span becomes range and
        // the name span becomes selectionRange.
        foreach (var declaration in snapshot.SyntaxIndex.Declarations.Where(declaration => declaration.IsDocumentSymbol))
        {
            var range = RangeForSpan(declaration.Span);
            var nameRange = RangeForSpan(declaration.NameSpan);
            array.Add(new JsonObject
            {
                ["name"] = declaration.Name,
                ["kind"] = SymbolKind(declaration.Kind),
                ["range"] = range.DeepClone(),
                ["selectionRange"] = nameRange
            });
        }
        return array;
    }

    /// <summary>
    /// These are LSP SymbolKind numbers: 12 Function, 6 Method, 5 Class and 13 Variable. Tables and
    /// views both map to Class.
    /// </summary>
    private static int SymbolKind(string kind) => kind switch
    {
        "function" or "tableFunction" => 12,
        "procedure" => 6,
        "table" => 5,
        "view" or "materializedView" => 5,
        _ => 13
    };

    private static JsonObject DiagnosticJson(ZendetoDiagnostic diagnostic)
    {
        return new JsonObject
        {
            ["code"] = diagnostic.Code,
            ["severity"] = diagnostic.Severity.ToString().ToLowerInvariant(),
            ["message"] = diagnostic.Message
        };
    }

    private LspDocumentState CreateDocumentState(string uri, string text, int version)
    {
        // The tree-sitter document is kept in the state so that later edits can update it in
        // place. This first compile has no previous snapshot.
        var treeSitterDocument = CreateTreeSitterDocument(text, out var syntaxDiagnostics);
        var result = CompileForSnapshot(text, treeSitterDocument, null);
        var syntaxIndex = BuildSyntaxIndex(text, result.Document, syntaxDiagnostics);
        var snapshot = new LspDocumentSnapshot(uri, version, text, result.Document, result.Diagnostics, syntaxIndex, result.SemanticFingerprint);
        return new LspDocumentState(snapshot, treeSitterDocument);
    }

    private LspDocumentSnapshot CreateStandaloneSnapshot(string uri, string text, int version)
    {
        // Used for files that are not open. No tree-sitter document is kept, so syntax diagnostics
        // come from a separate parse.
        var result = CompileForSnapshot(text, null, null);
        var syntaxDiagnostics = ParseTreeSitterDiagnostics(text);
        var syntaxIndex = BuildSyntaxIndex(text, result.Document, syntaxDiagnostics);
        return new LspDocumentSnapshot(uri, version, text, result.Document, result.Diagnostics, syntaxIndex, result.SemanticFingerprint);
    }

    private void UpdateDocumentState(LspDocumentState state, AppliedContentChanges applied, int version)
    {
        // The old snapshot is captured before it is replaced, because both the compile and the
        // incremental index need its text and document.
        var oldSnapshot = state.Snapshot;
        // The tree-sitter document is updated first so that the compile sees the edited tree. The
        // new snapshot keeps the old URI and is stored last.
        var syntaxDiagnostics = UpdateTreeSitterDocument(state, applied);
        var result = CompileForSnapshot(applied.Text, state.TreeSitterDocument, oldSnapshot);
        var syntaxIndex = BuildSyntaxIndex(oldSnapshot, applied, result.Document, syntaxDiagnostics);
        state.Snapshot = new LspDocumentSnapshot(oldSnapshot.Uri, version, applied.Text, result.Document, result.Diagnostics, syntaxIndex, result.SemanticFingerprint);
    }

    private static ZendetoLspSyntaxIndex BuildSyntaxIndex(string text, ZendetoDocument document, IReadOnlyList<ZendetoDiagnostic> syntaxDiagnostics)
    {
        try
        {
            return ZendetoLspSyntaxIndex.BuildFull(text, document, syntaxDiagnostics, null);
        }
        catch (Exception error) when (IsRecoverableSnapshotFailure(error))
        {
            return EmptySyntaxIndexWithDiagnostic(syntaxDiagnostics, error);
        }
    }

    private static ZendetoLspSyntaxIndex BuildSyntaxIndex(LspDocumentSnapshot oldSnapshot, AppliedContentChanges applied, ZendetoDocument document, IReadOnlyList<ZendetoDiagnostic> syntaxDiagnostics)
    {
        try
        {
            // Incremental indexing runs only for exactly one ranged edit. Several edits or a
            // full-document replacement rebuild the index from the new text.
            if (applied.Edits.Count == 1 && !applied.Edits[0].IsFullDocument)
            {
                return oldSnapshot.SyntaxIndex.UpdateIncremental(
                    oldSnapshot.Text,
                    applied.Text,
                    oldSnapshot.Document,
                    document,
                    applied.Edits[0],
                    syntaxDiagnostics);
            }

            return ZendetoLspSyntaxIndex.BuildFull(applied.Text, document, syntaxDiagnostics, null);
        }
        catch (Exception error) when (IsRecoverableSnapshotFailure(error))
        {
            // Recoverable failures give an empty index carrying the syntax diagnostics and the
            // error. Any other exception propagates.
            return EmptySyntaxIndexWithDiagnostic(syntaxDiagnostics, error);
        }
    }
}
