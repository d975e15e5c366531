/*
 * Keeps one parser and its current syntax tree for a text document, and reparses after each full
 * replacement or ranged edit to publish the new source, syntax diagnostics and changed ranges.
 * Create builds the parser and runs the first parse through ReplaceSource. ApplyEdit turns a
 * UTF-16 character range into the byte offsets and row/column points the parser uses, marks the
 * old tree as edited, and reparses with it so unchanged parts can be reused. Both parse paths
 * install the new tree before deleting the old one. RootNode, ApplyEdit and ReplaceSource throw
 * once the document is disposed.
 */
using System.Text;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ZendetoTreeSitterLspDocument : IDisposable
{
    /// <summary>
    /// Native parser handle owned by this document and freed only in Dispose.
    /// </summary>
    private nint _parser;
    /// <summary>
    /// Current tree handle; it is zero before the first parse, after a failed incremental parse and
    /// after Dispose.
    /// </summary>
    private nint _tree;
    private bool _disposed;
    private readonly ZendetoSyntaxDialect _dialect;

    private ZendetoTreeSitterLspDocument(nint parser, ZendetoSyntaxDialect dialect)
    {
        _parser = parser;
        _dialect = dialect;
    }

    public string Source { get; private set; } = "";
    public IReadOnlyList<ZendetoDiagnostic> SyntaxDiagnostics { get; private set; } = [];
    public IReadOnlyList<ZendetoTreeSitterChangedRange> LastChangedRanges { get; private set; } = [];
    public int ParseCount { get; private set; }
    /// <summary>
    /// True only after an ApplyEdit whose previous tree handle was nonzero; a full replacement
    /// always clears it.
    /// </summary>
    public bool LastParseUsedPreviousTree { get; private set; }

    public ZendetoTreeSitterNode RootNode
    {
        get
        {
            ThrowIfDisposed();
            return TreeSitterClickHouseSyntaxGate.RootNode(_tree, Source);
        }
    }

    /// <summary>
    /// If the first parse throws, the new parser is deleted here because no document is returned to
    /// dispose it.
    /// </summary>
    internal static ZendetoTreeSitterLspDocument Create(string source, ZendetoSyntaxDialect dialect)
    {
        var parser = TreeSitterClickHouseSyntaxGate.CreateParserForDocument();
        try
        {
            var document = new ZendetoTreeSitterLspDocument(parser, dialect);
            document.ReplaceSource(source);
            return document;
        }
        catch
        {
            TreeSitterClickHouseSyntaxGate.DeleteParser(parser);
            throw;
        }
    }

    public void ApplyEdit(ZendetoTextEdit edit)
    {
        ThrowIfDisposed();
        if (edit.IsFullDocument)
        {
            ReplaceSource(edit.ReplacementText);
            return;
        }

        // Offsets are UTF-16 indices into Source and are checked before any state changes.
        if (edit.StartOffset < 0 || edit.OldEndOffset < edit.StartOffset || edit.OldEndOffset > Source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(edit), "Tree-sitter edit range is outside the current document.");
        }

        var oldSource = Source;
        var newSource = oldSource[..edit.StartOffset] + edit.ReplacementText + oldSource[edit.OldEndOffset..];
        var inputEdit = BuildInputEdit(oldSource, edit);
        var oldTree = _tree;
        // The old tree must be marked with the edit before reparsing, or the reused nodes would
        // keep their pre-edit positions.
        TreeSitterClickHouseSyntaxGate.EditTree(oldTree, inputEdit);
        var newTree = TreeSitterClickHouseSyntaxGate.ParseTree(_parser, oldTree, newSource);
        // The edited old tree no longer matches the unchanged Source, so it is deleted and the
        // handle cleared rather than kept.
        if (newTree == nint.Zero)
        {
            _tree = nint.Zero;
            TreeSitterClickHouseSyntaxGate.DeleteTree(oldTree);
            throw new InvalidOperationException("Tree-sitter returned no parse tree.");
        }

        // Needs both trees, so it runs before the old tree is deleted.
        var changedRanges = TreeSitterClickHouseSyntaxGate.ChangedRanges(oldTree, newTree, newSource);
        _tree = newTree;
        Source = newSource;
        LastParseUsedPreviousTree = oldTree != nint.Zero;
        ParseCount++;
        LastChangedRanges = changedRanges;
        SyntaxDiagnostics = TreeSitterClickHouseSyntaxGate.DiagnosticsForTree(_tree, Source, _dialect);
        TreeSitterClickHouseSyntaxGate.DeleteTree(oldTree);
    }

    public void ReplaceSource(string source)
    {
        ThrowIfDisposed();
        var oldTree = _tree;
        // Parses from scratch with no previous tree; if this fails, the old tree and Source are
        // left as they were.
        var newTree = TreeSitterClickHouseSyntaxGate.ParseTree(_parser, nint.Zero, source);
        if (newTree == nint.Zero)
        {
            throw new InvalidOperationException("Tree-sitter returned no parse tree.");
        }

        _tree = newTree;
        Source = source;
        LastParseUsedPreviousTree = false;
        ParseCount++;
        LastChangedRanges = [];
        SyntaxDiagnostics = TreeSitterClickHouseSyntaxGate.DiagnosticsForTree(_tree, Source, _dialect);
        TreeSitterClickHouseSyntaxGate.DeleteTree(oldTree);
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the handles are freed once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        TreeSitterClickHouseSyntaxGate.DeleteTree(_tree);
        TreeSitterClickHouseSyntaxGate.DeleteParser(_parser);
        _tree = nint.Zero;
        _parser = nint.Zero;
    }

    /// <summary>
    /// Example: old "ab\ncd" with StartOffset 3, OldEndOffset 4 and replacement "é\nx" gives start
    /// byte 3 at (1,0), old end byte 4 at (1,1), new end byte 3+4=7, and new end point (2,1).
    /// </summary>
    private static TreeSitterInputEdit BuildInputEdit(string oldSource, ZendetoTextEdit edit)
    {
        var start = BytePointAtOffset(oldSource, edit.StartOffset);
        // An insertion has an empty old range, so the start point is reused instead of rescanning.
        var oldEnd = edit.OldEndOffset == edit.StartOffset
            ? start
            : BytePointAtOffset(oldSource, edit.OldEndOffset);
        return new TreeSitterInputEdit(
            start.ByteOffset,
            oldEnd.ByteOffset,
            start.ByteOffset + (uint)Encoding.UTF8.GetByteCount(edit.ReplacementText),
            start.Point,
            oldEnd.Point,
            AdvancePoint(start.Point, edit.ReplacementText));
    }

    private static BytePoint BytePointAtOffset(string text, int offset)
    {
        // Walks the text up to the offset and counts UTF-8 bytes; columns are byte counts since
        // the last '\n', and '\r' counts as an ordinary byte.
        var clampedOffset = Math.Clamp(offset, 0, text.Length);
        var bytes = 0u;
        var row = 0u;
        var column = 0u;
        var index = 0;
        while (index < clampedOffset)
        {
            if (text[index] == '\n')
            {
                row++;
                column = 0;
                bytes++;
                index++;
                continue;
            }

            // A surrogate pair is measured together, so an emoji adds 4 bytes; a lone surrogate,
            // or a pair cut by the offset, is measured by itself.
            var charLength = char.IsHighSurrogate(text[index]) && index + 1 < clampedOffset && char.IsLowSurrogate(text[index + 1])
                ? 2
                : 1;
            var charBytes = (uint)Encoding.UTF8.GetByteCount(text.AsSpan(index, charLength));
            bytes += charBytes;
            column += charBytes;
            index += charLength;
        }

        return new BytePoint(bytes, new TreeSitterPoint(row, column));
    }

    /// <summary>
    /// Applies the same row and byte-column rules to the inserted text, starting from the edit's
    /// start point.
    /// </summary>
    private static TreeSitterPoint AdvancePoint(TreeSitterPoint start, string text)
    {
        var row = start.Row;
        var column = start.Column;
        var index = 0;
        while (index < text.Length)
        {
            if (text[index] == '\n')
            {
                row++;
                column = 0;
                index++;
                continue;
            }

            var charLength = char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
                ? 2
                : 1;
            column += (uint)Encoding.UTF8.GetByteCount(text.AsSpan(index, charLength));
            index += charLength;
        }

        return new TreeSitterPoint(row, column);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ZendetoTreeSitterLspDocument));
        }
    }

    /// <summary>
    /// Pairs an absolute UTF-8 byte offset with its row and byte column.
    /// </summary>
    private readonly record struct BytePoint(uint ByteOffset, TreeSitterPoint Point);
}
