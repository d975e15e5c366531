/*
 * Turns SQL text into a list of top-level statements, each with a kind, source span, extracted
 * metadata and a flag for certain clauses, plus syntax diagnostics, by walking a tree built by a
 * native tree-sitter grammar. The grammar library is loaded once per process, either from a
 * configured path or by generating and compiling the vendored grammar into a per-user cache, and
 * each thread gets its own native parser. Parse builds a tree, reads everything it needs from it
 * into managed strings and records, then frees the tree. Most extractors share a small set of tree
 * helpers that find direct children or descendants by node type and slice text by byte range from
 * the original source. The static language and parser are shared by every instance, whatever
 * dialect name it was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// One parser over the vendored SQL grammar for both dialects; <paramref name="dialectName"/> only names
/// the dialect in messages (PostgreSqlTreeSitterSqlParser passes "PostgreSQL").
/// </summary>
internal class ClickHouseTreeSitterSqlParser(string dialectName = "ClickHouse")
{
    /// <summary>
    /// Symbol name passed to TreeSitterNativeLanguage.Load, which looks it up in the parser library
    /// to obtain the grammar.
    /// </summary>
    private const string LanguageFunctionName = "tree_sitter_sql";
    /// <summary>
    /// Code put on every syntax diagnostic built here; the false-positive filter also uses it to
    /// recognise its own diagnostics.
    /// </summary>
    private const string SyntaxDiagnosticCode = "ZENDETO_PARSE_ERROR";
    /// <summary>
    /// Static, so the grammar is loaded or built once per process and shared by every dialect
    /// instance. ExecutionAndPublication lets only one thread run BuildLanguage, which may generate
    /// and compile a library. If BuildLanguage throws, Lazy caches that exception and rethrows it
    /// on later accesses.
    /// </summary>
    private static readonly Lazy<TreeSitterNativeLanguage> Language = new(BuildLanguage, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Each thread lazily creates its own native parser from the shared language, so concurrent
    /// Parse calls on different threads never share one parser handle.
    /// </summary>
    private static readonly ThreadLocal<nint> Parser = new(() => Language.Value.CreateParser());

    /// <summary>
    /// Parses the whole input in one call and returns the statement list, a SqlDocument of raw
    /// statements in the same order, and the diagnostics. A zero tree handle from ParseTree is
    /// treated as failure and throws before anything is read.
    /// </summary>
    public SqlDialectParseResult Parse(string sql)
    {
        var language = Language.Value;
        var tree = language.ParseTree(Parser.Value, nint.Zero, sql);
        if (tree == nint.Zero)
        {
            throw new InvalidOperationException($"Tree-sitter returned no {dialectName} SQL parse tree.");
        }
        try
        {
            // Built once and reused so every span in this parse is mapped from byte offsets
            // against the same text.
            var sourceText = SourceText.From(sql);
            var root = language.RootNode(tree);
            var diagnostics = DiagnosticsForTree(language, root, sql, sourceText);
            // ToArray forces the lazy TopLevelStatements iterator to run now; without it, the
            // nodes would be read after the finally block had already deleted the tree.
            var statements = TopLevelStatements(language, root, sql, sourceText).ToArray();
            return new SqlDialectParseResult(
                new SqlDocument(statements.Select(static statement => statement.Statement).ToArray()),
                statements,
                diagnostics);
        }
        finally
        {
            // Frees the native tree even when extraction throws. Node handles from this tree must
            // not be used after this point, which is why every result is built from copied strings
            // first.
            language.DeleteTree(tree);
        }
    }

    /// <summary>
    /// Returns false at once for null, empty or whitespace input without touching the parser.
    /// Otherwise it needs at least one statement and no error diagnostics; any exception from Parse
    /// is not caught here.
    /// </summary>
    public bool LooksLikeNativeSql(string source) =>
        !string.IsNullOrWhiteSpace(source) &&
        Parse(source) is { Statements.Count: > 0, HasErrors: false };

    /// <summary>
    /// Yields one entry per named child of the root whose type is statement, block or transaction,
    /// or which is an error node, so unparseable text still surfaces as a statement. Other root
    /// children are skipped. Statement text is normalised, and a child whose text becomes blank,
    /// such as a lone semicolon, yields nothing. The span covers the node's full byte range, not
    /// the trimmed text.
    /// </summary>
    private static IEnumerable<SqlDialectParsedStatement> TopLevelStatements(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle root,
        string source,
        SourceText sourceText)
    {
        foreach (var child in NamedChildren(language, root))
        {
            var type = language.NodeType(child);
            if (type is "statement" or "block" or "transaction" || language.NodeIsError(child))
            {
                // Example: node text "  SELECT 1 ; " trims to "SELECT 1 ;", drops the trailing ';'
                // to "SELECT 1 ", then trims to "SELECT 1".
                var statement = NormalizeStatementText(TextForNode(language, child, source));
                if (!string.IsNullOrWhiteSpace(statement))
                {
                    // The kind is picked from both the subtree and the normalised text, and it
                    // then selects which metadata extractor runs.
                    var nodeKind = ClassifyStatementKind(language, child, statement);
                    yield return new SqlDialectParsedStatement(
                        new SqlRawStatement(statement),
                        nodeKind,
                        statement,
                        TreeSitterClickHouseSyntaxGate.SpanForByteRange(source, sourceText, language.NodeStartByte(child), language.NodeEndByte(child)))
                    {
                        Metadata = ExtractStatementMetadata(language, child, nodeKind, source),
                        HasClickHouseOnlyClause = HasClickHouseOnlyClause(language, child),
                    };
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty array without walking the tree when the root reports no error. Otherwise it
    /// collects diagnostics recursively, and if the walk finds none it falls back to a single
    /// diagnostic over the whole root. Results then go through the CREATE FUNCTION terminator
    /// filter, are de-duplicated by start offset, end offset and message, keeping the first, and
    /// are sorted by start and then end offset.
    /// </summary>
    private IReadOnlyList<ZendetoDiagnostic> DiagnosticsForTree(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle root,
        string source,
        SourceText sourceText)
    {
        if (!language.NodeHasError(root))
        {
            return Array.Empty<ZendetoDiagnostic>();
        }
        var diagnostics = new List<ZendetoDiagnostic>();
        CollectSyntaxDiagnostics(language, root, source, sourceText, diagnostics);
        if (diagnostics.Count == 0)
        {
            diagnostics.Add(SyntaxDiagnostic(language, root, source, sourceText));
        }
        // Two error nodes with the same span and message, for example one reached both as an error
        // and as a missing child, collapse into one entry.
        return diagnostics
            .Where(diagnostic => !IsSqlLanguageFunctionReturnTerminatorFalsePositive(diagnostic, source))
            .GroupBy(diagnostic => $"{diagnostic.Span.Start.Offset}:{diagnostic.Span.End.Offset}:{diagnostic.Message}", StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(diagnostic => diagnostic.Span.Start.Offset)
            .ThenBy(diagnostic => diagnostic.Span.End.Offset)
            .ToArray();
    }

    /// <summary>
    /// Reports an error or missing node as a whole and does not descend into it. For any other node
    /// it keeps only the children that are, or contain, an error. A node flagged as having an error
    /// but with no such child is reported itself, so every error flag on the path yields at least
    /// one diagnostic.
    /// </summary>
    private void CollectSyntaxDiagnostics(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string source,
        SourceText sourceText,
        List<ZendetoDiagnostic> diagnostics)
    {
        if (language.NodeIsError(node) || language.NodeIsMissing(node))
        {
            diagnostics.Add(SyntaxDiagnostic(language, node, source, sourceText));
            return;
        }
        // Uses Children rather than NamedChildren so missing anonymous tokens, such as an absent
        // ';', are reached as well.
        var errorChildren = Children(language, node).Where(child => language.NodeHasError(child) || language.NodeIsError(child) || language.NodeIsMissing(child)).ToArray();
        if (language.NodeHasError(node) && errorChildren.Length == 0)
        {
            diagnostics.Add(SyntaxDiagnostic(language, node, source, sourceText));
            return;
        }
        foreach (var child in errorChildren)
        {
            CollectSyntaxDiagnostics(language, child, source, sourceText, diagnostics);
        }
    }

    /// <summary>
    /// A missing node gives "Expected X", where X is its node type with surrounding double quotes
    /// stripped; any other node gives a generic message. The span is mapped from the node's byte
    /// range.
    /// </summary>
    private ZendetoDiagnostic SyntaxDiagnostic(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string source,
        SourceText sourceText)
    {
        var span = TreeSitterClickHouseSyntaxGate.SpanForByteRange(
            source,
            sourceText,
            language.NodeStartByte(node),
            language.NodeEndByte(node));
        // Example: a missing ';' token gives "Expected ; in ClickHouse SQL.", the exact text the
        // false-positive check compares against.
        var message = language.NodeIsMissing(node)
            ? $"Expected {language.NodeType(node).Trim('"')} in {dialectName} SQL."
            : $"Unexpected {dialectName} SQL syntax.";
        return new ZendetoDiagnostic(SyntaxDiagnosticCode, DiagnosticSeverity.Error, message, span);
    }

    /// <summary>
    /// Returns true for an "Expected ;" diagnostic that sits right after a semicolon already
    /// present in a CREATE FUNCTION ... RETURN body. Example: in "CREATE FUNCTION f() RETURNS int
    /// RETURN 1;" a missing ';' reported just past the last ';' finds ';' as the preceding
    /// non-space character. The fragment from "CREATE" contains FUNCTION and RETURN as whole words
    /// and no PROCEDURE, so it is dropped.
    /// </summary>
    private bool IsSqlLanguageFunctionReturnTerminatorFalsePositive(ZendetoDiagnostic diagnostic, string source)
    {
        if (diagnostic.Code != SyntaxDiagnosticCode)
        {
            return false;
        }
        // The message is built from the dialect name, so the comparison matches the exact text
        // SyntaxDiagnostic produces for this instance.
        if (!diagnostic.Message.Equals($"Expected ; in {dialectName} SQL.", StringComparison.Ordinal))
        {
            return false;
        }
        var terminatorOffset = diagnostic.Span.Start.Offset;
        // Offset 0 has no preceding character to inspect. Offsets past the end are rejected so the
        // slices below stay in range; an offset equal to the length, meaning end of input, is
        // allowed.
        if (terminatorOffset <= 0 || terminatorOffset > source.Length)
        {
            return false;
        }

        // Walks back over whitespace, so "RETURN 1;  " with the diagnostic after the spaces still
        // finds the ';'.
        var precedingOffset = terminatorOffset - 1;
        while (precedingOffset >= 0 && char.IsWhiteSpace(source[precedingOffset]))
        {
            precedingOffset--;
        }
        if (precedingOffset < 0 || source[precedingOffset] != ';')
        {
            return false;
        }

        // A case-insensitive substring search for the last "CREATE" before the diagnostic. It is
        // not word-bounded, so it only marks where the fragment starts.
        var fragmentStart = source[..terminatorOffset].LastIndexOf("CREATE", StringComparison.OrdinalIgnoreCase);
        if (fragmentStart < 0)
        {
            return false;
        }
        var fragment = source[fragmentStart..terminatorOffset];
        return ContainsKeyword(fragment, "FUNCTION") &&
               ContainsKeyword(fragment, "RETURN") &&
               !ContainsKeyword(fragment, "PROCEDURE");
    }

    /// <summary>
    /// Case-insensitive whole-word search. A hit counts only if the characters on both sides are
    /// not identifier characters. Example: "RETURNS" does not match RETURN because 'S' follows, and
    /// "my_function" does not match FUNCTION because '_' precedes. After a rejected hit the search
    /// resumes at that hit's end.
    /// </summary>
    private static bool ContainsKeyword(string text, string keyword)
    {
        var index = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var end = index + keyword.Length;
            var beforeWordBoundary = index == 0 || !IsSqlIdentifierPart(text[index - 1]);
            var afterWordBoundary = end == text.Length || !IsSqlIdentifierPart(text[end]);
            if (beforeWordBoundary && afterWordBoundary)
            {
                return true;
            }
            index = text.IndexOf(keyword, end, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Letters, digits, '_' and '$' count as part of an identifier for the word-boundary test.
    /// </summary>
    private static bool IsSqlIdentifierPart(char value) =>
        char.IsLetterOrDigit(value) || value is '_' or '$';

    /// <summary>
    /// Sends each statement kind from ClassifyStatementKind to its extractor. Both view kinds share
    /// one extractor with a different create node type, and refresh/drop of materialized views
    /// share the object-reference extractor. Kinds with no extractor here, such as insert, delete,
    /// merge and raw, get SqlDialectStatementMetadata.Empty.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractStatementMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string nodeKind,
        string source) => nodeKind switch
        {
            "create_view_statement" => ExtractViewMetadata(language, statement, "create_view", source),
            "create_materialized_view_statement" => ExtractViewMetadata(language, statement, "create_materialized_view", source),
            "create_function_statement" => ExtractFunctionMetadata(language, statement, source),
            "create_procedure_statement" => ExtractProcedureMetadata(language, statement, source),
            "create_table_statement" => ExtractCreateTableMetadata(language, statement, source),
            "refresh_materialized_view_statement" => ExtractObjectReferenceMetadata(language, statement, "refresh_materialized_view", source),
            "drop_materialized_view_statement" => ExtractObjectReferenceMetadata(language, statement, "drop_materialized_view", source),
            "select_statement" or "with_statement" => ExtractSelectMetadata(language, statement, source),
            "update_statement" => ExtractUpdateMetadata(language, statement, source),
            "call_statement" => ExtractCallMetadata(language, statement, source),
            _ => SqlDialectStatementMetadata.Empty,
        };

    /// <summary>
    /// Finds the first create node of the given type anywhere in the statement and returns Empty if
    /// there is none. It fills the declared object and the output columns, and copies the
    /// SELECT-derived parts from ExtractSelectMetadata run on that create node.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractViewMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string createNodeKind,
        string source)
    {
        if (!TryFindDescendant(language, statement, createNodeKind, out var createNode))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        var declaredObject = ExtractDeclaredObject(language, createNode, source);
        var explicitColumns = ExtractExplicitViewColumns(language, createNode, source);
        // An explicit column list wins over names inferred from the query. Example: "CREATE VIEW v
        // (a, b) AS SELECT x, y FROM t" gives a and b; without "(a, b)" it gives x and y.
        var outputColumns = explicitColumns.Count > 0
            ? explicitColumns
            : ExtractSelectColumns(language, createNode, source);
        var selectMetadata = ExtractSelectMetadata(language, createNode, source);
        return new SqlDialectStatementMetadata(
            declaredObject,
            outputColumns,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectRoutineParameter>(),
            ReturnType: null,
            ReturnColumns: Array.Empty<SqlDialectColumnDeclaration>(),
            SelectProjections: selectMetadata.SelectProjections,
            SelectBaseRelation: selectMetadata.SelectBaseRelation,
            SelectDistinctOn: selectMetadata.SelectDistinctOn,
            SelectOrderBy: selectMetadata.SelectOrderBy,
            SelectFunctionSource: null,
            RowsFrom: selectMetadata.RowsFrom,
            WithoutOverlaps: null,
            UpdateTarget: null,
            ReturningWith: null,
            JsonTable: selectMetadata.JsonTable,
            SelectDetails: selectMetadata.SelectDetails);
    }

    /// <summary>
    /// Needs a create_function node. Parameters come only from a function_arguments node that is a
    /// direct child; the return type and table columns come from the nodes after RETURNS.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractFunctionMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "create_function", out var createFunction))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        var declaredObject = ExtractDeclaredObject(language, createFunction, source);
        var parameters = TryGetDirectNamedChild(language, createFunction, "function_arguments", out var arguments)
            ? ExtractRoutineParameters(language, arguments, source)
            : Array.Empty<SqlDialectRoutineParameter>();
        var returnInfo = ExtractFunctionReturn(language, createFunction, source);
        return new SqlDialectStatementMetadata(
            declaredObject,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            parameters,
            returnInfo.ReturnType,
            returnInfo.ReturnColumns,
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            null);
    }

    /// <summary>
    /// Same lookup as for functions but on create_procedure, and no return information is filled.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractProcedureMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "create_procedure", out var createProcedure))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        var declaredObject = ExtractDeclaredObject(language, createProcedure, source);
        var parameters = TryGetDirectNamedChild(language, createProcedure, "function_arguments", out var arguments)
            ? ExtractRoutineParameters(language, arguments, source)
            : Array.Empty<SqlDialectRoutineParameter>();
        return new SqlDialectStatementMetadata(
            declaredObject,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            parameters,
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            null);
    }

    /// <summary>
    /// Fills the declared object, the column declarations from the first column_definitions node,
    /// and any WITHOUT OVERLAPS pair found in ordered column lists.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractCreateTableMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "create_table", out var createTable))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        return new SqlDialectStatementMetadata(
            ExtractDeclaredObject(language, createTable, source),
            Array.Empty<SqlDialectColumnDeclaration>(),
            ExtractCreateTableColumns(language, createTable, source),
            Array.Empty<SqlDialectRoutineParameter>(),
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            null,
            null,
            ExtractWithoutOverlapsConstraint(language, createTable, source));
    }

    /// <summary>
    /// Used for statements that only name an object; only the declared object is filled, read from
    /// the object_reference that is a direct child of the matched node.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractObjectReferenceMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string nodeKind,
        string source)
    {
        if (!TryFindDescendant(language, statement, nodeKind, out var declarationNode))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        return new SqlDialectStatementMetadata(
            ExtractDeclaredObject(language, declarationNode, source),
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectRoutineParameter>(),
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            null);
    }

    /// <summary>
    /// Picks the last select that is a direct child of the statement, or else the last select
    /// anywhere below it, and returns Empty when there is none. Projections and DISTINCT ON come
    /// from that select node. FROM, WHERE, ORDER BY and the other clauses are read from the node
    /// that directly contains the select. Common table expressions are read from the whole
    /// statement. Joined and lateral subqueries and CTE bodies call back into this method
    /// recursively.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractSelectMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var selectNode = LastDirectNamedChild(language, statement, "select") ?? LastDescendant(language, statement, "select");
        if (selectNode == null)
        {
            return SqlDialectStatementMetadata.Empty;
        }

        var selectProjections = TryGetDirectNamedChild(language, selectNode.Value, "select_expression", out var selectExpression)
            ? ExtractSelectProjections(language, selectExpression, source)
            : Array.Empty<SqlDialectSelectProjection>();
        var distinctOn = TryGetDirectNamedChild(language, selectNode.Value, "distinct_on", out var distinctOnNode)
            ? ExtractExpressionReferences(language, distinctOnNode, source)
            : Array.Empty<SqlDialectExpressionReference>();
        // The scope is the parent of the chosen select, or the statement itself if that parent is
        // not found. Clause helpers look for the last direct from child of this scope.
        var selectClauseScope = SelectClauseScope(language, statement, selectNode.Value);
        var (selectBaseRelation, baseAlias) = ExtractSelectBaseRelation(language, selectClauseScope, source);
        var orderBy = ExtractOrderBy(language, selectClauseScope, source);
        var rowsFromSource = ExtractRowsFromMetadata(language, selectClauseScope, source);
        var jsonTable = ExtractJsonTableMetadata(language, selectClauseScope, source);
        var selectDetails = new SqlDialectSelectDetails(
            ExtractCommonTableExpressions(language, statement, source),
            baseAlias,
            ExtractWherePredicate(language, selectClauseScope, source),
            ExtractGroupBy(language, selectClauseScope, source),
            ExtractHavingPredicate(language, selectClauseScope, source),
            ExtractJsonTableAlias(language, selectClauseScope, source),
            ExtractJoins(language, selectClauseScope, source),
            ExtractLimit(language, selectClauseScope, source),
            ExtractOffset(language, selectClauseScope, source),
            ExtractSelectFunctionSource(language, selectClauseScope, source),
            ExtractRowsFromJoins(language, selectClauseScope, source),
            ExtractLateralSubqueryJoins(language, selectClauseScope, source));
        return new SqlDialectStatementMetadata(
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectRoutineParameter>(),
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            selectProjections,
            selectBaseRelation,
            distinctOn,
            orderBy,
            null,
            rowsFromSource,
            JsonTable: jsonTable,
            SelectDetails: selectDetails);
    }

    /// <summary>
    /// Needs an update node anywhere in the statement. It fills only the update target and the
    /// RETURNING WITH details, the latter searched across the whole statement.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractUpdateMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "update", out var updateNode))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        return new SqlDialectStatementMetadata(
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectRoutineParameter>(),
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            null,
            null,
            null,
            ExtractUpdateTarget(language, updateNode, source),
            ExtractReturningWith(language, statement, source));
    }

    /// <summary>
    /// Takes the first relation below the update node and the first object_reference below it, in
    /// depth-first order; null if either is missing.
    /// </summary>
    private static SqlDialectObjectName? ExtractUpdateTarget(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle updateNode,
        string source)
    {
        if (!TryFindDescendant(language, updateNode, "relation", out var relation) ||
            !TryFindDescendant(language, relation, "object_reference", out var objectReference))
        {
            return null;
        }
        return ExtractObjectName(language, objectReference, source);
    }

    /// <summary>
    /// Needs a returning node with direct returning_with_aliases and select_expression children,
    /// and non-blank old and new aliases; otherwise null. Only terms with an alias and a qualified
    /// column value become projections. Example: a term with alias old_price and value o.price
    /// gives (o, price, old_price). Terms without an alias or with an unqualified value are
    /// skipped.
    /// </summary>
    private static SqlDialectReturningWith? ExtractReturningWith(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "returning", out var returning) ||
            !TryGetDirectNamedChild(language, returning, "returning_with_aliases", out var aliases) ||
            !TryGetDirectNamedChild(language, returning, "select_expression", out var selectExpression))
        {
            return null;
        }

        var oldAlias = TextForField(language, aliases, "old_alias", source);
        var newAlias = TextForField(language, aliases, "new_alias", source);
        if (string.IsNullOrWhiteSpace(oldAlias) || string.IsNullOrWhiteSpace(newAlias))
        {
            return null;
        }

        var projections = new List<SqlDialectReturningProjection>();
        foreach (var term in NamedChildren(language, selectExpression).Where(child => language.NodeType(child) == "term"))
        {
            var outputName = TextForField(language, term, "alias", source);
            var valueNode = language.NodeChildByFieldName(term, "value");
            if (string.IsNullOrWhiteSpace(outputName) || language.NodeIsNull(valueNode))
            {
                continue;
            }
            if (!TryExtractQualifiedColumnReference(language, valueNode, source, out var sourceAlias, out var sourceColumn))
            {
                continue;
            }
            projections.Add(new SqlDialectReturningProjection(
                sourceAlias,
                sourceColumn,
                UnquoteSqlIdentifier(outputName)));
        }

        return new SqlDialectReturningWith(
            UnquoteSqlIdentifier(oldAlias),
            UnquoteSqlIdentifier(newAlias),
            projections);
    }

    /// <summary>
    /// Uses the expression itself if it is a field, or else its first field descendant. It needs a
    /// name child and a direct object_reference qualifier. Both outputs start empty and stay empty
    /// on failure. The alias is the qualifier's Name, already unquoted by ExtractObjectName, and
    /// the column name is unquoted here. An unqualified column such as "price" returns false.
    /// </summary>
    private static bool TryExtractQualifiedColumnReference(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle expression,
        string source,
        out string sourceAlias,
        out string sourceColumn)
    {
        sourceAlias = "";
        sourceColumn = "";
        var field = language.NodeType(expression) == "field"
            ? expression
            : TryFindDescendant(language, expression, "field", out var found)
                ? found
                : default(TreeSitterNodeHandle);
        if (language.NodeIsNull(field))
        {
            return false;
        }
        var nameNode = language.NodeChildByFieldName(field, "name");
        if (language.NodeIsNull(nameNode) ||
            !TryGetDirectNamedChild(language, field, "object_reference", out var objectReference))
        {
            return false;
        }
        var objectName = ExtractObjectName(language, objectReference, source);
        if (objectName is null || string.IsNullOrWhiteSpace(objectName.Name))
        {
            return false;
        }
        sourceAlias = objectName.Name;
        sourceColumn = UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
        return !string.IsNullOrWhiteSpace(sourceColumn);
    }

    /// <summary>
    /// Reads only the first json_table and its first json_table_column, in depth-first order. All
    /// five texts must be non-blank or the result is null. Context, path and column path are
    /// trimmed, the alias is unquoted and the type is trimmed.
    /// </summary>
    private static SqlDialectJsonTableSource? ExtractJsonTableMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "json_table", out var jsonTable) ||
            !TryFindDescendant(language, jsonTable, "json_table_column", out var column))
        {
            return null;
        }

        var context = TextForField(language, jsonTable, "context", source);
        var path = TextForField(language, jsonTable, "path", source);
        var columnAlias = TextForField(language, column, "name", source);
        var type = TextForField(language, column, "type", source);
        var columnPath = ExtractJsonTableColumnPath(language, column, source);
        if (string.IsNullOrWhiteSpace(context) ||
            string.IsNullOrWhiteSpace(path) ||
            string.IsNullOrWhiteSpace(columnAlias) ||
            string.IsNullOrWhiteSpace(type) ||
            string.IsNullOrWhiteSpace(columnPath))
        {
            return null;
        }
        return new SqlDialectJsonTableSource(
            context.Trim(),
            path.Trim(),
            UnquoteSqlIdentifier(columnAlias),
            NormalizeTypeName(type),
            columnPath.Trim());
    }

    /// <summary>
    /// Takes the last literal among the column's direct named children, or null if none.
    /// </summary>
    private static string? ExtractJsonTableColumnPath(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle column,
        string source)
    {
        TreeSitterNodeHandle? literal = null;
        foreach (var child in NamedChildren(language, column))
        {
            if (language.NodeType(child) == "literal")
            {
                literal = child;
            }
        }
        return literal.HasValue ? TextForNode(language, literal.Value, source) : null;
    }

    /// <summary>
    /// Uses the first invocation anywhere in the statement; Empty if none or if it has no usable
    /// name. Only the routine call is filled.
    /// </summary>
    private static SqlDialectStatementMetadata ExtractCallMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        if (!TryFindDescendant(language, statement, "invocation", out var invocation) ||
            !TryExtractRoutineCall(language, invocation, source, out var call))
        {
            return SqlDialectStatementMetadata.Empty;
        }
        return new SqlDialectStatementMetadata(
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectRoutineParameter>(),
            null,
            Array.Empty<SqlDialectColumnDeclaration>(),
            Array.Empty<SqlDialectSelectProjection>(),
            null,
            Array.Empty<SqlDialectExpressionReference>(),
            Array.Empty<SqlDialectOrderItem>(),
            call);
    }

    /// <summary>
    /// Keeps every direct named child that IsExpressionNode does not reject, with trimmed text and
    /// an inferred name. Example: DISTINCT ON children a and b.c give ("a", a) and ("b.c", c).
    /// </summary>
    private static IReadOnlyList<SqlDialectExpressionReference> ExtractExpressionReferences(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle parent,
        string source)
    {
        var result = new List<SqlDialectExpressionReference>();
        foreach (var child in NamedChildren(language, parent))
        {
            var type = language.NodeType(child);
            if (IsExpressionNode(type))
            {
                result.Add(new SqlDialectExpressionReference(TextForNode(language, child, source).Trim(), InferExpressionName(language, child, source)));
            }
        }
        return result;
    }

    /// <summary>
    /// Uses the last order_by anywhere under the scope. Each order_target contributes its first
    /// expression child; a target with none is skipped. Descending is true when keyword_desc
    /// appears anywhere under the target; ASC and no direction both give false.
    /// </summary>
    private static IReadOnlyList<SqlDialectOrderItem> ExtractOrderBy(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var orderByNode = LastDescendant(language, statement, "order_by");
        if (!orderByNode.HasValue)
        {
            return Array.Empty<SqlDialectOrderItem>();
        }
        var result = new List<SqlDialectOrderItem>();
        foreach (var target in NamedChildren(language, orderByNode.Value).Where(child => language.NodeType(child) == "order_target"))
        {
            var expression = NamedChildren(language, target).FirstOrDefault(child => IsExpressionNode(language.NodeType(child)));
            if (language.NodeIsNull(expression))
            {
                continue;
            }
            result.Add(new SqlDialectOrderItem(
                TextForNode(language, expression, source).Trim(),
                InferExpressionName(language, expression, source),
                Descending: TryFindDescendant(language, target, "keyword_desc", out _)));
        }
        return result;
    }

    /// <summary>
    /// A deny list: any node type not listed, including other keywords, counts as an expression.
    /// </summary>
    private static bool IsExpressionNode(string type) => type is not (
        "keyword_distinct"
        or "keyword_on"
        or "keyword_by"
        or "keyword_order"
        or "keyword_nulls"
        or "keyword_first"
        or "keyword_asc"
        or "keyword_desc"
        or "keyword_last"
        or "direction");

    /// <summary>
    /// Checks each ordered_columns list in depth-first order for the first column containing both
    /// WITHOUT and OVERLAPS keywords. That column is the range column and the column before it is
    /// the identity column. Example: (id, valid_at WITHOUT OVERLAPS) gives (id, valid_at). The
    /// first list that yields two non-blank names wins; otherwise null.
    /// </summary>
    private static SqlDialectWithoutOverlapsConstraint? ExtractWithoutOverlapsConstraint(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createTable,
        string source)
    {
        foreach (var orderedColumns in Descendants(language, createTable, "ordered_columns"))
        {
            var orderedColumnNodes = NamedChildren(language, orderedColumns)
                .Where(child => language.NodeType(child) == "column")
                .ToArray();
            var overlapsIndex = Array.FindIndex(orderedColumnNodes, column =>
                TryFindDescendant(language, column, "keyword_without", out _) &&
                TryFindDescendant(language, column, "keyword_overlaps", out _));
            // Covers both "no marked column" (-1) and "marked column is first" (0), since the
            // identity column must precede the range column.
            if (overlapsIndex <= 0)
            {
                continue;
            }

            var identityColumn = ExtractOrderedColumnName(language, orderedColumnNodes[overlapsIndex - 1], source);
            var rangeColumn = ExtractOrderedColumnName(language, orderedColumnNodes[overlapsIndex], source);
            if (!string.IsNullOrWhiteSpace(identityColumn) && !string.IsNullOrWhiteSpace(rangeColumn))
            {
                return new SqlDialectWithoutOverlapsConstraint(identityColumn, rangeColumn);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the first column_definitions node anywhere under the create node; an empty list if
    /// there is none.
    /// </summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration> ExtractCreateTableColumns(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createTable,
        string source)
    {
        return TryFindDescendant(language, createTable, "column_definitions", out var columnDefinitions)
            ? ExtractColumnDefinitions(language, columnDefinitions, source)
            : Array.Empty<SqlDialectColumnDeclaration>();
    }

    /// <summary>
    /// Uses the column's name field, unquoted; null when the field is absent.
    /// </summary>
    private static string? ExtractOrderedColumnName(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle orderedColumn,
        string source)
    {
        var name = language.NodeChildByFieldName(orderedColumn, "name");
        return language.NodeIsNull(name) ? null : UnquoteSqlIdentifier(TextForNode(language, name, source));
    }

    /// <summary>
    /// First looks at relations directly under the scope's last from clause, so the relation's
    /// alias is kept. If none there holds a usable ROWS FROM, it falls back to the first rows_from
    /// anywhere under the scope, which may be inside a join, and that result has no alias. A
    /// rows_from whose first invocation cannot be read as a routine call is ignored.
    /// </summary>
    private static SqlDialectRowsFromSource? ExtractRowsFromMetadata(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (fromNode.HasValue)
        {
            foreach (var relation in NamedChildren(language, fromNode.Value).Where(child => language.NodeType(child) == "relation"))
            {
                if (TryFindDescendant(language, relation, "rows_from", out var rowsFromNode) &&
                    TryFindDescendant(language, rowsFromNode, "invocation", out var invocation) &&
                    TryExtractRoutineCall(language, invocation, source, out var call))
                {
                    var relationAlias = TextForField(language, relation, "alias", source);
                    return new SqlDialectRowsFromSource(
                        call,
                        IncludeOrdinality: TryFindDescendant(language, rowsFromNode, "keyword_ordinality", out _),
                        Alias: string.IsNullOrWhiteSpace(relationAlias) ? null : UnquoteSqlIdentifier(relationAlias));
                }
            }
        }
        if (!TryFindDescendant(language, statement, "rows_from", out var rowsFrom) ||
            !TryFindDescendant(language, rowsFrom, "invocation", out var rowsFromInvocation) ||
            !TryExtractRoutineCall(language, rowsFromInvocation, source, out var routineCall))
        {
            return null;
        }
        var includeOrdinality = TryFindDescendant(language, rowsFrom, "keyword_ordinality", out _);
        return new SqlDialectRowsFromSource(routineCall, includeOrdinality);
    }

    /// <summary>
    /// The limit node must be a direct child of the last from clause. The value is the first
    /// literal child's trimmed text, so a limit given as a non-literal expression yields null.
    /// </summary>
    private static string? ExtractLimit(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue || !TryGetDirectNamedChild(language, fromNode.Value, "limit", out var limitNode))
        {
            return null;
        }
        var literal = NamedChildren(language, limitNode).FirstOrDefault(child => language.NodeType(child) == "literal");
        return language.NodeIsNull(literal) ? null : TextForNode(language, literal, source).Trim();
    }

    /// <summary>
    /// Accepts an offset either as a direct child of the from clause or nested under the limit
    /// node. When the direct lookup fails, the second lookup assigns offsetNode; if both fail the
    /// result is null. Like the limit, only a literal value is returned.
    /// </summary>
    private static string? ExtractOffset(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue)
        {
            return null;
        }
        if (!TryGetDirectNamedChild(language, fromNode.Value, "offset", out var offsetNode) &&
            (!TryGetDirectNamedChild(language, fromNode.Value, "limit", out var limitNode) ||
             !TryFindDescendant(language, limitNode, "offset", out offsetNode)))
        {
            return null;
        }
        var literal = NamedChildren(language, offsetNode).FirstOrDefault(child => language.NodeType(child) == "literal");
        return language.NodeIsNull(literal) ? null : TextForNode(language, literal, source).Trim();
    }

    /// <summary>
    /// Scans every relation under the scope in depth-first order, joined ones included. It returns
    /// the first whose subtree has no rows_from or json_table but has an invocation that resolves
    /// to a routine call.
    /// </summary>
    private static SqlDialectRoutineCall? ExtractSelectFunctionSource(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        foreach (var relation in Descendants(language, statement, "relation"))
        {
            if (TryFindDescendant(language, relation, "rows_from", out _) ||
                TryFindDescendant(language, relation, "json_table", out _) ||
                !TryFindDescendant(language, relation, "invocation", out var invocation) ||
                !TryExtractRoutineCall(language, invocation, source, out var call))
            {
                continue;
            }
            return call;
        }
        return null;
    }

    /// <summary>
    /// Needs a direct object_reference child with at least one name part; call stays null on
    /// failure.
    /// </summary>
    private static bool TryExtractRoutineCall(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle invocation,
        string source,
        out SqlDialectRoutineCall? call)
    {
        call = null;
        if (!TryGetDirectNamedChild(language, invocation, "object_reference", out var objectReference))
        {
            return false;
        }
        var objectName = ExtractObjectName(language, objectReference, source);
        if (objectName is null)
        {
            return false;
        }
        call = new SqlDialectRoutineCall(objectName, ExtractInvocationArguments(language, invocation, source));
        return true;
    }

    /// <summary>
    /// Each direct term child gives one argument: its value field if present, otherwise the whole
    /// term, trimmed. Blank texts are dropped, so the list can be shorter than the number of terms.
    /// </summary>
    private static IReadOnlyList<string> ExtractInvocationArguments(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle invocation,
        string source)
    {
        var arguments = new List<string>();
        foreach (var term in NamedChildren(language, invocation).Where(child => language.NodeType(child) == "term"))
        {
            var valueNode = language.NodeChildByFieldName(term, "value");
            var expression = language.NodeIsNull(valueNode) ? term : valueNode;
            var text = TextForNode(language, expression, source).Trim();
            if (text.Length > 0)
            {
                arguments.Add(text);
            }
        }
        return arguments;
    }

    /// <summary>
    /// Reads only an object_reference that is a direct child of the create node, so names nested
    /// deeper, such as in the query body, are not picked up.
    /// </summary>
    private static SqlDialectObjectName? ExtractDeclaredObject(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createNode,
        string source)
    {
        if (!TryGetDirectNamedChild(language, createNode, "object_reference", out var objectReference))
        {
            return null;
        }
        return ExtractObjectName(language, objectReference, source);
    }

    /// <summary>
    /// Reads the database, schema and name fields in that order, drops blank ones and unquotes the
    /// rest. Example: `db`.t gives [db, t]. With no part it returns null rather than an empty name.
    /// </summary>
    private static SqlDialectObjectName? ExtractObjectName(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle objectReference,
        string source)
    {
        var parts = new[] { "database", "schema", "name" }
            .Select(field => TextForField(language, objectReference, field, source))
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => UnquoteSqlIdentifier(part!))
            .ToArray();
        return parts.Length == 0 ? null : new SqlDialectObjectName(parts);
    }

    /// <summary>
    /// Collects identifier children that come after the object_reference and stop at keyword_as, so
    /// only the column list between the name and AS is read. Example: CREATE VIEW v (a, "B") AS ...
    /// gives a and B, each with type "UNKNOWN" because no type is declared.
    /// </summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration> ExtractExplicitViewColumns(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createNode,
        string source)
    {
        var result = new List<SqlDialectColumnDeclaration>();
        var insideObjectReference = false;
        foreach (var child in NamedChildren(language, createNode))
        {
            var type = language.NodeType(child);
            if (type == "object_reference")
            {
                insideObjectReference = true;
                continue;
            }
            if (!insideObjectReference)
            {
                continue;
            }
            if (type == "keyword_as")
            {
                break;
            }
            if (type == "identifier")
            {
                result.Add(new SqlDialectColumnDeclaration(
                    UnquoteSqlIdentifier(TextForNode(language, child, source)),
                    "UNKNOWN"));
            }
        }
        return result;
    }

    /// <summary>
    /// Uses the last select directly under create_query and its select_expression. Each term's
    /// inferred name becomes a column with type "UNKNOWN"; terms with no inferable name and star
    /// terms are skipped.
    /// </summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration> ExtractSelectColumns(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createNode,
        string source)
    {
        if (!TryGetDirectNamedChild(language, createNode, "create_query", out var createQuery))
        {
            return Array.Empty<SqlDialectColumnDeclaration>();
        }
        var select = NamedChildren(language, createQuery)
            .Where(child => language.NodeType(child) == "select")
            .LastOrDefault();
        if (language.NodeIsNull(select) || !TryGetDirectNamedChild(language, select, "select_expression", out var selectExpression))
        {
            return Array.Empty<SqlDialectColumnDeclaration>();
        }

        var columns = new List<SqlDialectColumnDeclaration>();
        foreach (var term in NamedChildren(language, selectExpression).Where(child => language.NodeType(child) == "term"))
        {
            var name = InferSelectColumnName(language, term, source);
            if (!string.IsNullOrWhiteSpace(name) && name != "*")
            {
                columns.Add(new SqlDialectColumnDeclaration(name, "UNKNOWN"));
            }
        }
        return columns;
    }

    /// <summary>
    /// One projection per term, in order, including terms whose name cannot be inferred (null
    /// name). A star term gets a null name and the star flag. Each projection also records the
    /// first column reference in the expression, the first invocation, and whether a -&gt;&gt;
    /// operator appears anywhere inside it.
    /// </summary>
    private static IReadOnlyList<SqlDialectSelectProjection> ExtractSelectProjections(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle selectExpression,
        string source)
    {
        var projections = new List<SqlDialectSelectProjection>();
        foreach (var term in NamedChildren(language, selectExpression).Where(child => language.NodeType(child) == "term"))
        {
            var outputName = InferSelectColumnName(language, term, source);
            var valueNode = language.NodeChildByFieldName(term, "value");
            var expression = language.NodeIsNull(valueNode) ? term : valueNode;
            projections.Add(new SqlDialectSelectProjection(
                TextForNode(language, term, source).Trim(),
                TextForNode(language, expression, source).Trim(),
                outputName == "*" ? null : outputName,
                outputName == "*",
                ExtractFirstColumnReference(language, expression, source),
                ExtractProjectionInvocation(language, expression, source),
                HasBinaryOperator(language, expression, source, "->>")));
        }
        return projections;
    }

    /// <summary>
    /// Uses the first invocation in depth-first order. Its argument column is read from the first
    /// term only, so f(a, b) records a.
    /// </summary>
    private static SqlDialectProjectionInvocation? ExtractProjectionInvocation(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle expression,
        string source)
    {
        if (!TryFindDescendant(language, expression, "invocation", out var invocation) ||
            !TryExtractRoutineCall(language, invocation, source, out var call))
        {
            return null;
        }
        return new SqlDialectProjectionInvocation(
            call!,
            ExtractFirstInvocationArgumentColumn(language, invocation, source));
    }

    /// <summary>
    /// Reads the first term child; its value field is used when present, otherwise the term itself.
    /// </summary>
    private static SqlDialectColumnReference? ExtractFirstInvocationArgumentColumn(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle invocation,
        string source)
    {
        var term = NamedChildren(language, invocation).FirstOrDefault(child => language.NodeType(child) == "term");
        if (language.NodeIsNull(term))
        {
            return null;
        }
        var valueNode = language.NodeChildByFieldName(term, "value");
        var expression = language.NodeIsNull(valueNode) ? term : valueNode;
        return ExtractFirstColumnReference(language, expression, source);
    }

    /// <summary>
    /// Takes the expression itself if it is a field, or else the first field below it; null when
    /// there is none.
    /// </summary>
    private static SqlDialectColumnReference? ExtractFirstColumnReference(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle expression,
        string source)
    {
        var fieldNode = language.NodeType(expression) == "field"
            ? expression
            : TryFindDescendant(language, expression, "field", out var field)
                ? field
                : default(TreeSitterNodeHandle);
        if (language.NodeIsNull(fieldNode))
        {
            return null;
        }

        return ExtractColumnReference(language, fieldNode, source);
    }

    /// <summary>
    /// Needs a name child; the qualifier is optional and becomes null when absent. Example: t.c
    /// gives ([t], c), and c alone gives (null, c). A name that unquotes to blank gives null.
    /// </summary>
    private static SqlDialectColumnReference? ExtractColumnReference(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle field,
        string source)
    {
        var nameNode = language.NodeChildByFieldName(field, "name");
        if (language.NodeIsNull(nameNode))
        {
            return null;
        }
        SqlDialectObjectName? sourceName = TryGetDirectNamedChild(language, field, "object_reference", out var objectReference)
            ? ExtractObjectName(language, objectReference, source)
            : null;
        var columnName = UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
        return string.IsNullOrWhiteSpace(columnName) ? null : new SqlDialectColumnReference(sourceName, columnName);
    }

    /// <summary>
    /// Recursive search over named descendants for a binary_expression whose operator text equals
    /// operatorText exactly and case-sensitively. It returns at the first hit.
    /// </summary>
    private static bool HasBinaryOperator(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle expression,
        string source,
        string operatorText)
    {
        if (language.NodeType(expression) == "binary_expression")
        {
            var operatorNode = language.NodeChildByFieldName(expression, "operator");
            if (!language.NodeIsNull(operatorNode) &&
                TextForNode(language, operatorNode, source).Equals(operatorText, StringComparison.Ordinal))
            {
                return true;
            }
        }
        foreach (var child in NamedChildren(language, expression))
        {
            if (HasBinaryOperator(language, child, source, operatorText))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tried in order: explicit alias, then "*" for an all_fields descendant, then the name of the
    /// first field found, then the function name of the first invocation. Because the field check
    /// comes first, "sum(price)" without an alias is named price, not sum, while "sum(price) AS
    /// total" is named total. Null when nothing matches.
    /// </summary>
    private static string? InferSelectColumnName(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle term,
        string source)
    {
        var aliasNode = language.NodeChildByFieldName(term, "alias");
        if (!language.NodeIsNull(aliasNode))
        {
            return UnquoteSqlIdentifier(TextForNode(language, aliasNode, source));
        }
        if (TryFindDescendant(language, term, "all_fields", out _))
        {
            return "*";
        }
        if (TryFindDescendant(language, term, "field", out var field))
        {
            var nameNode = language.NodeChildByFieldName(field, "name");
            if (!language.NodeIsNull(nameNode))
            {
                return UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
            }
        }
        if (TryFindDescendant(language, term, "invocation", out var invocation) &&
            TryGetDirectNamedChild(language, invocation, "object_reference", out var objectReference))
        {
            var nameNode = language.NodeChildByFieldName(objectReference, "name");
            if (!language.NodeIsNull(nameNode))
            {
                return UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
            }
        }
        return null;
    }

    /// <summary>
    /// A term is handed to InferSelectColumnName. Otherwise it tries, in order, the unquoted text
    /// of an identifier, the name of the node as a field, the name of the first field descendant,
    /// and the name of the first invocation's routine.
    /// </summary>
    private static string? InferExpressionName(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle expression,
        string source)
    {
        if (language.NodeType(expression) == "term")
        {
            return InferSelectColumnName(language, expression, source);
        }
        if (language.NodeType(expression) == "identifier")
        {
            return UnquoteSqlIdentifier(TextForNode(language, expression, source));
        }
        if (language.NodeType(expression) == "field")
        {
            var nameNode = language.NodeChildByFieldName(expression, "name");
            if (!language.NodeIsNull(nameNode))
            {
                return UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
            }
        }
        if (TryFindDescendant(language, expression, "field", out var field))
        {
            var nameNode = language.NodeChildByFieldName(field, "name");
            if (!language.NodeIsNull(nameNode))
            {
                return UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
            }
        }
        if (TryFindDescendant(language, expression, "invocation", out var invocation) &&
            TryGetDirectNamedChild(language, invocation, "object_reference", out var objectReference))
        {
            var nameNode = language.NodeChildByFieldName(objectReference, "name");
            if (!language.NodeIsNull(nameNode))
            {
                return UnquoteSqlIdentifier(TextForNode(language, nameNode, source));
            }
        }
        return null;
    }

    /// <summary>
    /// Collects every cte node under the statement, nested ones included, in depth-first order. A
    /// cte needs an identifier child for its name and a direct statement child for its query;
    /// otherwise it is skipped. Each query's metadata comes from a recursive ExtractSelectMetadata
    /// call, so its own CTEs are gathered again inside it.
    /// </summary>
    private static IReadOnlyList<SqlDialectCommonTableExpression> ExtractCommonTableExpressions(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var result = new List<SqlDialectCommonTableExpression>();
        foreach (var commonTableExpression in Descendants(language, statement, "cte"))
        {
            var nameNode = NamedChildren(language, commonTableExpression).FirstOrDefault(child => language.NodeType(child) == "identifier");
            if (language.NodeIsNull(nameNode))
            {
                continue;
            }
            if (!TryGetDirectNamedChild(language, commonTableExpression, "statement", out var queryStatement))
            {
                continue;
            }
            result.Add(new SqlDialectCommonTableExpression(
                UnquoteSqlIdentifier(TextForNode(language, nameNode, source)),
                ExtractSelectMetadata(language, queryStatement, source)));
        }
        return result;
    }

    /// <summary>
    /// Only a where node directly under the last from clause is read; its predicate field is
    /// returned trimmed, or null if absent.
    /// </summary>
    private static string? ExtractWherePredicate(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue || !TryGetDirectNamedChild(language, fromNode.Value, "where", out var whereNode))
        {
            return null;
        }
        return TextForField(language, whereNode, "predicate", source)?.Trim();
    }

    /// <summary>
    /// Collects the trimmed text of expression children of group_by up to keyword_having, skipping
    /// the GROUP and BY keywords. Example: GROUP BY a, b HAVING count(*) &gt; 1 gives ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> ExtractGroupBy(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue || !TryGetDirectNamedChild(language, fromNode.Value, "group_by", out var groupByNode))
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        var inHavingClause = false;
        foreach (var child in NamedChildren(language, groupByNode))
        {
            var type = language.NodeType(child);
            if (type == "keyword_having")
            {
                inHavingClause = true;
                continue;
            }
            // keyword_group is not in IsExpressionNode's deny list, so it is skipped explicitly
            // here.
            if (inHavingClause || type is "keyword_group" or "keyword_by")
            {
                continue;
            }
            if (IsExpressionNode(type))
            {
                result.Add(TextForNode(language, child, source).Trim());
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the first expression child after keyword_having in the same group_by node. Example:
    /// GROUP BY a HAVING count(*) &gt; 1 gives "count(*) &gt; 1"; null when there is no HAVING.
    /// </summary>
    private static string? ExtractHavingPredicate(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue || !TryGetDirectNamedChild(language, fromNode.Value, "group_by", out var groupByNode))
        {
            return null;
        }
        var inHavingClause = false;
        foreach (var child in NamedChildren(language, groupByNode))
        {
            var type = language.NodeType(child);
            if (type == "keyword_having")
            {
                inHavingClause = true;
                continue;
            }
            if (inHavingClause && IsExpressionNode(type))
            {
                return TextForNode(language, child, source).Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Checks all lateral_join nodes first and then all lateral_cross_join nodes. It returns the
    /// unquoted alias field of the first one that contains a json_table and has a non-blank alias.
    /// </summary>
    private static string? ExtractJsonTableAlias(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        foreach (var join in Descendants(language, statement, "lateral_join").Concat(Descendants(language, statement, "lateral_cross_join")))
        {
            if (!TryFindDescendant(language, join, "json_table", out _))
            {
                continue;
            }
            var alias = TextForField(language, join, "alias", source);
            if (!string.IsNullOrWhiteSpace(alias))
            {
                return UnquoteSqlIdentifier(alias);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first relation directly under the last from clause that names an object through
    /// a direct object_reference, with its unquoted alias. Relations built from subqueries or
    /// functions are skipped. Example: FROM "Orders" o gives ([Orders], o).
    /// </summary>
    private static (SqlDialectObjectName? BaseRelation, string? Alias) ExtractSelectBaseRelation(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue)
        {
            return (null, null);
        }
        foreach (var relation in NamedChildren(language, fromNode.Value).Where(child => language.NodeType(child) == "relation"))
        {
            if (!TryGetDirectNamedChild(language, relation, "object_reference", out var objectReference))
            {
                continue;
            }
            var objectName = ExtractObjectName(language, objectReference, source);
            var alias = TextForField(language, relation, "alias", source);
            return (objectName, string.IsNullOrWhiteSpace(alias) ? null : UnquoteSqlIdentifier(alias));
        }
        return (null, null);
    }

    /// <summary>
    /// Reads join and cross_join nodes directly under the last from clause. A cross join gets the
    /// predicate "TRUE"; other joins without a predicate field are skipped. A relation that names
    /// an object gives a join with that name. A subquery relation needs an alias and gives a join
    /// with a null object and the subquery's nested select metadata. Any other relation shape is
    /// dropped.
    /// </summary>
    private static IReadOnlyList<SqlDialectJoin> ExtractJoins(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue)
        {
            return Array.Empty<SqlDialectJoin>();
        }

        var result = new List<SqlDialectJoin>();
        foreach (var join in NamedChildren(language, fromNode.Value)
            .Where(child => language.NodeType(child) is "join" or "cross_join"))
        {
            if (!TryGetDirectNamedChild(language, join, "relation", out var relation))
            {
                continue;
            }

            var alias = TextForField(language, relation, "alias", source);
            var predicate = language.NodeType(join) == "cross_join"
                ? "TRUE"
                : TextForField(language, join, "predicate", source);
            if (string.IsNullOrWhiteSpace(predicate))
            {
                continue;
            }
            var optionalAlias = string.IsNullOrWhiteSpace(alias) ? null : UnquoteSqlIdentifier(alias);

            if (TryGetDirectNamedChild(language, relation, "object_reference", out var joinedObjectReference))
            {
                var joinedObject = ExtractObjectName(language, joinedObjectReference, source);
                if (joinedObject is not null)
                {
                    result.Add(new SqlDialectJoin(
                        ExtractJoinKind(language, join),
                        joinedObject,
                        optionalAlias,
                        predicate.Trim()));
                }
                // Even when the name has no parts and nothing is added, the relation is not tried
                // again as a subquery.
                continue;
            }

            if (TryGetDirectNamedChild(language, relation, "subquery", out var joinedSubquery) &&
                !string.IsNullOrWhiteSpace(optionalAlias))
            {
                result.Add(new SqlDialectJoin(
                    ExtractJoinKind(language, join),
                    null,
                    optionalAlias,
                    predicate.Trim(),
                    ExtractSelectMetadata(language, joinedSubquery, source)));
            }
        }
        return result;
    }

    /// <summary>
    /// Handles lateral joins directly under the last from clause that contain a rows_from with a
    /// resolvable invocation. The alias comes from the join's alias field and is stored both in the
    /// source and on the join. A lateral cross join gets the condition "TRUE". Otherwise the
    /// condition is the text of the last child that passes the filter, or "TRUE" when none does.
    /// </summary>
    private static IReadOnlyList<SqlDialectRowsFromJoin> ExtractRowsFromJoins(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue)
        {
            return Array.Empty<SqlDialectRowsFromJoin>();
        }
        var result = new List<SqlDialectRowsFromJoin>();
        foreach (var join in NamedChildren(language, fromNode.Value)
            .Where(child => language.NodeType(child) is "lateral_join" or "lateral_cross_join"))
        {
            if (!TryFindDescendant(language, join, "rows_from", out var rowsFromNode) ||
                !TryFindDescendant(language, rowsFromNode, "invocation", out var invocation) ||
                !TryExtractRoutineCall(language, invocation, source, out var call))
            {
                continue;
            }

            var includeOrdinality = TryFindDescendant(language, rowsFromNode, "keyword_ordinality", out _);
            var relationAlias = TextForField(language, join, "alias", source);
            var rowsFromSource = new SqlDialectRowsFromSource(
                call,
                includeOrdinality,
                string.IsNullOrWhiteSpace(relationAlias) ? null : UnquoteSqlIdentifier(relationAlias));
            var condition = language.NodeType(join) == "lateral_cross_join"
                ? "TRUE"
                : NamedChildren(language, join)
                    .Where(child =>
                    {
                        var type = language.NodeType(child);
                        return IsExpressionNode(type) || type is "keyword_true" or "keyword_false";
                    })
                    .Select(child => TextForNode(language, child, source).Trim())
                    .LastOrDefault() ?? "TRUE";
            result.Add(new SqlDialectRowsFromJoin(
                rowsFromSource,
                string.IsNullOrWhiteSpace(relationAlias) ? null : UnquoteSqlIdentifier(relationAlias),
                condition));
        }
        return result;
    }

    /// <summary>
    /// Handles lateral joins whose direct child is a subquery; joins without a non-blank alias are
    /// skipped. The condition is chosen the same way as for ROWS FROM joins, and the subquery is
    /// read through a recursive ExtractSelectMetadata call.
    /// </summary>
    private static IReadOnlyList<SqlDialectLateralSubqueryJoin> ExtractLateralSubqueryJoins(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string source)
    {
        var fromNode = LastDirectNamedChild(language, statement, "from");
        if (!fromNode.HasValue)
        {
            return Array.Empty<SqlDialectLateralSubqueryJoin>();
        }
        var result = new List<SqlDialectLateralSubqueryJoin>();
        foreach (var join in NamedChildren(language, fromNode.Value)
            .Where(child => language.NodeType(child) is "lateral_join" or "lateral_cross_join"))
        {
            if (!TryGetDirectNamedChild(language, join, "subquery", out var subquery))
            {
                continue;
            }
            var aliasText = TextForField(language, join, "alias", source);
            if (string.IsNullOrWhiteSpace(aliasText))
            {
                continue;
            }
            var condition = language.NodeType(join) == "lateral_cross_join"
                ? "TRUE"
                : NamedChildren(language, join)
                    .Where(child =>
                    {
                        var type = language.NodeType(child);
                        return IsExpressionNode(type) || type is "keyword_true" or "keyword_false";
                    })
                    .Select(child => TextForNode(language, child, source).Trim())
                    .LastOrDefault() ?? "TRUE";
            result.Add(new SqlDialectLateralSubqueryJoin(
                ExtractSelectMetadata(language, subquery, source),
                UnquoteSqlIdentifier(aliasText),
                condition));
        }
        return result;
    }

    /// <summary>
    /// A cross_join is always CROSS. Otherwise the first matching keyword in the order LEFT, RIGHT,
    /// FULL decides, and a join with none of them is INNER.
    /// </summary>
    private static string ExtractJoinKind(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle join)
    {
        return language.NodeType(join) switch
        {
            "cross_join" => "CROSS",
            _ when TryGetDirectNamedChild(language, join, "keyword_left", out _) => "LEFT",
            _ when TryGetDirectNamedChild(language, join, "keyword_right", out _) => "RIGHT",
            _ when TryGetDirectNamedChild(language, join, "keyword_full", out _) => "FULL",
            _ => "INNER",
        };
    }

    /// <summary>
    /// Parses each function_argument from its named children in order: leading mode keywords, then
    /// an optional name, then the type. Example: INOUT total numeric gives mode "INOUT", name total
    /// and type numeric. An argument with no children, no type, or a type slot holding a DEFAULT
    /// keyword or literal is skipped entirely.
    /// </summary>
    private static IReadOnlyList<SqlDialectRoutineParameter> ExtractRoutineParameters(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle argumentsNode,
        string source)
    {
        var parameters = new List<SqlDialectRoutineParameter>();
        foreach (var argument in NamedChildren(language, argumentsNode)
            .Where(child => language.NodeType(child) == "function_argument"))
        {
            var children = NamedChildren(language, argument).ToArray();
            if (children.Length == 0)
            {
                continue;
            }
            var modes = new List<string>();
            var index = 0;
            // Several modes are joined with a space after being upper-cased, so "in out" becomes
            // "IN OUT".
            while (index < children.Length && IsArgumentMode(language.NodeType(children[index])))
            {
                modes.Add(NormalizeKeyword(TextForNode(language, children[index], source)));
                index++;
            }
            string? name = null;
            // An identifier counts as the name only when another child follows it, so an argument
            // that is just "int" as an identifier is read as an unnamed parameter of type int.
            if (index + 1 < children.Length && language.NodeType(children[index]) == "identifier")
            {
                name = UnquoteSqlIdentifier(TextForNode(language, children[index], source));
                index++;
            }
            if (index >= children.Length)
            {
                continue;
            }
            if (language.NodeType(children[index]) is "keyword_default" or "literal")
            {
                continue;
            }
            parameters.Add(new SqlDialectRoutineParameter(
                name,
                NormalizeTypeName(TextForNode(language, children[index], source)),
                modes.Count == 0 ? null : string.Join(" ", modes)));
        }
        return parameters;
    }

    /// <summary>
    /// Looks at the named children after keyword_returns, skipping TABLE and SETOF keywords.
    /// column_definitions give ("TABLE", columns); the first other node gives its trimmed text as
    /// the type. Example: RETURNS SETOF int gives "int", so SETOF is not kept. With no RETURNS or
    /// nothing after it the result is (null, empty).
    /// </summary>
    private static (string? ReturnType, IReadOnlyList<SqlDialectColumnDeclaration> ReturnColumns) ExtractFunctionReturn(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle createNode,
        string source)
    {
        var children = NamedChildren(language, createNode).ToArray();
        var returnsIndex = Array.FindIndex(children, child => language.NodeType(child) == "keyword_returns");
        if (returnsIndex < 0 || returnsIndex + 1 >= children.Length)
        {
            return (null, Array.Empty<SqlDialectColumnDeclaration>());
        }
        for (var index = returnsIndex + 1; index < children.Length; index++)
        {
            var type = language.NodeType(children[index]);
            if (type is "keyword_table" or "keyword_setof")
            {
                continue;
            }
            if (type == "column_definitions")
            {
                return ("TABLE", ExtractColumnDefinitions(language, children[index], source));
            }
            return (NormalizeTypeName(TextForNode(language, children[index], source)), Array.Empty<SqlDialectColumnDeclaration>());
        }
        return (null, Array.Empty<SqlDialectColumnDeclaration>());
    }

    /// <summary>
    /// Each column_definition needs both name and type fields; one missing either is skipped. Names
    /// are unquoted and types trimmed.
    /// </summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration> ExtractColumnDefinitions(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle columnDefinitions,
        string source)
    {
        var columns = new List<SqlDialectColumnDeclaration>();
        foreach (var columnDefinition in NamedChildren(language, columnDefinitions)
            .Where(child => language.NodeType(child) == "column_definition"))
        {
            var name = TextForField(language, columnDefinition, "name", source);
            var type = TextForField(language, columnDefinition, "type", source);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type))
            {
                continue;
            }
            columns.Add(new SqlDialectColumnDeclaration(
                UnquoteSqlIdentifier(name),
                NormalizeTypeName(type)));
        }
        return columns;
    }

    /// <summary>
    /// Returns the raw, untrimmed text of the named field, or null when the node has no such field.
    /// </summary>
    private static string? TextForField(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string fieldName,
        string source)
    {
        var child = language.NodeChildByFieldName(node, fieldName);
        return language.NodeIsNull(child) ? null : TextForNode(language, child, source);
    }

    /// <summary>
    /// Only direct named children are checked and the first match wins; found is default when
    /// nothing matches.
    /// </summary>
    private static bool TryGetDirectNamedChild(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind,
        out TreeSitterNodeHandle found)
    {
        foreach (var child in NamedChildren(language, node))
        {
            if (language.NodeType(child) != kind)
            {
                continue;
            }
            found = child;
            return true;
        }
        found = default;
        return false;
    }

    /// <summary>
    /// Depth-first pre-order search that includes the node itself and returns the first match, so
    /// the shallowest-leftmost node wins over deeper or later ones.
    /// </summary>
    private static bool TryFindDescendant(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind,
        out TreeSitterNodeHandle found)
    {
        if (language.NodeType(node) == kind)
        {
            found = node;
            return true;
        }
        foreach (var child in NamedChildren(language, node))
        {
            if (TryFindDescendant(language, child, kind, out found))
            {
                return true;
            }
        }
        found = default;
        return false;
    }

    /// <summary>
    /// Falls back to the statement when the parent of selectNode cannot be found, so clause helpers
    /// still get a node to search.
    /// </summary>
    private static TreeSitterNodeHandle SelectClauseScope(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        TreeSitterNodeHandle selectNode)
    {
        return TryFindSelectClauseScope(language, statement, selectNode, out var scope)
            ? scope
            : statement;
    }

    /// <summary>
    /// Returns the node whose direct named children include selectNode. It descends only into
    /// children whose subtree contains it, and each containment check is a full subtree walk.
    /// </summary>
    private static bool TryFindSelectClauseScope(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        TreeSitterNodeHandle selectNode,
        out TreeSitterNodeHandle scope)
    {
        var children = NamedChildren(language, node).ToArray();
        if (children.Any(child => SameNode(language, child, selectNode)))
        {
            scope = node;
            return true;
        }
        foreach (var child in children)
        {
            if (!ContainsNode(language, child, selectNode))
            {
                continue;
            }
            if (TryFindSelectClauseScope(language, child, selectNode, out scope))
            {
                return true;
            }
        }
        scope = default;
        return false;
    }

    private static bool ContainsNode(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        TreeSitterNodeHandle expected)
    {
        if (SameNode(language, node, expected))
        {
            return true;
        }
        foreach (var child in NamedChildren(language, node))
        {
            if (ContainsNode(language, child, expected))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Identity is by start byte, end byte and node type rather than by handle. A wrapper node with
    /// the same range and type as its child compares equal to it. Null handles never match.
    /// </summary>
    private static bool SameNode(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle left,
        TreeSitterNodeHandle right) =>
        !language.NodeIsNull(left) &&
        !language.NodeIsNull(right) &&
        language.NodeStartByte(left) == language.NodeStartByte(right) &&
        language.NodeEndByte(left) == language.NodeEndByte(right) &&
        language.NodeType(left).Equals(language.NodeType(right), StringComparison.Ordinal);

    /// <summary>
    /// Lazy depth-first pre-order enumeration of matching nodes, the node itself included. Callers
    /// iterate it while the tree is still alive.
    /// </summary>
    private static IEnumerable<TreeSitterNodeHandle> Descendants(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind)
    {
        if (language.NodeType(node) == kind)
        {
            yield return node;
        }
        foreach (var child in NamedChildren(language, node))
        {
            foreach (var descendant in Descendants(language, child, kind))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Returns the last matching direct named child, or null.
    /// </summary>
    private static TreeSitterNodeHandle? LastDirectNamedChild(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind)
    {
        TreeSitterNodeHandle? found = null;
        foreach (var child in NamedChildren(language, node))
        {
            if (language.NodeType(child) == kind)
            {
                found = child;
            }
        }
        return found;
    }

    /// <summary>
    /// Returns the last match in depth-first pre-order. Any matching descendant replaces the node
    /// itself, and later subtrees replace earlier ones.
    /// </summary>
    private static TreeSitterNodeHandle? LastDescendant(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind)
    {
        TreeSitterNodeHandle? found = language.NodeType(node) == kind ? node : null;
        foreach (var child in NamedChildren(language, node))
        {
            var descendant = LastDescendant(language, child, kind);
            if (descendant.HasValue)
            {
                found = descendant;
            }
        }
        return found;
    }

    private static bool IsArgumentMode(string type) => type is "keyword_in" or "keyword_out" or "keyword_inout" or "keyword_variadic";

    private static string NormalizeKeyword(string text) => text.Trim().ToUpperInvariant();

    /// <summary>
    /// Only trims; case and inner spacing are kept.
    /// </summary>
    private static string NormalizeTypeName(string text) => text.Trim();

    /// <summary>
    /// Strips one pair of double quotes or backticks and undoes the doubled escape of that quote.
    /// Example: "a""b" gives a"b and `x``y` gives x`y. Any other text is returned trimmed, with its
    /// case unchanged.
    /// </summary>
    private static string UnquoteSqlIdentifier(string identifier)
    {
        var trimmed = identifier.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            return trimmed[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
        }
        if (trimmed.Length >= 2 && trimmed[0] == '`' && trimmed[^1] == '`')
        {
            return trimmed[1..^1].Replace("``", "`", StringComparison.Ordinal);
        }
        return trimmed;
    }

    /// <summary>
    /// Checks are ordered and the first match wins, so a statement whose tree holds several kinds
    /// is named by the earliest check. MERGE is detected from the text prefix "MERGE " followed by
    /// a space, not from the tree. A select becomes with_statement only when the text starts with
    /// "WITH ". Example: "WITH t AS (SELECT 1) SELECT * FROM t" gives with_statement.
    /// </summary>
    private static string ClassifyStatementKind(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle statement,
        string rawText)
    {
        if (HasDescendant(language, statement, "create_materialized_view"))
        {
            return "create_materialized_view_statement";
        }
        if (HasDescendant(language, statement, "refresh_materialized_view"))
        {
            return "refresh_materialized_view_statement";
        }
        if (HasDescendant(language, statement, "drop_materialized_view"))
        {
            return "drop_materialized_view_statement";
        }
        if (HasDescendant(language, statement, "create_view"))
        {
            return "create_view_statement";
        }
        if (HasDescendant(language, statement, "create_function"))
        {
            return "create_function_statement";
        }
        if (HasDescendant(language, statement, "create_procedure"))
        {
            return "create_procedure_statement";
        }
        if (HasDescendant(language, statement, "create_table"))
        {
            return "create_table_statement";
        }
        if (rawText.TrimStart().StartsWith("MERGE ", StringComparison.OrdinalIgnoreCase))
        {
            return "merge_statement";
        }
        if (HasDescendant(language, statement, "insert"))
        {
            return "insert_statement";
        }
        if (HasDescendant(language, statement, "update"))
        {
            return "update_statement";
        }
        if (HasDescendant(language, statement, "delete"))
        {
            return "delete_statement";
        }
        if (HasDescendant(language, statement, "call_statement"))
        {
            return "call_statement";
        }
        if (HasDescendant(language, statement, "select"))
        {
            return rawText.TrimStart().StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)
                ? "with_statement"
                : "select_statement";
        }
        return "raw_statement";
    }

    /// <summary>
    /// Recursive: true when any from or relation node in the subtree has a direct named child of
    /// one of the listed keyword types. The NodeType(node) test checks the parent, so these
    /// keywords elsewhere do not count.
    /// </summary>
    private static bool HasClickHouseOnlyClause(TreeSitterNativeLanguage language, TreeSitterNodeHandle node) =>
        NamedChildren(language, node).Any(child => (language.NodeType(node) is "from" or "relation" && language.NodeType(child)
            is "keyword_final" or "keyword_sample" or "keyword_array" or "keyword_prewhere" or "keyword_by" or "keyword_settings" or "keyword_format")
            || HasClickHouseOnlyClause(language, child));

    /// <summary>
    /// Recursive pre-order check that includes the node itself and stops at the first match.
    /// </summary>
    private static bool HasDescendant(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string kind)
    {
        if (language.NodeType(node) == kind)
        {
            return true;
        }
        return NamedChildren(language, node).Any(child => HasDescendant(language, child, kind));
    }

    /// <summary>
    /// Lazily yields named children by index and skips null handles. Each enumeration calls into
    /// the native library again.
    /// </summary>
    private static IEnumerable<TreeSitterNodeHandle> NamedChildren(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node)
    {
        var childCount = language.NodeNamedChildCount(node);
        for (uint index = 0; index < childCount; index++)
        {
            var child = language.NodeNamedChild(node, index);
            if (!language.NodeIsNull(child))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Like NamedChildren but includes anonymous tokens; only the diagnostics walk uses it.
    /// </summary>
    private static IEnumerable<TreeSitterNodeHandle> Children(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node)
    {
        var childCount = language.NodeChildCount(node);
        for (uint index = 0; index < childCount; index++)
        {
            var child = language.NodeChild(node, index);
            if (!language.NodeIsNull(child))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Slices the original string by the node's byte range through the syntax gate helper. Every
    /// text value extracted in this class goes through here.
    /// </summary>
    private static string TextForNode(
        TreeSitterNativeLanguage language,
        TreeSitterNodeHandle node,
        string source) => TreeSitterClickHouseSyntaxGate
        .TextForByteRange(source, language.NodeStartByte(node), language.NodeEndByte(node));

    /// <summary>
    /// Removes surrounding whitespace and all trailing semicolons, including repeated ones such as
    /// ";;".
    /// </summary>
    private static string NormalizeStatementText(string statement) =>
        statement.Trim().TrimEnd(';').Trim();

    /// <summary>
    /// A non-blank ZENDETO_TREE_SITTER_SQL_PARSER_LIBRARY path is made absolute and must exist, or
    /// FileNotFoundException is thrown. That library is loaded as is, with the runtime library
    /// found by the syntax gate. Otherwise the vendored grammar is located, generated and compiled
    /// or reused from cache.
    /// </summary>
    private static TreeSitterNativeLanguage BuildLanguage()
    {
        var parserLibrary = Environment.GetEnvironmentVariable("ZENDETO_TREE_SITTER_SQL_PARSER_LIBRARY");
        if (!string.IsNullOrWhiteSpace(parserLibrary))
        {
            var configuredParserPath = Path.GetFullPath(parserLibrary);
            if (!File.Exists(configuredParserPath))
            {
                throw new FileNotFoundException("Configured Tree-sitter SQL parser library does not exist.", configuredParserPath);
            }
            return TreeSitterNativeLanguage.Load(
                TreeSitterClickHouseSyntaxGate.LocateTreeSitterRuntimeLibrary(),
                configuredParserPath,
                LanguageFunctionName,
                "ClickHouse SQL");
        }

        var grammarRoot = LocateGrammarRoot();
        var generatedParser = BuildGeneratedParser(grammarRoot);
        return TreeSitterNativeLanguage.Load(
            generatedParser.RuntimeLibraryPath,
            generatedParser.ParserLibraryPath,
            LanguageFunctionName,
            "ClickHouse SQL");
    }

    /// <summary>
    /// A non-blank ZENDETO_TREE_SITTER_SQL_GRAMMAR_ROOT is returned as an absolute path without
    /// checking its contents. Otherwise it walks up from the current directory, and then from the
    /// application base directory, to the root. At each level it tries
    /// parser-parity/vendor/tree-sitter-sql before vendor/tree-sitter-sql. It throws
    /// DirectoryNotFoundException when no candidate qualifies.
    /// </summary>
    private static string LocateGrammarRoot()
    {
        var configured = Environment.GetEnvironmentVariable("ZENDETO_TREE_SITTER_SQL_GRAMMAR_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }

        foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        {
            for (var current = new DirectoryInfo(start); current != null; current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, "parser-parity", "vendor", "tree-sitter-sql");
                if (IsSqlGrammarRoot(candidate))
                {
                    return candidate;
                }
                var nested = Path.Combine(current.FullName, "vendor", "tree-sitter-sql");
                if (IsSqlGrammarRoot(nested))
                {
                    return nested;
                }
            }
        }

        throw new DirectoryNotFoundException(
            "Could not locate vendor/tree-sitter-sql. Set ZENDETO_TREE_SITTER_SQL_GRAMMAR_ROOT to the vendored tree-sitter SQL grammar root.");
    }

    /// <summary>
    /// A directory qualifies only when it has both grammar.js and src/scanner.c.
    /// </summary>
    private static bool IsSqlGrammarRoot(string candidate) =>
        File.Exists(Path.Combine(candidate, "grammar.js")) &&
        File.Exists(Path.Combine(candidate, "src", "scanner.c"));

    /// <summary>
    /// Paths of the compiled grammar library and the tree-sitter runtime library passed to
    /// TreeSitterNativeLanguage.Load.
    /// </summary>
    private readonly record struct GeneratedTreeSitterParser(string ParserLibraryPath, string RuntimeLibraryPath);

    /// <summary>
    /// The cache directory is keyed by a hash of grammar.js, scanner.c, tree-sitter.json and the
    /// tag "sql-parser-v1", so changing any input or the tag selects a fresh directory. An existing
    /// library there is reused. Otherwise the directory is wiped, the three inputs are copied in,
    /// "tree-sitter generate" runs inside it and the result is compiled. tree-sitter.json must
    /// exist because it is read for the hash.
    /// </summary>
    private static GeneratedTreeSitterParser BuildGeneratedParser(string grammarRoot)
    {
        var grammarPath = Path.Combine(grammarRoot, "grammar.js");
        var scannerPath = Path.Combine(grammarRoot, "src", "scanner.c");
        var configPath = Path.Combine(grammarRoot, "tree-sitter.json");
        var signature = TreeSitterClickHouseSyntaxGate.StableHash(File.ReadAllText(grammarPath) + "\n" + File.ReadAllText(scannerPath) + "\n" + File.ReadAllText(configPath) + "\nsql-parser-v1");
        // The Create option makes sure the per-user local application data folder exists before
        // the subdirectory path is built.
        var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "zendeto-clickhouse-native-tree-sitter-sql", signature);
        var parserLibraryPath = Path.Combine(cacheDirectory, NativeLibraryName());
        var runtimeLibraryPath = TreeSitterClickHouseSyntaxGate.LocateTreeSitterRuntimeLibrary();
        if (File.Exists(parserLibraryPath))
        {
            return new GeneratedTreeSitterParser(parserLibraryPath, runtimeLibraryPath);
        }

        // A directory without the library is a leftover from an earlier build that did not finish,
        // so it is cleared before regenerating.
        if (Directory.Exists(cacheDirectory))
        {
            Directory.Delete(cacheDirectory, recursive: true);
        }
        Directory.CreateDirectory(cacheDirectory);
        Directory.CreateDirectory(Path.Combine(cacheDirectory, "src"));
        File.Copy(grammarPath, Path.Combine(cacheDirectory, "grammar.js"), overwrite: true);
        File.Copy(scannerPath, Path.Combine(cacheDirectory, "src", "scanner.c"), overwrite: true);
        File.Copy(configPath, Path.Combine(cacheDirectory, "tree-sitter.json"), overwrite: true);

        TreeSitterClickHouseSyntaxGate.Run("tree-sitter", ["generate"], cacheDirectory);
        TreeSitterClickHouseSyntaxGate.CompileNativeParser(cacheDirectory, parserLibraryPath);
        return new GeneratedTreeSitterParser(parserLibraryPath, runtimeLibraryPath);
    }

    /// <summary>
    /// Picks the file name by platform: .dylib on macOS, .so on Linux, and .dll on any other
    /// platform.
    /// </summary>
    private static string NativeLibraryName()
    {
        if (OperatingSystem.IsMacOS())
        {
            return "libtree-sitter-sql.dylib";
        }
        return OperatingSystem.IsLinux() ? "libtree-sitter-sql.so" : "tree-sitter-sql.dll";
    }
}
