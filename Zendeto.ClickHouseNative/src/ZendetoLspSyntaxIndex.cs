/*
 * Builds a Language Server Protocol index for one document from the source text and its already
 * parsed statement list. Tree-sitter supplies the diagnostics and a flat list of identifier and
 * keyword tokens. The statements supply declarations, and references inside them are tied back to
 * exact token positions. Build parses the text and then calls BuildFull. BuildFull finds the
 * declarations before it collects references, because reference kinds are chosen by looking up
 * declared names. The finished record answers cursor queries: the token under the cursor, its
 * definition, its references and the first view.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Immutable result of one indexing pass. When it comes from BuildFull, Identifiers is sorted by
/// start offset, then end offset, with semantic entries first on ties. SemanticTokens is the subset
/// of those identifiers that the editor colours.
/// </summary>
public sealed record ZendetoLspSyntaxIndex(
    IReadOnlyList<ZendetoDiagnostic> SyntaxDiagnostics,
    IReadOnlyList<ZendetoSyntaxDeclaration> Declarations,
    IReadOnlyList<ZendetoSyntaxIdentifier> Identifiers,
    IReadOnlyList<ZendetoSemanticToken> SemanticTokens)
{
    /// <summary>
    /// Token type legend in LSP order: a token's type is sent as its position in this list, so
    /// "keyword" is 0 and "property" is 8. Every value that SemanticTokenKind can return is in the
    /// list. Reordering entries changes the index clients receive for every token.
    /// </summary>
    public static IReadOnlyList<string> SemanticTokenTypes { get; } =
    [
        "keyword",
        "namespace",
        "type",
        "class",
        "function",
        "method",
        "variable",
        "parameter",
        "property"
    ];

    /// <summary>
    /// Maps each legend name to its position, for example "function" to 4. The lookup is ordinal
    /// and case-sensitive, so only names spelled exactly as in the legend resolve. ToDictionary
    /// would throw at type initialisation if the legend held a duplicate name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> SemanticTokenTypeIndexes = SemanticTokenTypes
        .Select((kind, index) => new KeyValuePair<string, int>(kind, index))
        .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Parses the source once and uses that tree for both the diagnostics and the lexical
    /// identifiers before handing off to BuildFull. If one of the listed load or platform
    /// exceptions occurs, the index still gets built: there is a single error diagnostic and an
    /// empty identifier list. Any other exception type propagates to the caller.
    /// </summary>
    public static ZendetoLspSyntaxIndex Build(string source, ZendetoDocument document)
    {
        var parserDiagnostics = Array.Empty<ZendetoDiagnostic>();
        // Typed as the read-only interface so the list returned by CollectSyntaxIdentifiers can be
        // assigned later. The empty default matters: it is passed on as a non-null list, so
        // BuildFull will not try a second parse after a failure.
        var lexicalIdentifiers = Array.Empty<ZendetoSyntaxIdentifier>() as IReadOnlyList<ZendetoSyntaxIdentifier>;
        try
        {
            // The tree is disposed at the end of the try block, so everything needed from it is
            // copied out into arrays and lists before that point.
            using var tree = TreeSitterClickHouseSyntaxGate.CreateDocument(source);
            // Copied with ToArray so the diagnostics remain valid after the tree is disposed.
            parserDiagnostics = tree.SyntaxDiagnostics.ToArray();
            lexicalIdentifiers = CollectSyntaxIdentifiers(tree.RootNode);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or PlatformNotSupportedException or
            UnauthorizedAccessException or DllNotFoundException or BadImageFormatException or
            MissingMethodException or System.ComponentModel.Win32Exception)
        {
            // Replaces any diagnostics with one document-level error, whose span is
            // SourceSpan.None because no position is known. lexicalIdentifiers keeps its empty
            // default in this case. Declarations then fall back to their statement spans, because
            // name lookup has nothing to search.
            parserDiagnostics = new[]
            {
                new ZendetoDiagnostic(
                    "ZENDETO_PARSE_ERROR",
                    DiagnosticSeverity.Error,
                    "Tree-sitter syntax index unavailable: " + ex.Message,
                    SourceSpan.None)
            };
        }

        return BuildFull(source, document, parserDiagnostics, lexicalIdentifiers);
    }

    /// <summary>
    /// Runs the indexing pipeline on lexical identifiers that are either supplied or freshly
    /// collected. The steps are declarations, then semantic identifiers, then a merge with the
    /// leftover lexical tokens, then semantic tokens. If syntaxIdentifiers is null, the source is
    /// parsed here. Any parse failure in that path silently yields an empty list and adds no
    /// diagnostic.
    /// </summary>
    public static ZendetoLspSyntaxIndex BuildFull(
        string source,
        ZendetoDocument document,
        IReadOnlyList<ZendetoDiagnostic>? syntaxDiagnostics = null,
        IReadOnlyList<ZendetoSyntaxIdentifier>? syntaxIdentifiers = null)
    {
        // Only a null argument triggers parsing. An empty list from Build's failure path is used
        // as is.
        syntaxIdentifiers ??= CollectSyntaxIdentifiersFromSource(source);
        // Declarations must exist first: reference collection asks them whether a name is a
        // parameter, variable or value.
        var declarations = BuildDeclarations(document.Statements, syntaxIdentifiers);
        // The semantic identifiers come first. The merge then adds each lexical token whose span
        // no semantic identifier already occupies, so every source token appears once with its
        // best-known kind.
        var semanticIdentifiers = MergeIdentifiers(
            BuildSemanticIdentifiers(document.Statements, declarations, syntaxIdentifiers),
            syntaxIdentifiers);
        // Tokens are derived from the merged list, so lexical keywords that no semantic identifier
        // covers are still coloured.
        var semanticTokens = BuildSemanticTokens(semanticIdentifiers);

        // A null diagnostics argument becomes an empty list, so SyntaxDiagnostics is never null on
        // an index built here.
        return new ZendetoLspSyntaxIndex(
            syntaxDiagnostics ?? Array.Empty<ZendetoDiagnostic>(),
            declarations,
            semanticIdentifiers,
            semanticTokens);
    }

    /// <summary>
    /// Produces a new index from the new source and document by a full rebuild through BuildFull.
    /// The result depends only on newSource, newDocument and syntaxDiagnostics. Because
    /// syntaxIdentifiers is passed as null, the new source is reparsed, and a parse failure here
    /// yields no error diagnostic.
    /// </summary>
    public ZendetoLspSyntaxIndex UpdateIncremental(
        string oldSource,
        string newSource,
        ZendetoDocument oldDocument,
        ZendetoDocument newDocument,
        ZendetoTextEdit edit,
        IReadOnlyList<ZendetoDiagnostic>? syntaxDiagnostics = null)
    {
        return BuildFull(
            newSource,
            newDocument,
            syntaxDiagnostics,
            syntaxIdentifiers: null);
    }

    /// <summary>
    /// Returns the narrowest identifier whose span contains the offset. Both ends are inclusive, so
    /// a cursor sitting just after the last character still hits the token. For example, with
    /// "db.users" at 10–18 and "users" at 13–18, offset 15 returns "users", whose width is 5,
    /// rather than the width-8 span. On equal widths, OrderBy keeps list order, so the earlier
    /// entry in Identifiers wins. Returns null when nothing covers the offset.
    /// </summary>
    public ZendetoSyntaxIdentifier? TokenAtOffset(int offset)
    {
        return Identifiers
            .Where(identifier => offset >= identifier.Span.Start.Offset && offset <= identifier.Span.End.Offset)
            .OrderBy(identifier => identifier.Span.End.Offset - identifier.Span.Start.Offset)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the best declaration for an identifier. The name match ignores case and the qualifier,
    /// and a semantic identifier must also have a compatible kind. Ranking puts the declaration
    /// whose name span is the identifier itself first. Next come declarations starting at or before
    /// the identifier, then the smallest distance. For example, for an identifier at offset 120, a
    /// declaration starting at 50 beats one starting at 130, even though 130 is only 10 away.
    /// </summary>
    public ZendetoSyntaxDeclaration? DefinitionFor(ZendetoSyntaxIdentifier identifier)
    {
        var candidates = Declarations.Where(declaration => MatchesName(declaration.Name, identifier.Text));
        // Lexical tokens skip the kind filter. For semantic identifiers,
        // DeclarationCanSatisfyReference lets only declarations of a fitting kind through.
        if (identifier.IsSemantic)
        {
            candidates = candidates.Where(declaration => DeclarationCanSatisfyReference(identifier.Kind, declaration.Kind));
        }

        // OrderByDescending on a bool puts true first, because false sorts before true.
        return candidates
            .OrderByDescending(declaration => SameSpan(declaration.NameSpan, identifier.Span))
            .ThenByDescending(declaration => identifier.Span.Start.Offset >= declaration.Span.Start.Offset)
            .ThenBy(declaration => Math.Abs(declaration.Span.Start.Offset - identifier.Span.Start.Offset))
            .FirstOrDefault();
    }

    /// <summary>
    /// Collects every semantic identifier with a matching name, ordered by position. When the query
    /// identifier is itself semantic, candidates must also have a compatible kind. The name
    /// comparison ignores case and qualifiers, so "sales.orders" and "orders" refer to each other.
    /// </summary>
    public IReadOnlyList<ZendetoSyntaxIdentifier> ReferencesFor(ZendetoSyntaxIdentifier identifier)
    {
        var semanticReferences = Identifiers
            .Where(candidate => candidate.IsSemantic)
            .Where(candidate => MatchesName(candidate.Text, identifier.Text))
            .Where(candidate => !identifier.IsSemantic || ReferenceKindsCompatible(identifier.Kind, candidate.Kind))
            .OrderBy(candidate => candidate.Span.Start.Offset)
            .ToArray();
        // Semantic results, when any exist, replace the fallback entirely. Lexical tokens are then
        // never mixed in.
        if (semanticReferences.Length > 0)
        {
            return semanticReferences;
        }

        // Fallback when no semantic identifier matches: every identifier, keywords included, whose
        // full text equals the query text ignoring case. Unlike MatchesName, no qualifier
        // stripping happens here.
        return Identifiers
            .Where(candidate => string.Equals(candidate.Text, identifier.Text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(candidate => candidate.Span.Start.Offset)
            .ToArray();
    }

    /// <summary>
    /// Returns the earliest view or materialized view in declaration order, or null. Declaration
    /// order follows statement order. A view declared inside a procedure body therefore comes after
    /// that procedure's own declaration and its parameters.
    /// </summary>
    public ZendetoSyntaxDeclaration? FirstViewLikeDeclaration()
    {
        return Declarations.FirstOrDefault(declaration =>
            declaration.Kind is "view" or "materializedView");
    }

    /// <summary>
    /// Walks the top-level statements in order and records declarations with a kind string for
    /// each. Statement types without a case here add nothing, for example refresh, drop and call
    /// statements. Nested names such as parameters, columns, aliases and bindings are added with
    /// isDocumentSymbol false. Top-level names keep the default of true.
    /// </summary>
    private static IReadOnlyList<ZendetoSyntaxDeclaration> BuildDeclarations(
        IReadOnlyList<ZendetoStatement> statements,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers)
    {
        var declarations = new List<ZendetoSyntaxDeclaration>();
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case SchemaStatement schema:
                    // The "schema" kind has no entry in SemanticTokenKind or ReferenceGroup, so it
                    // colours as "variable" and groups only with itself.
                    AddDeclaration(declarations, identifiers, schema.SchemaName, "schema", schema.Span, isDocumentSymbol: false);
                    break;
                // The pattern variable is named schema here as well. The kind recorded is "using",
                // which SemanticTokenKind maps to "namespace".
                case UsingStatement schema:
                    AddDeclaration(declarations, identifiers, schema.SchemaName, "using", schema.Span, isDocumentSymbol: false);
                    break;
                case ImportStatement import:
                    // The module name is a document symbol. Each binding's local name is recorded
                    // as "importAlias", which ReferenceGroup places in the "source" group.
                    AddDeclaration(declarations, identifiers, import.ModuleName, "import", import.Span);
                    foreach (var binding in import.Bindings)
                    {
                        AddDeclaration(declarations, identifiers, binding.LocalName, "importAlias", binding.Span, isDocumentSymbol: false);
                    }
                    break;
                case ValueDeclarationStatement value:
                    AddDeclaration(declarations, identifiers, value.Name, "value", value.Span);
                    break;
                case TypeAliasStatement type:
                    AddDeclaration(declarations, identifiers, type.Name, "type", type.Span);
                    break;
                case ExtensionDeclarationStatement extension:
                    // The extension statement itself gets no declaration. Only its methods do,
                    // each followed by its parameters and the declarations inside its query body.
                    foreach (var method in extension.Methods)
                    {
                        AddDeclaration(declarations, identifiers, method.Name, "extensionMethod", method.Span);
                        foreach (var parameter in method.Parameters)
                        {
                            AddDeclaration(declarations, identifiers, parameter.Name, "parameter", parameter.Span, isDocumentSymbol: false);
                        }
                        AddQueryDeclarations(declarations, identifiers, method.Body);
                    }
                    break;
                case ColumnRecipeDeclarationStatement recipe:
                    AddDeclaration(declarations, identifiers, recipe.Name, "columnRecipe", recipe.Span);
                    AddQueryDeclarations(declarations, identifiers, recipe.Query);
                    break;
                case ViewStatement view:
                    AddDeclaration(declarations, identifiers, view.Name, "view", view.Span);
                    AddQueryDeclarations(declarations, identifiers, view.Query);
                    break;
                case MaterializedViewStatement view:
                    AddDeclaration(declarations, identifiers, view.Name, "materializedView", view.Span);
                    AddQueryDeclarations(declarations, identifiers, view.Query);
                    break;
                case TableDeclarationStatement table:
                    AddDeclaration(declarations, identifiers, table.Name, "table", table.Span);
                    foreach (var column in table.Columns)
                    {
                        AddDeclaration(declarations, identifiers, column.Name, "column", column.Span, isDocumentSymbol: false);
                    }
                    break;
                case IndexDeclarationStatement index:
                    // Unique indexes get their own kind. Both kinds share the "index" reference
                    // group, and both colour as "variable".
                    AddDeclaration(
                        declarations,
                        identifiers,
                        index.Name,
                        index.Unique ? "uniqueIndex" : "index",
                        index.Span);
                    break;
                case FunctionDeclarationStatement function:
                    AddDeclaration(declarations, identifiers, function.Name, "function", function.Span);
                    foreach (var parameter in function.Parameters)
                    {
                        AddDeclaration(declarations, identifiers, parameter.Name, "parameter", parameter.Span, isDocumentSymbol: false);
                    }
                    break;
                case TableFunctionDeclarationStatement function:
                    AddDeclaration(declarations, identifiers, function.Name, "tableFunction", function.Span);
                    foreach (var parameter in function.Parameters)
                    {
                        AddDeclaration(declarations, identifiers, parameter.Name, "parameter", parameter.Span, isDocumentSymbol: false);
                    }
                    foreach (var column in function.ReturnColumns)
                    {
                        AddDeclaration(declarations, identifiers, column.Name, "column", column.Span, isDocumentSymbol: false);
                    }
                    AddQueryDeclarations(declarations, identifiers, function.Body);
                    break;
                case ProcedureDeclarationStatement procedure:
                    // Procedure bodies are searched recursively through AddProcedureDeclarations
                    // for local variables, loop variables and embedded statements.
                    AddDeclaration(declarations, identifiers, procedure.Name, "procedure", procedure.Span);
                    foreach (var parameter in procedure.Parameters)
                    {
                        AddDeclaration(declarations, identifiers, parameter.Name, "parameter", parameter.Span, isDocumentSymbol: false);
                    }
                    AddProcedureDeclarations(declarations, identifiers, procedure.Body);
                    break;
                // A bare query declares no named symbol of its own, only bindings and aliases
                // inside it.
                case QueryStatement query:
                    AddQueryDeclarations(declarations, identifiers, query.Query);
                    break;
            }
        }

        return declarations;
    }

    /// <summary>
    /// Resolves a legend name to its index, with unknown names falling back to 0. For example,
    /// "property" gives 8, while "Property" (wrong case) or "schema" gives 0, which is "keyword".
    /// </summary>
    public static int SemanticTokenTypeIndex(string kind)
    {
        return SemanticTokenTypeIndexes.TryGetValue(kind, out var index) ? index : 0;
    }

    /// <summary>
    /// Parses the source only to get lexical identifiers. Every exception is swallowed and becomes
    /// an empty list. With an empty list, no name lookup can match, so AddDeclaration and
    /// AddReference both fall back to the statement or expression span.
    /// </summary>
    private static IReadOnlyList<ZendetoSyntaxIdentifier> CollectSyntaxIdentifiersFromSource(string source)
    {
        try
        {
            using var tree = TreeSitterClickHouseSyntaxGate.CreateDocument(source);
            return CollectSyntaxIdentifiers(tree.RootNode);
        }
        catch
        {
            return Array.Empty<ZendetoSyntaxIdentifier>();
        }
    }

    /// <summary>
    /// Collects identifier and keyword tokens into one list in tree traversal order.
    /// </summary>
    private static IReadOnlyList<ZendetoSyntaxIdentifier> CollectSyntaxIdentifiers(ZendetoTreeSitterNode node)
    {
        var identifiers = new List<ZendetoSyntaxIdentifier>();
        CollectSyntaxIdentifiers(node, identifiers);
        return identifiers;
    }

    /// <summary>
    /// Depth-first pre-order walk: the current node is examined before its children, so the tokens
    /// come out in the tree's child order. The walk continues into children of every node,
    /// including identifier nodes.
    /// </summary>
    private static void CollectSyntaxIdentifiers(
        ZendetoTreeSitterNode node,
        List<ZendetoSyntaxIdentifier> identifiers)
    {
        // Named nodes of type "identifier" become lexical identifiers with the text trimmed.
        // Whitespace-only text is skipped so empty names cannot be matched later.
        if (node.Type == "identifier")
        {
            var text = node.Text.Trim();
            if (text.Length > 0)
            {
                identifiers.Add(new ZendetoSyntaxIdentifier(text, node.Span, "identifier"));
            }
        }
        else if (!node.IsNamed)
        {
            var text = node.Text.Trim();
            if (KeywordTokens.Contains(text))
            {
                identifiers.Add(new ZendetoSyntaxIdentifier(text, node.Span, "keyword"));
            }
        }

        foreach (var child in node.Children())
        {
            CollectSyntaxIdentifiers(child, identifiers);
        }
    }

    /// <summary>
    /// Turns identifiers into coloured tokens. It keeps those flagged IsSemantic plus keywords, and
    /// maps each kind to a legend name. Lexical identifiers left with the kind "identifier" by
    /// MergeIdentifiers pass only if IsSemantic is set for them.
    /// </summary>
    private static IReadOnlyList<ZendetoSemanticToken> BuildSemanticTokens(IEnumerable<ZendetoSyntaxIdentifier> identifiers)
    {
        return identifiers
            .Where(identifier => identifier.IsSemantic || identifier.Kind == "keyword")
            .Select(identifier => new ZendetoSemanticToken(
                identifier.Text,
                SemanticTokenKind(identifier.Kind),
                identifier.Span))
            .ToArray();
    }

    /// <summary>
    /// Produces the semantic identifiers: first each declaration's own name, then every reference
    /// found by walking the statements. Entries with an empty span are dropped. Duplicates are
    /// removed, and the result is sorted by start and then end offset.
    /// </summary>
    private static IReadOnlyList<ZendetoSyntaxIdentifier> BuildSemanticIdentifiers(
        IReadOnlyList<ZendetoStatement> statements,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers)
    {
        var identifiers = new List<ZendetoSyntaxIdentifier>();
        foreach (var declaration in declarations)
        {
            // AddDeclaration falls back to the whole statement span, so the name span is empty
            // only when that span is empty too.
            if (!declaration.NameSpan.IsEmpty)
            {
                identifiers.Add(new ZendetoSyntaxIdentifier(declaration.Name, declaration.NameSpan, declaration.Kind));
            }
        }

        // References are resolved against the full declaration list, so a name used before its
        // declaration in the text still gets the declared kind.
        foreach (var statement in statements)
        {
            AddStatementReferences(identifiers, lexicalIdentifiers, declarations, statement);
        }

        // Two entries are duplicates when they have the same text ignoring case, the same kind and
        // the same offsets. GroupBy keeps groups in first-seen order, and First keeps the earliest
        // entry. A declaration's own name therefore survives over a reference that landed on the
        // same span with the same kind.
        return identifiers
            .Where(identifier => !identifier.Span.IsEmpty)
            .GroupBy(identifier => (identifier.Text.ToUpperInvariant(), identifier.Kind, identifier.Span.Start.Offset, identifier.Span.End.Offset))
            .Select(group => group.First())
            .OrderBy(identifier => identifier.Span.Start.Offset)
            .ThenBy(identifier => identifier.Span.End.Offset)
            .ToArray();
    }

    /// <summary>
    /// Adds lexical tokens that no semantic identifier covers. An exact span match, checked by
    /// offsets and lines, means the token is already represented. Each token added is reclassified
    /// from scratch, as "keyword" if its text is in KeywordTokens and as "identifier" otherwise.
    /// </summary>
    private static IReadOnlyList<ZendetoSyntaxIdentifier> MergeIdentifiers(
        IReadOnlyList<ZendetoSyntaxIdentifier> semanticIdentifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers)
    {
        var merged = new List<ZendetoSyntaxIdentifier>(semanticIdentifiers);
        foreach (var lexical in lexicalIdentifiers)
        {
            if (semanticIdentifiers.Any(identifier => SameSpan(identifier.Span, lexical.Span)))
            {
                continue;
            }

            // The keyword check ignores case. An identifier node spelled like a listed keyword,
            // such as "limit" or "Int32", is therefore coloured as a keyword whenever no semantic
            // identifier claims its span.
            var kind = KeywordTokens.Contains(lexical.Text) ? "keyword" : "identifier";
            merged.Add(lexical with { Kind = kind });
        }

        // On equal spans, semantic entries sort first because true sorts after false in ascending
        // order. That means TokenAtOffset's stable tie-break prefers them.
        return merged
            .OrderBy(identifier => identifier.Span.Start.Offset)
            .ThenBy(identifier => identifier.Span.End.Offset)
            .ThenByDescending(identifier => identifier.IsSemantic)
            .ToArray();
    }

    /// <summary>
    /// Collects references from one statement by delegating to the query, expression, type and
    /// procedure walkers. Statement types without a case here, or whose guard fails, add no
    /// references; this includes schema, using and import statements.
    /// </summary>
    private static void AddStatementReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        ZendetoStatement statement)
    {
        switch (statement)
        {
            case ValueDeclarationStatement value:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, value.Value);
                break;
            case TypeAliasStatement type:
                // Only a type expression that is a dotted identifier, or a composite built from
                // such names, yields a reference. See AddTypeExpressionReference.
                AddTypeExpressionReference(identifiers, lexicalIdentifiers, type.Definition);
                break;
            case ExtensionDeclarationStatement extension:
                AddTypeExpressionReference(identifiers, lexicalIdentifiers, extension.ReceiverType);
                foreach (var method in extension.Methods)
                {
                    AddQueryReferences(identifiers, lexicalIdentifiers, declarations, method.Body);
                }
                break;
            case ColumnRecipeDeclarationStatement recipe:
                AddTypeExpressionReference(identifiers, lexicalIdentifiers, recipe.ReceiverType);
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, recipe.Query);
                break;
            case ViewStatement view:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, view.Query);
                break;
            case MaterializedViewStatement view:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, view.Query);
                break;
            case RefreshMaterializedViewStatement refresh:
                // The refreshed or dropped view name is searched for within the whole statement
                // span and recorded as a "source".
                AddReference(identifiers, lexicalIdentifiers, refresh.Name, "source", refresh.Span);
                break;
            case DropMaterializedViewStatement drop:
                AddReference(identifiers, lexicalIdentifiers, drop.Name, "source", drop.Span);
                break;
            // The guard limits this case to tables with a WITHOUT OVERLAPS clause. Other tables
            // fall through the switch, and their columns are already covered as declarations. Both
            // columns are searched within the clause's span.
            case TableDeclarationStatement table when table.WithoutOverlaps is { } overlaps:
                AddReference(identifiers, lexicalIdentifiers, overlaps.KeyColumn, "column", overlaps.Span);
                AddReference(identifiers, lexicalIdentifiers, overlaps.PeriodColumn, "column", overlaps.Span);
                break;
            case IndexDeclarationStatement index:
                // The indexed table is a "source" reference. Each key expression and the optional
                // partial-index predicate are walked as ordinary expressions.
                AddReference(identifiers, lexicalIdentifiers, index.TableName, "source", index.Span);
                foreach (var expression in index.Expressions)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, expression);
                }
                if (index.Predicate is not null)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, index.Predicate);
                }
                break;
            case FunctionDeclarationStatement function:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, function.Body);
                break;
            case TableFunctionDeclarationStatement function:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, function.Body);
                break;
            case ProcedureDeclarationStatement procedure:
                // Each body statement goes through the procedure walker, which recurses into
                // nested blocks.
                foreach (var executableStatement in procedure.Body)
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, executableStatement);
                }
                break;
            case CallStatement call:
                AddRoutineCallReferences(identifiers, lexicalIdentifiers, declarations, call.Call);
                break;
            case QueryStatement query:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, query.Query);
                break;
        }
    }

    /// <summary>
    /// Collects references from one procedure statement, recursing into nested bodies of if, case,
    /// while, for and loop blocks. A variable declaration with no initial value and a return with
    /// no value match no case and add nothing.
    /// </summary>
    private static void AddProcedureStatementReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        ExecutableStatement statement)
    {
        switch (statement)
        {
            case RoutineCall call:
                AddRoutineCallReferences(identifiers, lexicalIdentifiers, declarations, call);
                break;
            case ProcedureVariableDeclarationStatement variable when variable.InitialValue is not null:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, variable.InitialValue);
                break;
            case ProcedureAssignmentStatement assignment:
                // The assignment target is classed like a bare identifier: parameter, then
                // variable, then value, otherwise column. It is searched within the whole
                // assignment span, so it resolves to the earliest occurrence of that name there.
                AddReference(
                    identifiers,
                    lexicalIdentifiers,
                    assignment.TargetName,
                    IdentifierExpressionKind(assignment.TargetName, declarations),
                    assignment.Span);
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, assignment.Value);
                break;
            case ProcedureIfStatement branch:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, branch.Condition);
                // Then and else bodies are walked as one sequence. They share the same reference
                // list, so their order changes nothing but the insertion order before
                // deduplication.
                foreach (var nested in branch.ThenBody.Concat(branch.ElseBody))
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                }
                break;
            case ProcedureCaseStatement branch:
                if (branch.MatchExpression is not null)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, branch.MatchExpression);
                }
                foreach (var whenClause in branch.WhenClauses)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, whenClause.Condition);
                    foreach (var nested in whenClause.Body)
                    {
                        AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                    }
                }
                foreach (var nested in branch.ElseBody)
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                }
                break;
            case ProcedureWhileStatement loop:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, loop.Condition);
                foreach (var nested in loop.Body)
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                }
                break;
            case ProcedureForStatement loop:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, loop.Query);
                foreach (var nested in loop.Body)
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                }
                break;
            case ProcedureLoopStatement loop:
                foreach (var nested in loop.Body)
                {
                    AddProcedureStatementReferences(identifiers, lexicalIdentifiers, declarations, nested);
                }
                break;
            // The property pattern matches only when Value is not null, so a bare return adds
            // nothing.
            case ProcedureReturnStatement { Value: { } value }:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, value);
                break;
            case ProcedureEmbeddedQueryStatement embeddedQuery:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, embeddedQuery.Query);
                break;
            case ProcedureEmbeddedStatement embeddedStatement:
                // An embedded statement re-enters the top-level statement walker, so it supports
                // the same statement kinds that a document does.
                AddStatementReferences(identifiers, lexicalIdentifiers, declarations, embeddedStatement.Statement);
                break;
        }
    }

    /// <summary>
    /// Collects references from a query expression. Bindings come first, recursively, then the
    /// source, then each operation in order. Operation types without a case, such as plain alias
    /// operations, add no references; their names appear only as declarations.
    /// </summary>
    private static void AddQueryReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        QueryExpression query)
    {
        if (query.Bindings is not null)
        {
            foreach (var binding in query.Bindings)
            {
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, binding.Query);
            }
        }

        AddSourceReferences(identifiers, lexicalIdentifiers, declarations, query.Source);
        foreach (var operation in query.Operations)
        {
            switch (operation)
            {
                case WhereOperation where:
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, where.Predicate);
                    break;
                case SelectOperation select:
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, select.Projections);
                    break;
                case TypedSelectOperation select:
                    // Typed select, add-column, remove-column and group operations contribute the
                    // type name only. Their columns come from the named type and are not listed
                    // here.
                    AddTypeExpressionReference(identifiers, lexicalIdentifiers, select.TypeExpression);
                    break;
                case AddColumnOperation addColumn:
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, addColumn.Projections);
                    break;
                case TypedAddColumnOperation addColumn:
                    AddTypeExpressionReference(identifiers, lexicalIdentifiers, addColumn.TypeExpression);
                    break;
                case RemoveColumnOperation removeColumn:
                    foreach (var columnName in removeColumn.ColumnNames)
                    {
                        // Every removed column is searched within the same operation span. A name
                        // appearing twice there resolves both times to its first occurrence, and
                        // deduplication then keeps a single entry.
                        AddReference(identifiers, lexicalIdentifiers, columnName, "column", removeColumn.Span);
                    }
                    break;
                case TypedRemoveColumnOperation removeColumn:
                    AddTypeExpressionReference(identifiers, lexicalIdentifiers, removeColumn.TypeExpression);
                    break;
                case DistinctOnOperation distinctOn:
                    foreach (var expression in distinctOn.Expressions)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, expression);
                    }
                    break;
                case OrderByOperation orderBy:
                    foreach (var ordering in orderBy.Orderings)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, ordering.Expression);
                    }
                    break;
                case LimitOperation limit:
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, limit.Count);
                    break;
                case OffsetOperation offset:
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, offset.Count);
                    break;
                case QualifyOperation qualify:
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, qualify.Predicate);
                    break;
                case CrossApplyOperation apply:
                    AddSourceReferences(identifiers, lexicalIdentifiers, declarations, apply.Source);
                    break;
                case CrossApplyRowsFromOperation apply:
                    AddSourceReferences(identifiers, lexicalIdentifiers, declarations, apply.Source);
                    break;
                case CrossApplySubqueryOperation apply:
                    AddQueryReferences(identifiers, lexicalIdentifiers, declarations, apply.Query);
                    break;
                case SetOperation set:
                    AddQueryReferences(identifiers, lexicalIdentifiers, declarations, set.Query);
                    break;
                case JoinOperation join:
                    // The joined table name is a "source" searched within the join span, followed
                    // by the ON condition.
                    AddReference(identifiers, lexicalIdentifiers, join.SourceName, "source", join.Span);
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, join.On);
                    break;
                case GroupOperation group:
                    foreach (var expression in group.By)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, expression);
                    }
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, group.Aggregates);
                    if (group.Having is not null)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, group.Having);
                    }
                    break;
                case TypedGroupOperation group:
                    AddTypeExpressionReference(identifiers, lexicalIdentifiers, group.TypeExpression);
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, group.Aggregates);
                    if (group.Having is not null)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, group.Having);
                    }
                    break;
                case UpdateOperation update:
                    AddReference(identifiers, lexicalIdentifiers, update.TargetName, "source", update.Span);
                    if (update.Predicate is not null)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, update.Predicate);
                    }
                    foreach (var assignment in update.Assignments)
                    {
                        AddAssignmentReferences(identifiers, lexicalIdentifiers, declarations, assignment);
                    }
                    break;
                case InsertOperation insert:
                    AddReference(identifiers, lexicalIdentifiers, insert.TargetName, "source", insert.Span);
                    break;
                case DeleteOperation delete:
                    // A delete without a target name adds no source reference.
                    if (!string.IsNullOrWhiteSpace(delete.TargetName))
                    {
                        AddReference(identifiers, lexicalIdentifiers, delete.TargetName, "source", delete.Span);
                    }
                    break;
                case ReturningOperation returning:
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, returning.Projections);
                    break;
                case ReturningWithOperation returning:
                    AddProjectionReferences(identifiers, lexicalIdentifiers, declarations, returning.Projections);
                    break;
                case MergeIntoOperation merge:
                    AddReference(identifiers, lexicalIdentifiers, merge.TargetName, "source", merge.Span);
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, merge.On);
                    foreach (var assignment in merge.MatchedAssignments)
                    {
                        AddAssignmentReferences(identifiers, lexicalIdentifiers, declarations, assignment);
                    }
                    foreach (var column in merge.InsertColumns)
                    {
                        // Insert column names are searched within the whole merge span. Each
                        // resolves to the earliest lexical occurrence of that name, which may be
                        // its use in the ON clause or in an assignment rather than in the insert
                        // list.
                        AddReference(identifiers, lexicalIdentifiers, column, "column", merge.Span);
                    }
                    break;
                case ExtensionMethodOperation method:
                    // The method name is recorded as "extensionMethod" so it can reach
                    // declarations of the same kind via DeclarationCanSatisfyReference.
                    AddReference(identifiers, lexicalIdentifiers, method.Name, "extensionMethod", method.Span);
                    foreach (var argument in method.Arguments)
                    {
                        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, argument);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Records what a query reads from. Table and module names become "source" references and table
    /// functions become "callable" references. Subqueries recurse into AddQueryReferences. Other
    /// source forms contribute only the expressions they hold.
    /// </summary>
    private static void AddSourceReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        QuerySource source)
    {
        switch (source)
        {
            case TableSource table:
                AddReference(identifiers, lexicalIdentifiers, table.Name, "source", table.Span);
                break;
            case ModuleSource module:
                // The full dotted module name is stored as the reference text, but its span is
                // found by looking up only the last segment.
                AddReference(identifiers, lexicalIdentifiers, module.FullName, "source", module.Span);
                break;
            case TableFunctionSource table:
                AddReference(identifiers, lexicalIdentifiers, table.Name, "callable", table.Span);
                foreach (var argument in table.Arguments)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, argument);
                }
                break;
            case SubquerySource subquery:
                AddQueryReferences(identifiers, lexicalIdentifiers, declarations, subquery.Query);
                break;
            case JsonTableSource jsonTable:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, jsonTable.Json);
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, jsonTable.Path);
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, jsonTable.ColumnPath);
                break;
            case RowsFromWithOrdinalitySource rowsFrom:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, rowsFrom.FunctionCall);
                break;
            case SingleRowRelationSource relation:
                foreach (var field in relation.Fields)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, field.Value);
                }
                break;
            case MultiRowRelationSource relation:
                // Rows are flattened so that every field value of every row is walked. An empty
                // relation adds nothing.
                foreach (var field in relation.Rows.SelectMany(row => row))
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, field.Value);
                }
                break;
        }
    }

    /// <summary>
    /// Walks each projection's expression. Aliases are not references; AddProjectionDeclarations
    /// records them as declarations.
    /// </summary>
    private static void AddProjectionReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        IEnumerable<Projection> projections)
    {
        foreach (var projection in projections)
        {
            AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, projection.Expression);
        }
    }

    /// <summary>
    /// An assignment targets a column by name and reads whatever its value expression references.
    /// </summary>
    private static void AddAssignmentReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        Assignment assignment)
    {
        AddReference(identifiers, lexicalIdentifiers, assignment.TargetName, "column", assignment.Span);
        AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, assignment.Value);
    }

    /// <summary>
    /// Records the routine name as "callable", which groups with function, table function and
    /// procedure declarations, then walks each argument.
    /// </summary>
    private static void AddRoutineCallReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        RoutineCall call)
    {
        AddReference(identifiers, lexicalIdentifiers, call.Name, "callable", call.Span);
        foreach (var argument in call.Arguments)
        {
            AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, argument);
        }
    }

    /// <summary>
    /// Walks an expression tree and records identifier and call references. Expression types
    /// without a case, such as literals, add nothing, and neither do their children.
    /// </summary>
    private static void AddExpressionReferences(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        IReadOnlyList<ZendetoSyntaxDeclaration> declarations,
        ZendetoExpression expression)
    {
        switch (expression)
        {
            case IdentifierExpression identifier:
                // The kind is chosen by scanning all declarations for this name, with no scope
                // check. See IdentifierExpressionKind.
                AddReference(identifiers, lexicalIdentifiers, identifier.Name, IdentifierExpressionKind(identifier.Name, declarations), identifier.Span);
                break;
            case QualifiedIdentifierExpression qualified:
                // When the first part of a dotted name is a declared variable, that part gets its
                // own "variable" reference. For example, with procedure variable v, "v.total" adds
                // "v" on the span of v. It also adds "v.total", whose span is found via the last
                // part "total" and whose kind comes from "total" (column unless declared
                // otherwise).
                if (qualified.Parts.Count > 1 &&
                    declarations.Any(declaration => declaration.Kind == "variable" && MatchesName(declaration.Name, qualified.Parts[0])))
                {
                    AddReference(identifiers, lexicalIdentifiers, qualified.Parts[0], "variable", qualified.Span);
                }
                // The joined full name is stored as text. FindNameSpan looks up only the last
                // part, so the span is that part's token when it is found inside the qualified
                // span.
                AddReference(
                    identifiers,
                    lexicalIdentifiers,
                    string.Join('.', qualified.Parts),
                    IdentifierExpressionKind(qualified.Parts[^1], declarations),
                    qualified.Span);
                break;
            case BinaryExpression binary:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, binary.Left);
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, binary.Right);
                break;
            case CaseExpression caseExpression:
                foreach (var whenClause in caseExpression.WhenClauses)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, whenClause.Condition);
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, whenClause.Value);
                }
                if (caseExpression.ElseExpression is not null)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, caseExpression.ElseExpression);
                }
                break;
            case UnaryExpression unary:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, unary.Operand);
                break;
            case ParenthesizedExpression parenthesized:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, parenthesized.Inner);
                break;
            case FunctionCallExpression call:
                // Function calls record the name as "callable" whether or not a matching function
                // declaration exists.
                AddReference(identifiers, lexicalIdentifiers, call.Name, "callable", call.Span);
                foreach (var argument in call.Arguments)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, argument);
                }
                break;
            case JsonAccessorExpression accessor:
                AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, accessor.Receiver);
                if (accessor.Fallback is not null)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, accessor.Fallback);
                }
                break;
            case WindowExpression windowExpression:
                // The window function's name is found within the function's own span rather than
                // the whole window expression. Its arguments, partition keys and ordering keys are
                // then walked.
                AddReference(
                    identifiers,
                    lexicalIdentifiers,
                    windowExpression.Function.Name,
                    "callable",
                    windowExpression.Function.Span);
                foreach (var argument in windowExpression.Function.Arguments)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, argument);
                }
                foreach (var partition in windowExpression.PartitionBy)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, partition);
                }
                foreach (var ordering in windowExpression.OrderBy)
                {
                    AddExpressionReferences(identifiers, lexicalIdentifiers, declarations, ordering.Expression);
                }
                break;
        }
    }

    /// <summary>
    /// Records type references from a table type expression. A named type is recorded only if it is
    /// a plain dotted identifier: for example, "sales.Orders" counts, while "Array(Int32)" does
    /// not. Inline types add nothing, and a composite type records both of its sides recursively.
    /// </summary>
    private static void AddTypeExpressionReference(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        TableTypeExpression typeExpression)
    {
        switch (typeExpression)
        {
            case NamedTableTypeExpression named when IsDottedIdentifier(named.Name):
                AddReference(identifiers, lexicalIdentifiers, named.Name, "typeReference", named.Span);
                break;
            case InlineTableTypeExpression:
                break;
            case CompositeTableTypeExpression composite:
                AddTypeExpressionReference(identifiers, lexicalIdentifiers, composite.Left);
                AddTypeExpressionReference(identifiers, lexicalIdentifiers, composite.Right);
                break;
        }
    }

    /// <summary>
    /// Adds one reference whose text is the full name but whose span is narrowed, when possible, to
    /// the token of the name's last segment within the given span. If no such token exists, the
    /// reference covers the whole span handed in.
    /// </summary>
    private static void AddReference(
        List<ZendetoSyntaxIdentifier> identifiers,
        IReadOnlyList<ZendetoSyntaxIdentifier> lexicalIdentifiers,
        string name,
        string kind,
        SourceSpan span)
    {
        var nameSpan = FindNameSpan(lexicalIdentifiers, name, span);
        if (nameSpan.IsEmpty)
        {
            nameSpan = span;
        }

        identifiers.Add(new ZendetoSyntaxIdentifier(name, nameSpan, kind));
    }

    /// <summary>
    /// Declares what a query introduces locally: bindings (each followed by the declarations inside
    /// its own query), projection aliases, alias operations, cross-apply aliases and returning
    /// aliases. The query's source is not searched here, so names declared inside a subquery source
    /// are not collected.
    /// </summary>
    private static void AddQueryDeclarations(
        List<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        QueryExpression query)
    {
        if (query.Bindings is not null)
        {
            foreach (var binding in query.Bindings)
            {
                AddDeclaration(declarations, identifiers, binding.Name, "binding", binding.Span, isDocumentSymbol: false);
                AddQueryDeclarations(declarations, identifiers, binding.Query);
            }
        }

        foreach (var operation in query.Operations)
        {
            switch (operation)
            {
                // The property pattern requires a non-null projection list. A select without
                // projections matches no case and adds nothing.
                case SelectOperation { Projections: { } projections }:
                    AddProjectionDeclarations(declarations, identifiers, projections);
                    break;
                case AddColumnOperation addColumn:
                    AddProjectionDeclarations(declarations, identifiers, addColumn.Projections);
                    break;
                case AliasOperation alias:
                    AddDeclaration(declarations, identifiers, alias.Alias, "alias", alias.Span, isDocumentSymbol: false);
                    break;
                case CrossApplyOperation apply:
                    AddDeclaration(declarations, identifiers, apply.Alias, "alias", apply.Span, isDocumentSymbol: false);
                    break;
                case CrossApplyRowsFromOperation apply:
                    AddDeclaration(declarations, identifiers, apply.Alias, "alias", apply.Span, isDocumentSymbol: false);
                    break;
                case CrossApplySubqueryOperation apply:
                    AddDeclaration(declarations, identifiers, apply.Alias, "alias", apply.Span, isDocumentSymbol: false);
                    AddQueryDeclarations(declarations, identifiers, apply.Query);
                    break;
                case SetOperation set:
                    AddQueryDeclarations(declarations, identifiers, set.Query);
                    break;
                case GroupOperation group:
                    AddProjectionDeclarations(declarations, identifiers, group.Aggregates);
                    break;
                case TypedGroupOperation group:
                    AddProjectionDeclarations(declarations, identifiers, group.Aggregates);
                    break;
                case ReturningOperation returning:
                    AddProjectionDeclarations(declarations, identifiers, returning.Projections);
                    break;
                case ReturningWithOperation returning:
                    AddDeclaration(declarations, identifiers, returning.OldAlias, "alias", returning.Span, isDocumentSymbol: false);
                    AddDeclaration(declarations, identifiers, returning.NewAlias, "alias", returning.Span, isDocumentSymbol: false);
                    AddProjectionDeclarations(declarations, identifiers, returning.Projections);
                    break;
            }
        }
    }

    /// <summary>
    /// Each projection with a non-blank alias declares that alias. Projections without an alias
    /// declare nothing.
    /// </summary>
    private static void AddProjectionDeclarations(
        List<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        IEnumerable<Projection> projections)
    {
        foreach (var projection in projections)
        {
            if (!string.IsNullOrWhiteSpace(projection.Alias))
            {
                AddDeclaration(declarations, identifiers, projection.Alias!, "alias", projection.Span, isDocumentSymbol: false);
            }
        }
    }

    /// <summary>
    /// Finds local declarations in a procedure body, recursing through every nested block.
    /// Variables come from declarations and for-loop headers. Queries and embedded statements
    /// inside the body add their own declarations.
    /// </summary>
    private static void AddProcedureDeclarations(
        List<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        IEnumerable<ExecutableStatement> statements)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case ProcedureVariableDeclarationStatement variable:
                    AddDeclaration(declarations, identifiers, variable.Name, "variable", variable.Span, isDocumentSymbol: false);
                    break;
                case ProcedureIfStatement branch:
                    AddProcedureDeclarations(declarations, identifiers, branch.ThenBody);
                    AddProcedureDeclarations(declarations, identifiers, branch.ElseBody);
                    break;
                case ProcedureCaseStatement branch:
                    foreach (var whenClause in branch.WhenClauses)
                    {
                        AddProcedureDeclarations(declarations, identifiers, whenClause.Body);
                    }
                    AddProcedureDeclarations(declarations, identifiers, branch.ElseBody);
                    break;
                case ProcedureWhileStatement loop:
                    AddProcedureDeclarations(declarations, identifiers, loop.Body);
                    break;
                case ProcedureForStatement loop:
                    // The for-loop variable is declared with the whole loop span as its search
                    // window. Its name span is therefore the first matching token anywhere in the
                    // loop.
                    AddDeclaration(declarations, identifiers, loop.VariableName, "variable", loop.Span, isDocumentSymbol: false);
                    AddQueryDeclarations(declarations, identifiers, loop.Query);
                    AddProcedureDeclarations(declarations, identifiers, loop.Body);
                    break;
                case ProcedureLoopStatement loop:
                    AddProcedureDeclarations(declarations, identifiers, loop.Body);
                    break;
                case ProcedureEmbeddedQueryStatement embeddedQuery:
                    AddQueryDeclarations(declarations, identifiers, embeddedQuery.Query);
                    break;
                case ProcedureEmbeddedStatement embeddedStatement:
                    AddStatementDeclarations(declarations, identifiers, embeddedStatement.Statement);
                    break;
            }
        }
    }

    /// <summary>
    /// Handles statements embedded in a procedure: views, materialized views, tables with their
    /// columns, and queries. Any other embedded statement type declares nothing.
    /// </summary>
    private static void AddStatementDeclarations(
        List<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        ZendetoStatement statement)
    {
        switch (statement)
        {
            case ViewStatement view:
                AddDeclaration(declarations, identifiers, view.Name, "view", view.Span);
                AddQueryDeclarations(declarations, identifiers, view.Query);
                break;
            case MaterializedViewStatement view:
                AddDeclaration(declarations, identifiers, view.Name, "materializedView", view.Span);
                AddQueryDeclarations(declarations, identifiers, view.Query);
                break;
            case TableDeclarationStatement table:
                AddDeclaration(declarations, identifiers, table.Name, "table", table.Span);
                foreach (var column in table.Columns)
                {
                    AddDeclaration(declarations, identifiers, column.Name, "column", column.Span, isDocumentSymbol: false);
                }
                break;
            case QueryStatement query:
                AddQueryDeclarations(declarations, identifiers, query.Query);
                break;
        }
    }

    /// <summary>
    /// Finds a declaration's name span in three steps. First it looks within the declaration's own
    /// span, then for a single occurrence anywhere in the document, and finally it takes the whole
    /// span. For example, a view "sales.daily" spanning 0–60 with a token "daily" at 13–18 gets the
    /// name span 13–18.
    /// </summary>
    private static void AddDeclaration(
        List<ZendetoSyntaxDeclaration> declarations,
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        string name,
        string kind,
        SourceSpan span,
        bool isDocumentSymbol = true)
    {
        var nameSpan = FindNameSpan(identifiers, name, span);
        if (nameSpan.IsEmpty)
        {
            // Only used when the local search fails. An unambiguous name elsewhere in the document
            // is taken as the name's location.
            nameSpan = FindUniqueNameSpan(identifiers, name);
        }

        if (nameSpan.IsEmpty)
        {
            nameSpan = span;
        }

        declarations.Add(new ZendetoSyntaxDeclaration(name, kind, span, nameSpan, isDocumentSymbol));
    }

    /// <summary>
    /// Finds the earliest token inside the fallback span whose text equals the name's last segment,
    /// ignoring case. The list includes keyword entries, so only the text decides. The search
    /// widens to the whole document only when nothing matches inside and the span reaches outside
    /// the range the lexical tokens cover. Returns SourceSpan.None when nothing is found.
    /// </summary>
    private static SourceSpan FindNameSpan(
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        string name,
        SourceSpan fallback)
    {
        var unqualified = UnqualifiedName(name);
        var match = identifiers
            .Where(identifier =>
                identifier.Span.Start.Offset >= fallback.Start.Offset &&
                identifier.Span.End.Offset <= fallback.End.Offset &&
                string.Equals(identifier.Text, unqualified, StringComparison.OrdinalIgnoreCase))
            .OrderBy(identifier => identifier.Span.Start.Offset)
            .Select(identifier => identifier.Span)
            .FirstOrDefault(SourceSpan.None);

        // With lexical tokens covering 0–500, a span of 600–650 counts as outside, so the whole
        // document is searched. A span of 100–150 with no match returns None instead.
        if (!match.IsEmpty || !IsGeneratedSpanOutsideLexicalSource(identifiers, fallback))
            return match;

        return identifiers
            .Where(identifier => string.Equals(identifier.Text, unqualified, StringComparison.OrdinalIgnoreCase))
            .OrderBy(identifier => identifier.Span.Start.Offset)
            .Select(identifier => identifier.Span)
            .FirstOrDefault(SourceSpan.None);
    }

    /// <summary>
    /// Returns a span only when the name's last segment occurs exactly once among all tokens.
    /// Take(2) is enough to tell one match from several. For example, "orders" appearing at 10 and
    /// 90 yields None.
    /// </summary>
    private static SourceSpan FindUniqueNameSpan(
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        string name)
    {
        var unqualified = UnqualifiedName(name);
        var matches = identifiers
            .Where(identifier => string.Equals(identifier.Text, unqualified, StringComparison.OrdinalIgnoreCase))
            .OrderBy(identifier => identifier.Span.Start.Offset)
            .Select(identifier => identifier.Span)
            .Take(2)
            .ToArray();

        return matches.Length == 1 ? matches[0] : SourceSpan.None;
    }

    /// <summary>
    /// A span counts as outside when it starts before the first token or ends after the last token.
    /// An empty span, or an empty token list, is never treated as outside.
    /// </summary>
    private static bool IsGeneratedSpanOutsideLexicalSource(
        IReadOnlyList<ZendetoSyntaxIdentifier> identifiers,
        SourceSpan span)
    {
        if (span.IsEmpty || identifiers.Count == 0)
            return false;

        var lexicalStart = identifiers.Min(identifier => identifier.Span.Start.Offset);
        var lexicalEnd = identifiers.Max(identifier => identifier.Span.End.Offset);
        return span.Start.Offset < lexicalStart || span.End.Offset > lexicalEnd;
    }

    /// <summary>
    /// Classes a bare name by scanning every declaration in the document. The order of preference
    /// is parameter, then variable, then value, and anything else becomes "column". Scope is
    /// ignored: a name declared as a parameter in any routine is a parameter everywhere, even where
    /// a value of the same name exists.
    /// </summary>
    private static string IdentifierExpressionKind(string name, IReadOnlyList<ZendetoSyntaxDeclaration> declarations)
    {
        if (declarations.Any(declaration => declaration.Kind == "parameter" && MatchesName(declaration.Name, name)))
        {
            return "parameter";
        }

        if (declarations.Any(declaration => declaration.Kind == "variable" && MatchesName(declaration.Name, name)))
        {
            return "variable";
        }

        if (declarations.Any(declaration => declaration.Kind == "value" && MatchesName(declaration.Name, name)))
        {
            return "value";
        }

        return "column";
    }

    /// <summary>
    /// Maps an identifier kind onto a legend name. Kinds without their own entry fall to
    /// "variable": for example value, alias, binding, importAlias, schema, index, columnRecipe and
    /// lexical "identifier".
    /// </summary>
    private static string SemanticTokenKind(string identifierKind) => identifierKind switch
    {
        "keyword" => "keyword",
        "using" or "import" => "namespace",
        "type" or "typeReference" => "type",
        "table" or "source" or "view" or "materializedView" => "class",
        "tableFunction" or "function" or "callable" or "procedure" => "function",
        "extensionMethod" => "method",
        "parameter" => "parameter",
        "column" => "property",
        _ => "variable"
    };

    /// <summary>
    /// Decides whether a declaration of one kind can be the target of a reference of another kind.
    /// Lexical "identifier" and "keyword" references accept any declaration. A "typeReference" may
    /// point at a table. Otherwise the two kinds must share a ReferenceGroup. For example, a
    /// "source" reference accepts a view, but a "column" reference accepts only "column"
    /// declarations, since column has no group of its own.
    /// </summary>
    private static bool DeclarationCanSatisfyReference(string referenceKind, string declarationKind)
    {
        if (referenceKind is "identifier" or "keyword" ||
            string.Equals(referenceKind, declarationKind, StringComparison.Ordinal))
        {
            return true;
        }

        if (referenceKind == "typeReference" && declarationKind == "table")
        {
            return true;
        }

        return string.Equals(ReferenceGroup(referenceKind), ReferenceGroup(declarationKind), StringComparison.Ordinal);
    }

    /// <summary>
    /// Symmetric compatibility between two references for find-references. Equal kinds, the
    /// table/typeReference pair in either direction, or a shared ReferenceGroup all count. Unlike
    /// DeclarationCanSatisfyReference, lexical kinds get no wildcard.
    /// </summary>
    private static bool ReferenceKindsCompatible(string requestedKind, string candidateKind)
    {
        if (string.Equals(requestedKind, candidateKind, StringComparison.Ordinal))
        {
            return true;
        }

        if ((requestedKind == "typeReference" && candidateKind == "table") ||
            (requestedKind == "table" && candidateKind == "typeReference"))
        {
            return true;
        }

        return string.Equals(ReferenceGroup(requestedKind), ReferenceGroup(candidateKind), StringComparison.Ordinal);
    }

    /// <summary>
    /// Buckets kinds that can stand for one another: anything usable as a query source, anything
    /// callable, and value-like names. Kinds not listed group only with themselves. That is why
    /// table and typeReference need the explicit pairing in the two checks above.
    /// </summary>
    private static string ReferenceGroup(string kind) => kind switch
    {
        "using" or "import" => "namespace",
        "table" or "alias" or "source" or "view" or "materializedView" or "importAlias" or "binding" => "source",
        "function" or "callable" or "tableFunction" or "procedure" => "callable",
        "type" or "typeReference" => "type",
        "extensionMethod" => "method",
        "value" or "variable" or "parameter" => "value",
        "index" or "uniqueIndex" => "index",
        _ => kind
    };

    /// <summary>
    /// Names match ignoring case when they are equal in full, when either side's last segment
    /// equals the other in full, or when both last segments are equal. For example, "db.users"
    /// matches "users", and "a.users" matches "b.users" through the last comparison.
    /// </summary>
    private static bool MatchesName(string declarationName, string identifierText)
    {
        return string.Equals(declarationName, identifierText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(UnqualifiedName(declarationName), identifierText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(declarationName, UnqualifiedName(identifierText), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(UnqualifiedName(declarationName), UnqualifiedName(identifierText), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the text after the last dot: "a.b.c" gives "c", a name without dots is returned
    /// unchanged, and "a." gives an empty string.
    /// </summary>
    private static string UnqualifiedName(string name)
    {
        var separator = name.LastIndexOf('.');
        return separator < 0 ? name : name[(separator + 1)..];
    }

    /// <summary>
    /// True only for non-blank text made of dot-separated parts, each starting with a letter or
    /// underscore and continuing with letters, digits or underscores. The first loop drops empty
    /// parts, so the final check is what rejects "a..b", ".a" and "a.".
    /// </summary>
    private static bool IsDottedIdentifier(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var part in text.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Length == 0 || !IsIdentifierStart(part[0]))
                return false;

            if (part.Any(character => !IsIdentifierPart(character)))
                return false;
        }

        return text.Split('.', StringSplitOptions.None).All(part => part.Length > 0);
    }

    private static bool IsIdentifierStart(char character) =>
        character == '_' || char.IsLetter(character);

    private static bool IsIdentifierPart(char character) =>
        character == '_' || char.IsLetterOrDigit(character);

    /// <summary>
    /// Compares start and end offsets plus start and end lines. Columns are not compared.
    /// </summary>
    private static bool SameSpan(SourceSpan left, SourceSpan right)
    {
        return left.Start.Offset == right.Start.Offset &&
               left.End.Offset == right.End.Offset &&
               left.Start.Line == right.Start.Line &&
               left.End.Line == right.End.Line;
    }

    /// <summary>
    /// Tokens treated as keywords, both when walking unnamed tree nodes and when reclassifying
    /// leftover lexical identifiers. The comparer ignores case, so entries listed in two casings
    /// collapse into one, and so does the repeated "using". A collection initializer calls Add,
    /// which simply returns false for such duplicates.
    /// </summary>
    private static readonly HashSet<string> KeywordTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "using", "import", "val", "type", "alias", "column", "recipe", "view",
        "materialized", "refresh", "drop", "table", "index", "unique", "using",
        "function", "procedure", "call", "native", "rawSql64", "where", "select",
        "addColumn", "removeColumn", "innerJoin", "leftJoin", "rightJoin", "fullJoin",
        "crossApply", "outerApply", "groupBy", "having", "orderBy", "limit", "offset",
        "distinct", "distinctOn", "union", "unionAll", "prewhere", "arrayJoin",
        "leftArrayJoin", "limitBy", "sample", "settings", "format", "SAMPLE",
        "FORMAT", "SETTINGS", "Nested", "JSON", "Object", "Map", "Tuple", "Int8", "Int16",
        "Int32", "Int64", "UInt8", "UInt16", "UInt32", "UInt64",
        "Float32", "Float64", "boolean", "tinyint", "integer", "bigint",
        "double", "precision", "varchar", "char", "text", "timestamp", "intersect", "except",
        "update", "insert", "delete", "mergeInto", "returning", "returningWith", "jsonTable",
        "rowsFromWithOrdinality", "TRUE", "FALSE", "NULL"
    };
}
