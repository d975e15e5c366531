/*
 * Binds the Tree-sitter C runtime and one grammar library at run time through NativeLibrary,
 * turning each needed export into a managed delegate. Load opens the runtime library and then the
 * grammar library, and resolves every symbol before an instance exists, so any missing library or
 * export fails up front. Callers then create a parser, parse source into a tree pointer, walk it
 * through node handles passed by value, and may edit and reparse to get changed ranges. Parsers
 * and trees are raw native pointers owned by the caller, who must release them with DeleteParser
 * and DeleteTree.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Thin managed adapter around the Tree-sitter C runtime and a language-specific grammar shared
/// library. The runtime library and grammar are hard requirements; if either cannot be loaded, the
/// caller is expected to surface an error to the user instead of silently producing no semantic role.
/// </summary>
internal sealed class TreeSitterNativeLanguage
{
    /// <summary>
    /// Delegate table through which every native call in this class is routed.
    /// </summary>
    private readonly NativeTreeSitterApi _api;
    /// <summary>
    /// Used only to make exception messages name the grammar.
    /// </summary>
    private readonly string _displayName;

    private TreeSitterNativeLanguage(NativeTreeSitterApi api, string displayName)
    {
        _api = api;
        _displayName = displayName;
    }

    /// <summary>
    /// Throws DllNotFoundException if either library cannot be opened, or MissingMethodException if
    /// any export is absent, so a returned instance always has every delegate bound.
    /// </summary>
    public static TreeSitterNativeLanguage Load(
        string runtimeLibraryPath,
        string parserLibraryPath,
        string languageFunctionName,
        string displayName)
    {
        var api = NativeTreeSitterApi.Load(runtimeLibraryPath, parserLibraryPath, languageFunctionName);
        return new TreeSitterNativeLanguage(api, displayName);
    }

    /// <summary>
    /// The returned parser is owned by the caller and must be released with DeleteParser. If the
    /// runtime rejects the grammar, the parser is deleted before throwing so that the failed
    /// attempt does not leak it.
    /// </summary>
    public nint CreateParser()
    {
        var parser = _api.ParserNew();
        if (parser == nint.Zero)
        {
            throw new InvalidOperationException($"Tree-sitter could not allocate a parser for {_displayName}.");
        }

        if (!_api.ParserSetLanguage(parser, _api.Language()))
        {
            _api.ParserDelete(parser);
            throw new InvalidOperationException($"Tree-sitter rejected the {_displayName} grammar language.");
        }

        return parser;
    }

    /// <summary>
    /// The source is sent as UTF-8, so node offsets refer to UTF-8 bytes and not to string indexes;
    /// for example, a source "é;" gives the semicolon byte offset 2 but string index 1. Pass
    /// nint.Zero as oldTree for a fresh parse, or an earlier tree already updated with EditTree for
    /// incremental reparsing. The caller owns the returned tree.
    /// </summary>
    public nint ParseTree(nint parser, nint oldTree, string source)
    {
        if (parser == nint.Zero)
        {
            throw new InvalidOperationException($"Tree-sitter {_displayName} parser was not initialized.");
        }

        var bytes = Encoding.UTF8.GetBytes(source);
        return _api.ParserParseString(parser, oldTree, bytes, (uint)bytes.Length);
    }

    /// <summary>
    /// A zero tree is ignored. The edit goes by reference because the native function takes a
    /// pointer; the reference points to this method's own copy, so the caller's value stays the
    /// same.
    /// </summary>
    public void EditTree(nint tree, TreeSitterInputEdit edit)
    {
        if (tree != nint.Zero)
        {
            _api.TreeEdit(tree, ref edit);
        }
    }

    /// <summary>
    /// A zero pointer is ignored, so cleanup code can call this with a parser that was never
    /// created.
    /// </summary>
    public void DeleteParser(nint parser)
    {
        if (parser != nint.Zero)
        {
            _api.ParserDelete(parser);
        }
    }

    /// <summary>
    /// A zero pointer is ignored. Node handles taken from this tree carry its pointer and must not
    /// be used after it is deleted.
    /// </summary>
    public void DeleteTree(nint tree)
    {
        if (tree != nint.Zero)
        {
            _api.TreeDelete(tree);
        }
    }

    /// <summary>
    /// Throws instead of passing a null tree into native code.
    /// </summary>
    public TreeSitterNodeHandle RootNode(nint tree)
    {
        if (tree == nint.Zero)
        {
            throw new InvalidOperationException($"Tree-sitter {_displayName} parse tree is not initialized.");
        }

        return _api.TreeRootNode(tree);
    }

    /// <summary>
    /// Returns an empty list unless both trees are set and the runtime reports at least one range.
    /// Each range is copied out of the native buffer, and the buffer is freed in the finally block
    /// even if a copy throws.
    /// </summary>
    public IReadOnlyList<TreeSitterRange> ChangedRanges(nint oldTree, nint newTree)
    {
        if (oldTree == nint.Zero || newTree == nint.Zero)
        {
            return Array.Empty<TreeSitterRange>();
        }

        var ranges = _api.TreeGetChangedRanges(oldTree, newTree, out var length);
        if (ranges == nint.Zero || length == 0)
        {
            return Array.Empty<TreeSitterRange>();
        }

        try
        {
            // The checked cast throws OverflowException for a count above int.MaxValue, before any
            // list is allocated.
            var result = new List<TreeSitterRange>(checked((int)length));
            var size = Marshal.SizeOf<TreeSitterRange>();
            // Element i is read at byte offset i times the marshalled struct size, so for three
            // ranges the reads start at 0, size and 2·size.
            for (var i = 0; i < length; i++)
            {
                result.Add(Marshal.PtrToStructure<TreeSitterRange>(nint.Add(ranges, i * size)));
            }

            return result;
        }
        finally
        {
            // The range buffer is allocated by the native runtime with C malloc (no custom
            // allocator is set), so it is released with the C free that NativeMemory.Free calls.
            unsafe { NativeMemory.Free((void*)ranges); }
        }
    }

    /// <summary>
    /// The native string is copied into a managed string, and a null pointer becomes an empty
    /// string.
    /// </summary>
    public string NodeType(TreeSitterNodeHandle node)
    {
        var pointer = _api.NodeType(node);
        return Marshal.PtrToStringUTF8(pointer) ?? "";
    }

    /// <summary>
    /// These members forward directly to the native functions, and the bool results are read as one
    /// byte each, as the delegate attributes specify.
    /// </summary>
    public bool NodeIsNull(TreeSitterNodeHandle node) => _api.NodeIsNull(node);
    public bool NodeIsNamed(TreeSitterNodeHandle node) => _api.NodeIsNamed(node);
    public bool NodeHasError(TreeSitterNodeHandle node) => _api.NodeHasError(node);
    public bool NodeIsError(TreeSitterNodeHandle node) => _api.NodeIsError(node);
    public bool NodeIsMissing(TreeSitterNodeHandle node) => _api.NodeIsMissing(node);
    /// <summary>
    /// Byte offsets index the UTF-8 buffer built in ParseTree.
    /// </summary>
    public uint NodeStartByte(TreeSitterNodeHandle node) => _api.NodeStartByte(node);
    public uint NodeEndByte(TreeSitterNodeHandle node) => _api.NodeEndByte(node);
    public TreeSitterPoint NodeStartPoint(TreeSitterNodeHandle node) => _api.NodeStartPoint(node);
    public TreeSitterPoint NodeEndPoint(TreeSitterNodeHandle node) => _api.NodeEndPoint(node);
    public uint NodeChildCount(TreeSitterNodeHandle node) => _api.NodeChildCount(node);
    public TreeSitterNodeHandle NodeChild(TreeSitterNodeHandle node, uint index) => _api.NodeChild(node, index);
    public uint NodeNamedChildCount(TreeSitterNodeHandle node) => _api.NodeNamedChildCount(node);
    public TreeSitterNodeHandle NodeNamedChild(TreeSitterNodeHandle node, uint index) => _api.NodeNamedChild(node, index);

    /// <summary>
    /// The name is sent as UTF-8 with an explicit length, so it needs no terminator. When no child
    /// has that field, the result is a null node, which NodeIsNull detects.
    /// </summary>
    public TreeSitterNodeHandle NodeChildByFieldName(TreeSitterNodeHandle node, string fieldName)
    {
        var bytes = Encoding.UTF8.GetBytes(fieldName);
        return _api.NodeChildByFieldName(node, bytes, (uint)bytes.Length);
    }

    /// <summary>
    /// Returns an empty string when the child at that index has no field name, because the native
    /// call then returns a null pointer.
    /// </summary>
    public string NodeFieldNameForChild(TreeSitterNodeHandle node, uint childIndex)
    {
        var pointer = _api.NodeFieldNameForChild(node, childIndex);
        return Marshal.PtrToStringUTF8(pointer) ?? "";
    }

    /// <summary>
    /// Holds both library handles together with one delegate per native export, all created in
    /// Load.
    /// </summary>
    private sealed class NativeTreeSitterApi
    {
        /// <summary>
        /// Library handles are kept alongside the delegates that point into those libraries.
        /// </summary>
        private readonly NativeLibraryHandle _runtimeLibrary;
        private readonly NativeLibraryHandle _parserLibrary;
        /// <summary>
        /// Grammar entry point that returns the language pointer given to new parsers.
        /// </summary>
        private readonly TreeSitterLanguage _language;

        private NativeTreeSitterApi(
            NativeLibraryHandle runtimeLibrary,
            NativeLibraryHandle parserLibrary,
            TreeSitterLanguage language,
            TsParserNew parserNew,
            TsParserDelete parserDelete,
            TsParserSetLanguage parserSetLanguage,
            TsParserParseString parserParseString,
            TsTreeRootNode treeRootNode,
            TsTreeEdit treeEdit,
            TsTreeGetChangedRanges treeGetChangedRanges,
            TsTreeDelete treeDelete,
            TsNodeType nodeType,
            TsNodeIsNull nodeIsNull,
            TsNodeIsNamed nodeIsNamed,
            TsNodeHasError nodeHasError,
            TsNodeIsError nodeIsError,
            TsNodeIsMissing nodeIsMissing,
            TsNodeStartByte nodeStartByte,
            TsNodeEndByte nodeEndByte,
            TsNodeStartPoint nodeStartPoint,
            TsNodeEndPoint nodeEndPoint,
            TsNodeChildCount nodeChildCount,
            TsNodeChild nodeChild,
            TsNodeNamedChildCount nodeNamedChildCount,
            TsNodeNamedChild nodeNamedChild,
            TsNodeChildByFieldName nodeChildByFieldName,
            TsNodeFieldNameForChild nodeFieldNameForChild)
        {
            _runtimeLibrary = runtimeLibrary;
            _parserLibrary = parserLibrary;
            _language = language;
            ParserNew = parserNew;
            ParserDelete = parserDelete;
            ParserSetLanguage = parserSetLanguage;
            ParserParseString = parserParseString;
            TreeRootNode = treeRootNode;
            TreeEdit = treeEdit;
            TreeGetChangedRanges = treeGetChangedRanges;
            TreeDelete = treeDelete;
            NodeType = nodeType;
            NodeIsNull = nodeIsNull;
            NodeIsNamed = nodeIsNamed;
            NodeHasError = nodeHasError;
            NodeIsError = nodeIsError;
            NodeIsMissing = nodeIsMissing;
            NodeStartByte = nodeStartByte;
            NodeEndByte = nodeEndByte;
            NodeStartPoint = nodeStartPoint;
            NodeEndPoint = nodeEndPoint;
            NodeChildCount = nodeChildCount;
            NodeChild = nodeChild;
            NodeNamedChildCount = nodeNamedChildCount;
            NodeNamedChild = nodeNamedChild;
            NodeChildByFieldName = nodeChildByFieldName;
            NodeFieldNameForChild = nodeFieldNameForChild;
        }

        public TsParserNew ParserNew { get; }
        public TsParserDelete ParserDelete { get; }
        public TsParserSetLanguage ParserSetLanguage { get; }
        public TsParserParseString ParserParseString { get; }
        public TsTreeRootNode TreeRootNode { get; }
        public TsTreeEdit TreeEdit { get; }
        public TsTreeGetChangedRanges TreeGetChangedRanges { get; }
        public TsTreeDelete TreeDelete { get; }
        public TsNodeType NodeType { get; }
        public TsNodeIsNull NodeIsNull { get; }
        public TsNodeIsNamed NodeIsNamed { get; }
        public TsNodeHasError NodeHasError { get; }
        public TsNodeIsError NodeIsError { get; }
        public TsNodeIsMissing NodeIsMissing { get; }
        public TsNodeStartByte NodeStartByte { get; }
        public TsNodeEndByte NodeEndByte { get; }
        public TsNodeStartPoint NodeStartPoint { get; }
        public TsNodeEndPoint NodeEndPoint { get; }
        public TsNodeChildCount NodeChildCount { get; }
        public TsNodeChild NodeChild { get; }
        public TsNodeNamedChildCount NodeNamedChildCount { get; }
        public TsNodeNamedChild NodeNamedChild { get; }
        public TsNodeChildByFieldName NodeChildByFieldName { get; }
        public TsNodeFieldNameForChild NodeFieldNameForChild { get; }

        /// <summary>
        /// Calls the grammar's exported function again each time CreateParser runs.
        /// </summary>
        public nint Language() => _language();

        /// <summary>
        /// Only the language function is looked up in the grammar library, under the caller-given
        /// name; every ts_ function comes from the runtime library.
        /// </summary>
        public static NativeTreeSitterApi Load(string runtimeLibraryPath, string parserLibraryPath, string languageFunctionName)
        {
            var runtimeLibrary = NativeLibraryHandle.Load(runtimeLibraryPath);
            var parserLibrary = NativeLibraryHandle.Load(parserLibraryPath);
            return new NativeTreeSitterApi(
                runtimeLibrary,
                parserLibrary,
                Get<TreeSitterLanguage>(parserLibrary, languageFunctionName),
                Get<TsParserNew>(runtimeLibrary, "ts_parser_new"),
                Get<TsParserDelete>(runtimeLibrary, "ts_parser_delete"),
                Get<TsParserSetLanguage>(runtimeLibrary, "ts_parser_set_language"),
                Get<TsParserParseString>(runtimeLibrary, "ts_parser_parse_string"),
                Get<TsTreeRootNode>(runtimeLibrary, "ts_tree_root_node"),
                Get<TsTreeEdit>(runtimeLibrary, "ts_tree_edit"),
                Get<TsTreeGetChangedRanges>(runtimeLibrary, "ts_tree_get_changed_ranges"),
                Get<TsTreeDelete>(runtimeLibrary, "ts_tree_delete"),
                Get<TsNodeType>(runtimeLibrary, "ts_node_type"),
                Get<TsNodeIsNull>(runtimeLibrary, "ts_node_is_null"),
                Get<TsNodeIsNamed>(runtimeLibrary, "ts_node_is_named"),
                Get<TsNodeHasError>(runtimeLibrary, "ts_node_has_error"),
                Get<TsNodeIsError>(runtimeLibrary, "ts_node_is_error"),
                Get<TsNodeIsMissing>(runtimeLibrary, "ts_node_is_missing"),
                Get<TsNodeStartByte>(runtimeLibrary, "ts_node_start_byte"),
                Get<TsNodeEndByte>(runtimeLibrary, "ts_node_end_byte"),
                Get<TsNodeStartPoint>(runtimeLibrary, "ts_node_start_point"),
                Get<TsNodeEndPoint>(runtimeLibrary, "ts_node_end_point"),
                Get<TsNodeChildCount>(runtimeLibrary, "ts_node_child_count"),
                Get<TsNodeChild>(runtimeLibrary, "ts_node_child"),
                Get<TsNodeNamedChildCount>(runtimeLibrary, "ts_node_named_child_count"),
                Get<TsNodeNamedChild>(runtimeLibrary, "ts_node_named_child"),
                Get<TsNodeChildByFieldName>(runtimeLibrary, "ts_node_child_by_field_name"),
                Get<TsNodeFieldNameForChild>(runtimeLibrary, "ts_node_field_name_for_child"));
        }

        /// <summary>
        /// A missing export becomes a MissingMethodException that names the symbol, and a found
        /// export is wrapped in a delegate of type T.
        /// </summary>
        private static T Get<T>(NativeLibraryHandle library, string symbol) where T : Delegate
        {
            if (!NativeLibrary.TryGetExport(library.Handle, symbol, out var address))
            {
                throw new MissingMethodException($"Native symbol not found: {symbol}");
            }

            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        private NativeLibraryHandle RuntimeLibrary => _runtimeLibrary;
        private NativeLibraryHandle ParserLibrary => _parserLibrary;
    }

    /// <summary>
    /// Wraps a handle from NativeLibrary.TryLoad, which resolves the path under the runtime's usual
    /// library search rules.
    /// </summary>
    private sealed class NativeLibraryHandle
    {
        private NativeLibraryHandle(nint handle)
        {
            Handle = handle;
        }

        public nint Handle { get; }

        /// <summary>
        /// Load failure throws DllNotFoundException with the path instead of returning a zero
        /// handle.
        /// </summary>
        public static NativeLibraryHandle Load(string path)
        {
            if (!NativeLibrary.TryLoad(path, out var handle))
            {
                throw new DllNotFoundException($"Could not load native library: {path}");
            }

            return new NativeLibraryHandle(handle);
        }
    }

    /// <summary>
    /// The delegate signatures mirror the C functions. Every bool return is marshalled as one byte
    /// because C bool is one byte; the default four-byte BOOL marshalling would read bytes that the
    /// native function never set.
    /// </summary>
    private delegate nint TreeSitterLanguage();
    private delegate TreeSitterNodeHandle TsNodeChild(TreeSitterNodeHandle node, uint index);
    /// <summary>
    /// The byte array is marshalled as a pointer to its first element for the length of the call,
    /// and the length is passed separately.
    /// </summary>
    private delegate TreeSitterNodeHandle TsNodeChildByFieldName(TreeSitterNodeHandle node, byte[] fieldName, uint fieldNameLength);
    private delegate uint TsNodeChildCount(TreeSitterNodeHandle node);
    private delegate uint TsNodeEndByte(TreeSitterNodeHandle node);
    private delegate TreeSitterPoint TsNodeEndPoint(TreeSitterNodeHandle node);
    private delegate nint TsNodeFieldNameForChild(TreeSitterNodeHandle node, uint childIndex);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsNodeHasError(TreeSitterNodeHandle node);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsNodeIsError(TreeSitterNodeHandle node);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsNodeIsMissing(TreeSitterNodeHandle node);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsNodeIsNamed(TreeSitterNodeHandle node);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsNodeIsNull(TreeSitterNodeHandle node);
    private delegate TreeSitterNodeHandle TsNodeNamedChild(TreeSitterNodeHandle node, uint index);
    private delegate uint TsNodeNamedChildCount(TreeSitterNodeHandle node);
    private delegate uint TsNodeStartByte(TreeSitterNodeHandle node);
    private delegate TreeSitterPoint TsNodeStartPoint(TreeSitterNodeHandle node);
    private delegate nint TsNodeType(TreeSitterNodeHandle node);
    private delegate void TsParserDelete(nint parser);
    private delegate nint TsParserNew();
    /// <summary>
    /// The source is passed the same way, as a pointer plus a separate byte count, so embedded
    /// nulls do not shorten it.
    /// </summary>
    private delegate nint TsParserParseString(nint parser, nint oldTree, byte[] source, uint length);
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TsParserSetLanguage(nint parser, nint language);
    private delegate void TsTreeDelete(nint tree);
    private delegate void TsTreeEdit(nint tree, ref TreeSitterInputEdit edit);
    /// <summary>
    /// The out parameter receives the number of ranges in the returned buffer, which the caller
    /// must free.
    /// </summary>
    private delegate nint TsTreeGetChangedRanges(nint oldTree, nint newTree, out uint length);
    private delegate TreeSitterNodeHandle TsTreeRootNode(nint tree);

}

/// <summary>
/// Mirrors the runtime's node struct field by field (four context words, an id and a tree pointer)
/// and crosses the boundary by value, so field order and types must stay the same. Managed code
/// never reads these fields.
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

/// <summary>
/// Mirrors the runtime's range layout of start point, end point, start byte and end byte, and
/// PtrToStructure depends on this field order.
/// </summary>
internal readonly struct TreeSitterRange
{
    public readonly TreeSitterPoint StartPoint;
    public readonly TreeSitterPoint EndPoint;
    public readonly uint StartByte;
    public readonly uint EndByte;
}
