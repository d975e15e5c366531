/*
 * Turns source text into syntax diagnostics by parsing it with a Tree-sitter grammar. The grammar
 * is loaded from a prebuilt native library, or generated and compiled once from grammar files and
 * cached on disk. The loaded language is built once and shared; each thread gets its own parser
 * from it, and every native call below goes through it. Parse and DiagnosticsForTree walk only the
 * error-bearing branches of a tree and turn each offending node into one message, choosing the
 * wording from the node's type and enclosing constructs. Tree-sitter's UTF-8 byte offsets are
 * mapped back to .NET string offsets for spans and text.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public static class TreeSitterClickHouseSyntaxGate
{
    /// <summary>
    /// Expected under a "docs" folder of the repository root; both the root search and the
    /// generated build read it from there.
    /// </summary>
    private const string GrammarFileName = "grammar.current.clickhouse.js";
    /// <summary>
    /// The exported symbol the language is loaded through; Tree-sitter names it tree_sitter_ plus
    /// the grammar name written into tree-sitter.json below, so the two must stay in step.
    /// </summary>
    private const string LanguageFunctionName = "tree_sitter_zendeto_current_clickhouse_docs";
    /// <summary>
    /// ExecutionAndPublication runs BuildLanguage at most once even when threads race, and with a
    /// factory a thrown exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<TreeSitterNativeLanguage> Language =
        new(BuildLanguage, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// A Tree-sitter parser must not be used by two threads at once, so each thread lazily creates
    /// its own from the shared language.
    /// </summary>
    private static readonly ThreadLocal<nint> Parser = new(CreateParser);

    /// <summary>
    /// Always parses from scratch (no old tree) on the calling thread's parser, and deletes the
    /// tree in finally even if building diagnostics throws.
    /// </summary>
    public static IReadOnlyList<ZendetoDiagnostic> Parse(string source, ZendetoSyntaxDialect? dialect = null)
    {
        var tree = ParseTree(Parser.Value, IntPtr.Zero, source);

        if (tree == IntPtr.Zero)
            throw new InvalidOperationException("Tree-sitter returned no parse tree.");

        try
        {
            return DiagnosticsForTree(tree, source, dialect);
        }
        finally
        {
            DeleteTree(tree);
        }
    }

    /// <summary>
    /// With no dialect given, documents default to ClickHouse, as the diagnostics do.
    /// </summary>
    public static ZendetoTreeSitterLspDocument CreateDocument(string source, ZendetoSyntaxDialect? dialect = null)
    {
        return ZendetoTreeSitterLspDocument.Create(source, dialect ?? ZendetoSyntaxDialect.ClickHouse);
    }

    /// <summary>
    /// Unlike the thread-local parser, this one belongs to the caller, who must release it with
    /// DeleteParser.
    /// </summary>
    internal static nint CreateParserForDocument()
    {
        return CreateParser();
    }

    /// <summary>
    /// A zero oldTree gives a full parse; a non-zero one lets Tree-sitter reuse an earlier tree
    /// that has already been adjusted with EditTree.
    /// </summary>
    internal static nint ParseTree(nint parser, nint oldTree, string source)
    {
        if (parser == IntPtr.Zero)
            throw new InvalidOperationException("Tree-sitter ClickHouse parser was not initialized.");

        return Language.Value.ParseTree(parser, oldTree, source);
    }

    /// <summary>
    /// A zero tree is ignored, so callers may pass a tree that was never created.
    /// </summary>
    internal static void EditTree(nint tree, TreeSitterInputEdit edit)
    {
        if (tree != IntPtr.Zero)
            Language.Value.EditTree(tree, edit);
    }

    internal static void DeleteParser(nint parser)
    {
        if (parser != IntPtr.Zero)
            Language.Value.DeleteParser(parser);
    }

    internal static void DeleteTree(nint tree)
    {
        if (tree != IntPtr.Zero)
            Language.Value.DeleteTree(tree);
    }

    internal static ZendetoTreeSitterNode RootNode(nint tree, string source)
    {
        if (tree == IntPtr.Zero)
            throw new InvalidOperationException("Tree-sitter parse tree is not initialized.");

        // The node keeps both the raw string and a SourceText so it can turn byte ranges into
        // spans later.
        return new ZendetoTreeSitterNode(Language.Value.RootNode(tree), source, SourceText.From(source));
    }

    /// <summary>
    /// As in Tree-sitter, the old tree should have been edited to match the new source first; the
    /// byte ranges are then also turned into character spans of newSource. Either tree being zero
    /// yields no ranges rather than an error.
    /// </summary>
    internal static IReadOnlyList<ZendetoTreeSitterChangedRange> ChangedRanges(
        nint oldTree,
        nint newTree,
        string newSource)
    {
        if (oldTree == IntPtr.Zero || newTree == IntPtr.Zero)
            return Array.Empty<ZendetoTreeSitterChangedRange>();

        var sourceText = SourceText.From(newSource);

        return Language.Value.ChangedRanges(oldTree, newTree)
            .Select(nativeRange => new ZendetoTreeSitterChangedRange(
                nativeRange.StartByte,
                nativeRange.EndByte,
                ToPublicPoint(nativeRange.StartPoint),
                ToPublicPoint(nativeRange.EndPoint),
                SpanForByteRange(newSource, sourceText, nativeRange.StartByte, nativeRange.EndByte)))
            .ToArray();
    }

    /// <summary>
    /// Returns an empty list when the root has no error flag, so a clean tree costs no traversal.
    /// </summary>
    internal static IReadOnlyList<ZendetoDiagnostic> DiagnosticsForTree(nint tree, string source, ZendetoSyntaxDialect? dialect = null)
    {
        var root = Language.Value.RootNode(tree);

        if (!NodeHasError(root))
            return Array.Empty<ZendetoDiagnostic>();

        var sourceText = SourceText.From(source);
        var diagnostics = new List<ZendetoDiagnostic>();
        CollectSyntaxDiagnostics(root, null, new List<TreeSitterNodeHandle>(), source, sourceText, diagnostics, dialect ?? ZendetoSyntaxDialect.ClickHouse);

        // The root says an error exists but no node was reported; one diagnostic over the whole
        // root is added so the error is never dropped.
        if (diagnostics.Count == 0)
            diagnostics.Add(SyntaxDiagnosticForNode(root, null, Array.Empty<TreeSitterNodeHandle>(), source, sourceText, dialect ?? ZendetoSyntaxDialect.ClickHouse));

        // Two paths can report the same node; keying on start, end and message keeps the first of
        // each, then orders by start and end offset.
        return diagnostics
            .GroupBy(diagnostic => $"{diagnostic.Span.Start.Offset}:{diagnostic.Span.End.Offset}:{diagnostic.Message}", StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(diagnostic => diagnostic.Span.Start.Offset)
            .ThenBy(diagnostic => diagnostic.Span.End.Offset)
            .ToArray();
    }

    /// <summary>
    /// This and the following node accessors forward to the native language, so the first call to
    /// any of them also triggers BuildLanguage.
    /// </summary>
    internal static string NodeType(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeType(node);
    }

    internal static bool NodeIsNull(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeIsNull(node);
    }

    internal static bool NodeIsNamed(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeIsNamed(node);
    }

    internal static bool NodeHasError(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeHasError(node);
    }

    internal static bool NodeIsError(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeIsError(node);
    }

    internal static bool NodeIsMissing(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeIsMissing(node);
    }

    internal static uint NodeStartByte(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeStartByte(node);
    }

    internal static uint NodeEndByte(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeEndByte(node);
    }

    internal static TreeSitterPoint NodeStartPoint(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeStartPoint(node);
    }

    internal static TreeSitterPoint NodeEndPoint(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeEndPoint(node);
    }

    internal static uint NodeChildCount(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeChildCount(node);
    }

    internal static TreeSitterNodeHandle NodeChild(TreeSitterNodeHandle node, uint index)
    {
        return Language.Value.NodeChild(node, index);
    }

    internal static uint NodeNamedChildCount(TreeSitterNodeHandle node)
    {
        return Language.Value.NodeNamedChildCount(node);
    }

    internal static TreeSitterNodeHandle NodeNamedChild(TreeSitterNodeHandle node, uint index)
    {
        return Language.Value.NodeNamedChild(node, index);
    }

    internal static TreeSitterNodeHandle NodeChildByFieldName(TreeSitterNodeHandle node, string fieldName)
    {
        return Language.Value.NodeChildByFieldName(node, fieldName);
    }

    internal static string? NodeFieldNameForChild(TreeSitterNodeHandle node, uint childIndex)
    {
        return Language.Value.NodeFieldNameForChild(node, childIndex);
    }

    /// <summary>
    /// Copies row and column into the public point type, unchanged.
    /// </summary>
    internal static ZendetoTreeSitterPoint ToPublicPoint(TreeSitterPoint point)
    {
        return new ZendetoTreeSitterPoint(point.Row, point.Column);
    }

    /// <summary>
    /// Math.Max turns an end before the start into a zero-length span at the start instead of a
    /// negative length.
    /// </summary>
    internal static SourceSpan SpanForByteRange(string source, SourceText sourceText, uint startByte, uint endByte)
    {
        var start = CharOffsetForByteOffset(source, startByte);
        var end = CharOffsetForByteOffset(source, Math.Max(startByte, endByte));
        return sourceText.GetSpan(start, end - start);
    }

    /// <summary>
    /// Uses the same byte-to-char mapping and clamp as SpanForByteRange, so the text matches the
    /// span exactly.
    /// </summary>
    internal static string TextForByteRange(string source, uint startByte, uint endByte)
    {
        var start = CharOffsetForByteOffset(source, startByte);
        var end = CharOffsetForByteOffset(source, Math.Max(startByte, endByte));
        return source[start..end];
    }

    /// <summary>
    /// Depth-first walk that follows only children carrying errors; ancestors is one shared stack,
    /// pushed before and popped after the recursion, so each call sees exactly its enclosing nodes.
    /// </summary>
    private static void CollectSyntaxDiagnostics(
        TreeSitterNodeHandle node,
        TreeSitterNodeHandle? parent,
        List<TreeSitterNodeHandle> ancestors,
        string source,
        SourceText sourceText,
        List<ZendetoDiagnostic> diagnostics,
        ZendetoSyntaxDialect dialect)
    {
        // Children are screened first because the has-error case below needs to know whether any
        // child accounts for the error.
        var errorChildren = new List<TreeSitterNodeHandle>();
        var childCount = NodeChildCount(node);

        for (uint index = 0; index < childCount; index++)
        {
            var child = NodeChild(node, index);
            if (NodeIsNull(child))
                continue;

            if (NodeHasError(child) || NodeIsError(child) || NodeIsMissing(child))
                errorChildren.Add(child);
        }

        // A missing or error node is reported as a whole and its subtree is not searched further.
        if (NodeIsMissing(node) || NodeIsError(node))
        {
            diagnostics.Add(SyntaxDiagnosticForNode(node, parent, ancestors, source, sourceText, dialect));
            return;
        }

        // The error flag is set but no child explains it, so this node is the narrowest place to
        // report.
        if (NodeHasError(node) && errorChildren.Count == 0)
        {
            diagnostics.Add(SyntaxDiagnosticForNode(node, parent, ancestors, source, sourceText, dialect));
            return;
        }

        ancestors.Add(node);

        foreach (var child in errorChildren)
            CollectSyntaxDiagnostics(child, node, ancestors, source, sourceText, diagnostics, dialect);

        ancestors.RemoveAt(ancestors.Count - 1);
    }

    /// <summary>
    /// The node's trimmed source text is first checked against steps from other dialects; only when
    /// none matches is a general parse message built.
    /// </summary>
    private static ZendetoDiagnostic SyntaxDiagnosticForNode(
        TreeSitterNodeHandle node,
        TreeSitterNodeHandle? parent,
        IReadOnlyList<TreeSitterNodeHandle> ancestors,
        string source,
        SourceText sourceText,
        ZendetoSyntaxDialect dialect)
    {
        var statementText = TextForByteRange(source, NodeStartByte(node), NodeEndByte(node)).Trim();
        var unsupportedDialectMessage = UnsupportedDialectSyntaxMessage(statementText, dialect.DisplayName);
        var message = unsupportedDialectMessage ?? SyntaxMessageForNode(node, parent, ancestors, source);

        // The code tells the two kinds apart: a generic parse-error code, or the dialect's
        // unsupported-feature code when a foreign step was recognised.
        return new ZendetoDiagnostic(
            unsupportedDialectMessage == null ? "ZENDETO_PARSE_ERROR" : dialect.UnsupportedFeatureCode,
            DiagnosticSeverity.Error,
            message,
            SpanForByteRange(source, sourceText, NodeStartByte(node), NodeEndByte(node)));
    }

    /// <summary>
    /// Recognises a leading query step name that belongs to another dialect. For example
    /// ".asofJoin(t)" yields "asofJoin", which maps to a dialect name, and the message names that
    /// dialect and target; any unlisted name returns null.
    /// </summary>
    private static string? UnsupportedDialectSyntaxMessage(string trimmed, string target)
    {
        var methodName = LeadingMethodName(trimmed);
        if (methodName == null)
            return null;

        var dialect = methodName switch
        {
            "asofJoin" or
            "leftAsofJoin" or
            "insertByName" or
            "unionByName" or
            "unionAllByName" => "DuckDB",
            "tableSample" or
            "forJsonPath" or
            "forJsonAuto" or
            "tableSampleSystem" => "SQL Server",
            "outerApply" => "SQL Server/Oracle",
            _ => null
        };

        return dialect == null
            ? null
            : $"'.{methodName}' is {dialect}-specific syntax and is not supported by {target}.";
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, ending in a generic message.
    /// </summary>
    private static string SyntaxMessageForNode(
        TreeSitterNodeHandle node,
        TreeSitterNodeHandle? parent,
        IReadOnlyList<TreeSitterNodeHandle> ancestors,
        string source)
    {
        var type = NodeType(node);
        var parentType = parent is { } nonNullParent ? NodeType(nonNullParent) : "";

        // A missing node's type is the token Tree-sitter inserted, such as ")" or "}".
        if (NodeIsMissing(node))
        {
            var expected = FriendlyExpected(type);

            // Order matters: a missing ')' with both a select_step and a call_stmt ancestor gets
            // the select(...) message.
            if (expected == ")" && HasAncestor(ancestors, "select_step"))
                return "Expected ')' to close select(...).";
            if (expected == ")" && HasAncestor(ancestors, "call_stmt"))
                return "Expected ')' to close call arguments.";
            if (expected == "}" && HasAncestor(ancestors, "procedure_block"))
                return "Expected '}' to close procedure block.";
            if (expected == "}" && HasAncestor(ancestors, "with_block"))
                return "Expected '}' to close with block.";

            // Falls back to the innermost known construct, e.g. "Expected ']' in where(...)." or
            // just "Expected ']'." when none is known.
            var context = MostSpecificContext(parentType, ancestors);
            return string.IsNullOrWhiteSpace(context)
                ? $"Expected '{expected}'."
                : $"Expected '{expected}' in {context}.";
        }

        var trimmed = TextForByteRange(source, NodeStartByte(node), NodeEndByte(node)).Trim();

        // A lone dot means a step was started but not named.
        if (trimmed == ".")
            return "Expected query step name after '.'.";

        var methodName = LeadingMethodName(trimmed);
        // ContainsWord matches "on" only as a whole word, so ".leftJoin json" still gets this
        // message while ".leftJoin t on t.id = x" does not.
        if ((methodName is "innerJoin" or "leftJoin" or "rightJoin" or "fullJoin") &&
            !ContainsWord(trimmed, "on"))
        {
            return $"Join step '.{methodName}' expects '<source> on <predicate>'.";
        }

        if (trimmed.StartsWith("view ", StringComparison.Ordinal) ||
            trimmed.StartsWith("materialized view ", StringComparison.Ordinal))
        {
            // The first identifier in document order is taken as the view name.
            var identifiers = IdentifierTexts(node, source).ToArray();
            if (identifiers.Length != 0)
                return $"Expected '=' after view name '{identifiers[0]}'.";
        }

        if (parentType == "inline_table_type" || HasAncestor(ancestors, "inline_table_type"))
        {
            // The last identifier is taken as the column name, since the type after it is what
            // failed.
            var columnName = IdentifierTexts(node, source).LastOrDefault();
            if (!string.IsNullOrWhiteSpace(columnName))
                return $"Expected ': <type>' after column name '{columnName}'.";
        }

        // A braced list using " as " with at least two identifiers is taken to be an import
        // written in the wrong alias form.
        if (trimmed.StartsWith("{", StringComparison.Ordinal) &&
            trimmed.Contains(" as ", StringComparison.Ordinal) &&
            IdentifierTexts(node, source).Count() >= 2)
        {
            return "Import aliases use 'exported -> local'.";
        }

        if (trimmed.Contains("<[", StringComparison.Ordinal))
            return "Multi-row relation literal rows must match the header column count.";

        return "Unexpected ZendeTo syntax.";
    }

    /// <summary>
    /// Removes surrounding double quotes, so a type written "\")\"" becomes ")"; any other type
    /// passes through with quotes trimmed.
    /// </summary>
    private static string FriendlyExpected(string type)
    {
        return type.Trim('"') switch
        {
            ")" => ")",
            "}" => "}",
            "]" => "]",
            _ => type.Trim('"')
        };
    }

    /// <summary>
    /// Matches by exact node type anywhere in the stack, not only the nearest ancestor.
    /// </summary>
    private static bool HasAncestor(IReadOnlyList<TreeSitterNodeHandle> ancestors, string type)
    {
        return ancestors.Any(ancestor => NodeType(ancestor) == type);
    }

    /// <summary>
    /// Walks ancestors innermost first and takes the first known construct, else keeps parentType.
    /// For example, with ancestors select_step then where_step, the result is "where(...)"; a type
    /// with no mapping gives an empty string.
    /// </summary>
    private static string MostSpecificContext(string parentType, IReadOnlyList<TreeSitterNodeHandle> ancestors)
    {
        var context = parentType;

        foreach (var ancestor in ancestors.Reverse())
        {
            var type = NodeType(ancestor);
            if (type is "select_step" or
                "where_step" or
                "with_block" or
                "join_step" or
                "view_def" or
                "procedure_block" or
                "inline_table_type")
            {
                context = type;
                break;
            }
        }

        return context switch
        {
            "select_step" => "select(...)",
            "where_step" => "where(...)",
            "join_step" => "join step",
            "view_def" => "view declaration",
            "procedure_block" => "procedure block",
            "inline_table_type" => "table column list",
            "with_block" => "with block",
            _ => ""
        };
    }

    /// <summary>
    /// Pre-order and lazy: a node's own identifier comes before those of its descendants, so the
    /// results are in source order.
    /// </summary>
    private static IEnumerable<string> IdentifierTexts(TreeSitterNodeHandle node, string source)
    {
        if (NodeType(node) == "identifier")
            yield return TextForByteRange(source, NodeStartByte(node), NodeEndByte(node));

        foreach (var child in Children(node))
            foreach (var text in IdentifierTexts(child, source))
                yield return text;
    }

    /// <summary>
    /// Null child handles are skipped so callers never receive them.
    /// </summary>
    private static IEnumerable<TreeSitterNodeHandle> Children(TreeSitterNodeHandle node)
    {
        var childCount = NodeChildCount(node);

        for (uint index = 0; index < childCount; index++)
        {
            var child = NodeChild(node, index);
            if (NodeIsNull(child))
                continue;

            yield return child;
        }
    }

    /// <summary>
    /// Skips leading whitespace and at most one dot, then reads one identifier. For "
    /// .leftJoin(x)" it returns "leftJoin"; for "..x" or "1abc" it returns null.
    /// </summary>
    private static string? LeadingMethodName(string trimmed)
    {
        var index = 0;

        while (index < trimmed.Length && char.IsWhiteSpace(trimmed[index]))
            index++;

        if (index < trimmed.Length && trimmed[index] == '.')
            index++;

        if (index >= trimmed.Length || !IsIdentifierStart(trimmed[index]))
            return null;

        var start = index;
        index++;

        while (index < trimmed.Length && IsIdentifierPart(trimmed[index]))
            index++;

        return trimmed[start..index];
    }

    /// <summary>
    /// Digits may not start an identifier; IsIdentifierPart adds them for later characters.
    /// </summary>
    private static bool IsIdentifierStart(char character)
    {
        return char.IsLetter(character) || character == '_';
    }

    private static bool IsIdentifierPart(char character)
    {
        return IsIdentifierStart(character) || char.IsDigit(character);
    }

    /// <summary>
    /// Ordinal search that accepts a match only when the characters on both sides are not
    /// identifier characters. In "json on x", the "on" inside "json" is rejected and the search
    /// resumes after it, finding the standalone "on".
    /// </summary>
    private static bool ContainsWord(string text, string word)
    {
        var index = 0;

        while (true)
        {
            var found = text.IndexOf(word, index, StringComparison.Ordinal);
            if (found < 0)
                return false;

            var beforeOk = found == 0 || !IsIdentifierPart(text[found - 1]);
            var afterIndex = found + word.Length;
            var afterOk = afterIndex >= text.Length || !IsIdentifierPart(text[afterIndex]);

            if (beforeOk && afterOk)
                return true;

            // Resuming past the whole match guarantees the loop advances and ends.
            index = found + word.Length;
        }
    }

    /// <summary>
    /// Walks characters while adding up their UTF-8 byte lengths, treating a surrogate pair as one
    /// 4-byte unit. For "é1" and byte offset 2, 'é' takes 2 bytes, giving character offset 1.
    /// </summary>
    private static int CharOffsetForByteOffset(string source, uint byteOffset)
    {
        uint currentByteOffset = 0;
        var charOffset = 0;

        while (charOffset < source.Length && currentByteOffset < byteOffset)
        {
            var charLength = char.IsHighSurrogate(source[charOffset]) &&
                             charOffset + 1 < source.Length &&
                             char.IsLowSurrogate(source[charOffset + 1])
                ? 2
                : 1;
            var byteLength = (uint)System.Text.Encoding.UTF8.GetByteCount(source.AsSpan(charOffset, charLength));

            // An offset that falls inside a multi-byte character rounds down to that character's
            // start rather than splitting it.
            if (currentByteOffset + byteLength > byteOffset)
                break;

            currentByteOffset += byteLength;
            charOffset += charLength;
        }

        // A byte offset beyond the text yields source.Length.
        return charOffset;
    }

    /// <summary>
    /// Goes through Language.Value, so the first parser on any thread also triggers the one-time
    /// language build.
    /// </summary>
    private static nint CreateParser()
    {
        return Language.Value.CreateParser();
    }

    /// <summary>
    /// The environment variable ZENDETO_TREE_SITTER_PARSER_LIBRARY skips grammar generation and
    /// compilation entirely. When it is set, the file must already exist.
    /// </summary>
    private static TreeSitterNativeLanguage BuildLanguage()
    {
        var configuredLibrary = Environment.GetEnvironmentVariable("ZENDETO_TREE_SITTER_PARSER_LIBRARY");
        if (!string.IsNullOrWhiteSpace(configuredLibrary))
        {
            var parserLibrary = Path.GetFullPath(configuredLibrary);

            if (!File.Exists(parserLibrary))
                throw new FileNotFoundException("Configured Tree-sitter parser library does not exist.", parserLibrary);

            return TreeSitterNativeLanguage.Load(
                LocateTreeSitterRuntimeLibrary(),
                parserLibrary,
                LanguageFunctionName,
                "ZendeTo ClickHouse");
        }

        // Without the override, the grammar files are found on disk and compiled, or reused from
        // an earlier build.
        var repoRoot = LocateRepoRoot();
        var generated = BuildGeneratedParser(repoRoot);

        return TreeSitterNativeLanguage.Load(
            generated.RuntimeLibraryPath,
            generated.ParserLibraryPath,
            LanguageFunctionName,
            "ZendeTo ClickHouse");
    }

    private static string LocateRepoRoot()
    {
        // The override is returned as a full path without checking that the grammar files exist
        // there.
        var configured = Environment.GetEnvironmentVariable("ZENDETO_TREE_SITTER_GRAMMAR_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(configured);

        // Searches upward from the working directory first, then from the application's base
        // directory, for a folder holding both grammar files.
        foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                var grammar = Path.Combine(directory.FullName, "docs", GrammarFileName);
                var dialectGrammar = Path.Combine(directory.FullName, "docs", "tree-sitter", "current_grammar.js");

                if (File.Exists(grammar) && File.Exists(dialectGrammar))
                    return directory.FullName;
            }
        }

        throw new DirectoryNotFoundException(
            "Could not locate docs/grammar.current.clickhouse.js. Set ZENDETO_TREE_SITTER_GRAMMAR_ROOT to the repository root.");
    }

    private static GeneratedTreeSitterParser BuildGeneratedParser(string repoRoot)
    {
        var grammarPath = Path.Combine(repoRoot, "docs", GrammarFileName);
        var dialectPath = Path.Combine(repoRoot, "docs", "tree-sitter", "current_grammar.js");
        // Both grammar texts plus a fixed suffix are hashed, so editing either file, or the
        // suffix, gives a new cache folder and forces a rebuild.
        var sourceHash = StableHash(File.ReadAllText(grammarPath) + "\n" + File.ReadAllText(dialectPath) + "\nsyntax-gate-v1");
        var buildRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "zendeto-clickhouse-native-tree-sitter", sourceHash);
        var parserLibraryPath = Path.Combine(buildRoot, NativeLibraryName());
        var runtimeLibraryPath = LocateTreeSitterRuntimeLibrary();

        // The compiled library is written last, so its presence marks a finished build that can be
        // reused.
        if (File.Exists(parserLibraryPath))
            return new GeneratedTreeSitterParser(parserLibraryPath, runtimeLibraryPath);

        // A folder without the library is left over from an unfinished build and is cleared before
        // starting again.
        if (Directory.Exists(buildRoot))
            Directory.Delete(buildRoot, recursive: true);

        Directory.CreateDirectory(buildRoot);
        Directory.CreateDirectory(Path.Combine(buildRoot, "tree-sitter"));
        // The dialect grammar is copied to the same relative place beside the main grammar as it
        // had under docs.
        File.Copy(grammarPath, Path.Combine(buildRoot, "grammar.js"), overwrite: true);
        File.Copy(dialectPath, Path.Combine(buildRoot, "tree-sitter", "current_grammar.js"), overwrite: true);
        File.WriteAllText(Path.Combine(buildRoot, "tree-sitter.json"), """
            {
              "grammars": [
                {
                  "name": "zendeto_current_clickhouse_docs",
                  "scope": "source.zendeto",
                  "path": ".",
                  "file-types": ["zendeto"]
                }
              ],
              "metadata": {
                "version": "0.1.0",
                "license": "UNLICENSED",
                "description": "ZendeTo ClickHouse syntax gate grammar"
              }
            }
            """);

        // tree-sitter generate writes src/parser.c (and scanner.c if the grammar has one) into
        // buildRoot, which CompileNativeParser then compiles.
        Run("tree-sitter", ["generate"], buildRoot);
        CompileNativeParser(buildRoot, parserLibraryPath);

        return new GeneratedTreeSitterParser(parserLibraryPath, runtimeLibraryPath);
    }

    internal static void CompileNativeParser(string buildRoot, string libraryPath)
    {
        // parser.c is required; scanner.c is compiled only when generation produced it.
        var srcDir = Path.Combine(buildRoot, "src");
        var parserSource = Path.Combine(srcDir, "parser.c");
        var scannerSource = Path.Combine(srcDir, "scanner.c");
        var sources = new List<string> { parserSource };

        if (File.Exists(scannerSource))
            sources.Add(scannerSource);

        foreach (var source in sources)
        {
            if (!File.Exists(source))
                throw new FileNotFoundException($"Tree-sitter did not generate {source}.", source);
        }

        var cc = new List<string>();

        // The only difference between the two platforms is the shared-library flag; any other
        // platform throws before cc is run.
        if (OperatingSystem.IsMacOS())
            cc.AddRange(["-dynamiclib", "-O3", "-fPIC"]);
        else if (OperatingSystem.IsLinux())
            cc.AddRange(["-shared", "-O3", "-fPIC"]);
        else
            throw new PlatformNotSupportedException("The generated Tree-sitter syntax gate currently builds with cc on macOS/Linux.");

        cc.AddRange(["-I", srcDir, "-o", libraryPath]);
        cc.AddRange(sources);

        Run("cc", cc, buildRoot);
    }

    /// <summary>
    /// Picks the platform's shared-library naming; platforms other than macOS and Linux get a .dll
    /// name.
    /// </summary>
    private static string NativeLibraryName()
    {
        if (OperatingSystem.IsMacOS())
            return "libtree-sitter-zendeto-current-clickhouse-docs.dylib";

        if (OperatingSystem.IsLinux())
            return "libtree-sitter-zendeto-current-clickhouse-docs.so";

        return "tree-sitter-zendeto-current-clickhouse-docs.dll";
    }

    internal static string LocateTreeSitterRuntimeLibrary()
    {
        // The override is returned as given, without checking the file exists.
        var configured = Environment.GetEnvironmentVariable("ZENDETO_TREE_SITTER_RUNTIME_LIBRARY");
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        var candidates = OperatingSystem.IsMacOS()
            ? new[]
            {
                "/opt/homebrew/opt/tree-sitter/lib/libtree-sitter.dylib",
                "/usr/local/opt/tree-sitter/lib/libtree-sitter.dylib",
                "libtree-sitter.dylib"
            }
            : OperatingSystem.IsLinux()
                ? new[] { "libtree-sitter.so" }
                : Array.Empty<string>();

        foreach (var candidate in candidates)
        {
            // Absolute paths are used only if they exist; a bare file name is returned as is for
            // the native loader to resolve, so on Linux the first candidate is always returned.
            if (!Path.IsPathRooted(candidate) || File.Exists(candidate))
                return candidate;
        }

        // Reached only when no candidate applies, as on platforms other than macOS and Linux, or
        // when no macOS candidate qualifies.
        throw new FileNotFoundException(
            "Could not locate libtree-sitter. Set ZENDETO_TREE_SITTER_RUNTIME_LIBRARY to the runtime library path.");
    }

    internal static void Run(string fileName, IReadOnlyList<string> arguments, string workingDirectory)
    {
        // ArgumentList passes each argument separately, so paths containing spaces need no
        // quoting.
        var startInfo = new System.Diagnostics.ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Could not start {fileName}.");
        // Both redirected streams are read to the end before WaitForExit, so their text can be
        // included in the exception on a non-zero exit. Stderr is read concurrently, so neither
        // pipe can fill and block the child while the other is drained.
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            // A non-zero exit becomes an exception carrying the command line and both captured
            // outputs.
            throw new InvalidOperationException(
                $"{fileName} {string.Join(" ", arguments)} failed with exit code {process.ExitCode}.\nSTDOUT:\n{stdout}\nSTDERR:\n{stderr}");
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes gives the same value in every process, unlike string.GetHashCode;
    /// the lowercase hex is cut to its first 16 characters (64 bits) to keep folder names short.
    /// </summary>
    internal static string StableHash(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// The two native libraries TreeSitterNativeLanguage.Load needs: the generated grammar and the
    /// Tree-sitter runtime.
    /// </summary>
    private readonly record struct GeneratedTreeSitterParser(
        string ParserLibraryPath,
        string RuntimeLibraryPath);

}
