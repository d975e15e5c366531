/*
 * Wraps a native tree-sitter node handle from a ClickHouse parse and exposes its kind, flags, byte
 * range, points, text and children. Every property goes back to TreeSitterClickHouseSyntaxGate on
 * each read, so nothing is cached on the instance. Child lookups check the index against the
 * current counts, cast it to uint and pass the returned handle through Wrap. Wrap turns a null
 * handle into a null node, and otherwise gives the child the same source string and SourceText so
 * its Span and Text refer to the same input.
 */
using System.Collections.Generic;

namespace Zendeto.ClickHouseNative;

public sealed class ZendetoTreeSitterNode
{
    /// <summary>
    /// Raw source that the byte offsets index into; Wrap passes it unchanged to every child node.
    /// </summary>
    private readonly string _source;
    private readonly Zendeto.Native.Core.SourceText _sourceText;

    internal ZendetoTreeSitterNode(TreeSitterNodeHandle handle, string source, Zendeto.Native.Core.SourceText sourceText)
    {
        Handle = handle;
        _source = source;
        _sourceText = sourceText;
    }

    internal TreeSitterNodeHandle Handle { get; }

    public string Kind => Type;

    public string Type => TreeSitterClickHouseSyntaxGate.NodeType(Handle);

    public bool IsNamed => TreeSitterClickHouseSyntaxGate.NodeIsNamed(Handle);

    public bool HasError => TreeSitterClickHouseSyntaxGate.NodeHasError(Handle);

    public bool IsError => TreeSitterClickHouseSyntaxGate.NodeIsError(Handle);

    public bool IsMissing => TreeSitterClickHouseSyntaxGate.NodeIsMissing(Handle);

    public uint StartByte => TreeSitterClickHouseSyntaxGate.NodeStartByte(Handle);

    public uint EndByte => TreeSitterClickHouseSyntaxGate.NodeEndByte(Handle);

    public ZendetoTreeSitterPoint StartPoint => TreeSitterClickHouseSyntaxGate.ToPublicPoint(TreeSitterClickHouseSyntaxGate.NodeStartPoint(Handle));

    public ZendetoTreeSitterPoint EndPoint => TreeSitterClickHouseSyntaxGate.ToPublicPoint(TreeSitterClickHouseSyntaxGate.NodeEndPoint(Handle));

    public Zendeto.Native.Core.SourceSpan Span => TreeSitterClickHouseSyntaxGate.SpanForByteRange(_source, _sourceText, StartByte, EndByte);

    public string Text => TreeSitterClickHouseSyntaxGate.TextForByteRange(_source, StartByte, EndByte);

    /// <summary>
    /// The checked cast throws OverflowException instead of wrapping if the native count exceeds
    /// int.MaxValue.
    /// </summary>
    public int ChildCount => checked((int)TreeSitterClickHouseSyntaxGate.NodeChildCount(Handle));

    public int NamedChildCount => checked((int)TreeSitterClickHouseSyntaxGate.NodeNamedChildCount(Handle));

    public ZendetoTreeSitterNode? Child(int index)
    {
        // Negative or too-large indices return null before the unchecked uint cast, so an index
        // like -1 never becomes a huge unsigned index.
        if (index < 0 || index >= ChildCount)
        {
            return null;
        }

        return Wrap(TreeSitterClickHouseSyntaxGate.NodeChild(Handle, unchecked((uint)index)));
    }

    public ZendetoTreeSitterNode? NamedChild(int index)
    {
        if (index < 0 || index >= NamedChildCount)
        {
            return null;
        }

        return Wrap(TreeSitterClickHouseSyntaxGate.NodeNamedChild(Handle, unchecked((uint)index)));
    }

    public ZendetoTreeSitterNode? ChildByFieldName(string fieldName)
        => string.IsNullOrEmpty(fieldName)
            ? null
            : Wrap(TreeSitterClickHouseSyntaxGate.NodeChildByFieldName(Handle, fieldName));

    /// <summary>
    /// An out-of-range index gives an empty string and never reaches the native call.
    /// </summary>
    public string FieldNameForChild(int index)
        => index >= 0 && index < ChildCount
            ? TreeSitterClickHouseSyntaxGate.NodeFieldNameForChild(Handle, unchecked((uint)index))
            : "";

    public IEnumerable<ZendetoTreeSitterNode> Children()
    {
        // ChildCount is a property that calls the gate, so it is queried again on every pass of
        // the loop.
        for (var index = 0; index < ChildCount; index++)
        {
            var child = Child(index);
            if (child is not null)
            {
                yield return child;
            }
        }
    }

    public IEnumerable<ZendetoTreeSitterNode> ChildrenByFieldName(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName))
        {
            yield break;
        }

        for (var index = 0; index < ChildCount; index++)
        {
            // Field names are compared with ordinal string equality, so every child under the same
            // field name is yielded, in child order.
            if (FieldNameForChild(index) != fieldName)
            {
                continue;
            }

            var child = Child(index);
            if (child is not null)
            {
                yield return child;
            }
        }
    }

    public IEnumerable<ZendetoTreeSitterNode> NamedChildren()
    {
        for (var index = 0; index < NamedChildCount; index++)
        {
            var child = NamedChild(index);
            if (child is not null)
            {
                yield return child;
            }
        }
    }

    private ZendetoTreeSitterNode? Wrap(TreeSitterNodeHandle handle)
        => TreeSitterClickHouseSyntaxGate.NodeIsNull(handle)
            ? null
            : new ZendetoTreeSitterNode(handle, _source, _sourceText);
}
