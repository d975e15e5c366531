/*
 * Records that hold one open document's state: its URI, version, text, compiled document,
 * diagnostics, syntax index and semantic fingerprint, plus a compile result that pairs output with
 * a fingerprint.
 */
using Zendeto.Native.Core;

namespace Zendeto.PgNative.Lsp;

internal sealed record LspDocumentSnapshot(
    string Uri,
    int Version,
    string Text,
    ZendetoDocument Document,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics,
    ZendetoLspSyntaxIndex SyntaxIndex,
    string SemanticFingerprint);

internal sealed record LspCompilationResult(ZendetoDocument Document, IReadOnlyList<ZendetoDiagnostic> Diagnostics, string SemanticFingerprint)
{
    /// <summary>
    /// Copies Document and Diagnostics out of a PgCompilationResult and adds the fingerprint.
    /// </summary>
    public LspCompilationResult(PgCompilationResult result, string semanticFingerprint)
        : this(result.Document, result.Diagnostics, semanticFingerprint)
    {
    }
}
