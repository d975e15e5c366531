namespace Zendeto.PgNative;

internal readonly record struct TreeSitterPoint;

/// <summary>
/// Byte offsets bound the node's span in the source; start and end points give the same span as row
/// and column positions.
/// </summary>
internal readonly struct TreeSitterRange
{
    public readonly TreeSitterPoint StartPoint;
    public readonly TreeSitterPoint EndPoint;
    public readonly uint StartByte;
    public readonly uint EndByte;
}

/// <summary>
/// Value copy of a native tree-sitter node; the context words and ids are kept opaque and only
/// meaningful to the native library.
/// </summary>
internal readonly struct TreeSitterNodeHandle
{
    private readonly uint _context0;
    private readonly uint _context1;
    private readonly uint _context2;
    private readonly uint _context3;
    private readonly nint _id;
    private readonly nint _tree;
}
