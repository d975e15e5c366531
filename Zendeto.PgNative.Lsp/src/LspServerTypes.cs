/*
 * Declares the records that carry language server state: join completion qualifiers, native debug
 * sessions with their history and declarations, and text after content changes with its edits.
 * LspDocumentState is the one mutable holder, pairing a document snapshot with a tree-sitter
 * document that it disposes.
 */
using System.Text.Json.Nodes;
using Zendeto.PgNative;

internal sealed record JoinConditionCompletionContext(string LeftQualifier, string RightQualifier);

internal sealed record NativeDebugSession(
    string SessionId,
    string Uri,
    string DisplayName,
    string Scenario,
    int DeclarationLine,
    int QueryStartLine,
    int QueryEndLine,
    JsonArray Bindings,
    int RowLimit,
    int StepInCount,
    int NextCount,
    bool Completed,
    string SourceFingerprint);
internal sealed record NativeDebugHistoryEntry(int Ordinal, string Action, string StopReason)
{
    /// <summary>
    /// The ordinal is always 0, so a started entry is numbered zero.
    /// </summary>
    public static NativeDebugHistoryEntry Started(string action, string stopReason)
        => new(0, action, stopReason);
}
internal sealed record NativeDebugDeclaration(string Name, string Kind, int Line, int EndLine);
internal sealed record AppliedContentChanges(string Text, IReadOnlyList<ZendetoTextEdit> Edits);

internal sealed class LspDocumentState : IDisposable
{
    public LspDocumentState(LspDocumentSnapshot snapshot, ZendetoTreeSitterLspDocument treeSitterDocument)
    {
        Snapshot = snapshot;
        TreeSitterDocument = treeSitterDocument;
    }

    public LspDocumentSnapshot Snapshot { get; set; }
    public ZendetoTreeSitterLspDocument? TreeSitterDocument { get; set; }

    public void Dispose()
    {
        TreeSitterDocument?.Dispose();
        // Clearing the reference makes a second Dispose do nothing, and later readers see null
        // instead of a disposed document.
        TreeSitterDocument = null;
    }
}
