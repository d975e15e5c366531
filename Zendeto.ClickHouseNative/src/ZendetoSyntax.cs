/*
 * Immutable records for parsed identifiers, declarations, semantic tokens and text edits; the edit
 * record derives its new end and shift from its offsets.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed record ZendetoSyntaxIdentifier(string Text, SourceSpan Span, string Kind = "identifier")
{
    /// <summary>
    /// Anything not kind "identifier" or "keyword" counts as semantic.
    /// </summary>
    public bool IsSemantic => Kind is not ("identifier" or "keyword");
}

public sealed record ZendetoSyntaxDeclaration(string Name, string Kind, SourceSpan Span, SourceSpan NameSpan, bool IsDocumentSymbol = true);
public sealed record ZendetoSemanticToken(string Text, string Kind, SourceSpan Span);
public sealed record ZendetoTextEdit(int StartOffset, int OldEndOffset, string ReplacementText, bool ReplaceWholeText = false)
{
    public bool IsFullDocument => ReplaceWholeText;
    public int NewEndOffset => StartOffset + ReplacementText.Length;
    /// <summary>
    /// Example: start 4, old end 10, replacement "abc" gives new end 7 and delta -3.
    /// </summary>
    public int Delta => NewEndOffset - OldEndOffset;
}
