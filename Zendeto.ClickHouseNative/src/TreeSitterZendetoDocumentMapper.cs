/*
 * Turns a Tree-sitter syntax tree of a Zendeto document into semantic statement, query, expression
 * and table-type records, and collects diagnostics as it goes instead of stopping at the first
 * problem. Map(string) builds the tree through the syntax gate for the configured dialect and
 * passes its root to the second Map overload. That overload unwraps each top-level child and sends
 * it through TryMapNode, which fans out into query mapping (MapQuery, MapQuerySource,
 * MapQueryStep), expression mapping (MapExpression) and table-type mapping. Every builder reads
 * child nodes by field name. The *OrDiagnostic helpers record an error and return a placeholder
 * when a field is absent or has the wrong node type. The diagnostic bag and source text are
 * instance state that each Map call resets, and the bag is merged with the syntax diagnostics at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Maps a Tree-sitter parse tree into the semantic AST and collects diagnostics along the way.
/// Mapping never throws for missing or unexpected nodes. Instead it records a ZENDETO_PARSE_ERROR or
/// the dialect's unsupported-feature code and substitutes a placeholder (an empty name, "UNKNOWN",
/// MissingExpression, an empty query), so one pass reports every problem it finds.
/// </summary>
public sealed class TreeSitterZendetoDocumentMapper
{
    /// <summary>
    /// Every mapping helper writes into this bag. Map clears it before walking a tree, so errors
    /// from an earlier document don't appear in a later result. Because the bag lives on the
    /// instance, one mapper should map one document at a time.
    /// </summary>
    private readonly Zendeto.Native.Core.DiagnosticBag _diagnostics = new();
    /// <summary>
    /// Each Map call replaces this. Spans built with GetSpan (the document span, case-when spans,
    /// JSON accessor spans and composite table type spans) are sliced from it, so it must be the
    /// same text whose offsets the tree's nodes carry. The empty starting value is only used before
    /// the first Map call.
    /// </summary>
    private SourceText _source = SourceText.From("");
    /// <summary>
    /// Supplies the display name and the unsupported-feature code used in diagnostics. Map(string)
    /// also passes it to the syntax gate, so parsing and mapping agree on the dialect.
    /// </summary>
    private readonly ZendetoSyntaxDialect _dialect;

    public TreeSitterZendetoDocumentMapper(ZendetoSyntaxDialect? dialect = null)
    {
        // A null argument selects the ClickHouse dialect.
        _dialect = dialect ?? ZendetoSyntaxDialect.ClickHouse;
    }

    /// <summary>
    /// Parses and maps in one call. The using declaration disposes the Tree-sitter document once
    /// mapping returns. This works because the mapped records are built from strings, spans and
    /// other mapped records, never from tree nodes.
    /// </summary>
    public Zendeto.Native.Core.ZendetoParseResult Map(string source)
    {
        using var document = TreeSitterClickHouseSyntaxGate.CreateDocument(source, _dialect);
        // The gate's syntax diagnostics are handed on so they come first in the merged list.
        return Map(source, document.RootNode, document.SyntaxDiagnostics);
    }

    /// <summary>
    /// Maps a tree that has already been parsed. When syntaxDiagnostics is given, those entries
    /// come first in the result and take precedence over equal mapper diagnostics during
    /// deduplication.
    /// </summary>
    public Zendeto.Native.Core.ZendetoParseResult Map(
        string source,
        ZendetoTreeSitterNode root,
        IReadOnlyList<Zendeto.Native.Core.ZendetoDiagnostic>? syntaxDiagnostics = null)
    {
        // Both resets must happen before any helper records a diagnostic or builds a span.
        // Otherwise errors or offsets from the previous document would mix into this one.
        _diagnostics.Clear();
        _source = SourceText.From(source);
        var statements = new List<Zendeto.Native.Core.ZendetoStatement>();
        // Each top-level named child may be a header or a statement wrapper around the real node.
        // Children that map to nothing add no statement: ERROR nodes, json views and unsupported
        // node types. So the statement count can be lower than the child count.
        foreach (var headerOrStatement in root.NamedChildren())
        {
            var node = Unwrap(headerOrStatement);
            // MapNodeStatements yields zero or one statement per child, so this loop adds at most
            // one entry per top-level node.
            foreach (var statement in MapNodeStatements(node))
            {
                statements.Add(statement);
            }
        }

        // The document span runs from offset 0 for source.Length characters. It covers the whole
        // text, whatever the spans of the first and last statements are.
        var document = new Zendeto.Native.Core.ZendetoDocument(statements, _source.GetSpan(0, source.Length));
        // Mapper diagnostics are read only after the whole walk has finished. Diagnostics recorded
        // by lazily enumerated iterators are therefore all present.
        return new Zendeto.Native.Core.ZendetoParseResult(document, MergeDiagnostics(syntaxDiagnostics, _diagnostics.Diagnostics));
    }

    /// <summary>
    /// Merges the two diagnostic lists. When the mapper list is empty, the syntax list is copied as
    /// is. Otherwise deduplication by DiagnosticKey runs, keeping the first occurrence in
    /// syntax-then-mapper order, so a wrapper unwrapped more than once is reported once.
    /// </summary>
    private static IReadOnlyList<Zendeto.Native.Core.ZendetoDiagnostic> MergeDiagnostics(
        IReadOnlyList<Zendeto.Native.Core.ZendetoDiagnostic>? syntaxDiagnostics,
        IReadOnlyList<Zendeto.Native.Core.ZendetoDiagnostic> mapperDiagnostics)
    {
        // With no syntax diagnostics, only the mapper list needs deduplicating. DistinctBy keeps
        // the first of each key, so the order in which errors were recorded is kept.
        if (syntaxDiagnostics is null || syntaxDiagnostics.Count == 0)
        {
            return mapperDiagnostics.DistinctBy(DiagnosticKey).ToArray();
        }

        if (mapperDiagnostics.Count == 0)
        {
            return syntaxDiagnostics.ToArray();
        }

        // The capacity is an upper bound. An entry is dropped only when its key equals that of an
        // earlier entry.
        var merged = new List<Zendeto.Native.Core.ZendetoDiagnostic>(syntaxDiagnostics.Count + mapperDiagnostics.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var diagnostic in syntaxDiagnostics.Concat(mapperDiagnostics))
        {
            // seen.Add returns false for a key that is already present. For example, two
            // ZENDETO_PARSE_ERROR errors with the same message and span offsets 10 to 14 produce
            // the same key, so only the first is kept.
            if (seen.Add(DiagnosticKey(diagnostic)))
            {
                merged.Add(diagnostic);
            }
        }

        return merged;
    }

    /// <summary>
    /// Builds an ordinal comparison key from code, severity, message and the start and end offsets
    /// of the span. Nothing else about the span takes part. The fields are joined with a
    /// control-character separator, so code "A" with message "BC" can't collide with code "AB" and
    /// message "C".
    /// </summary>
    private static string DiagnosticKey(Zendeto.Native.Core.ZendetoDiagnostic diagnostic)
    {
        return $"{diagnostic.Code}\u001F{diagnostic.Severity}\u001F{diagnostic.Message}\u001F{diagnostic.Span.Start.Offset}\u001F{diagnostic.Span.End.Offset}";
    }

    /// <summary>
    /// Adapts TryMapNode's out-parameter result to a sequence of zero or one statements, so Map can
    /// iterate it directly. This is an iterator: the node is mapped only when Map enumerates it,
    /// and its diagnostics are recorded at that point.
    /// </summary>
    private IEnumerable<Zendeto.Native.Core.ZendetoStatement> MapNodeStatements(ZendetoTreeSitterNode node)
    {
        // Map has already unwrapped this node, and TryMapNode unwraps it once more. For a wrapper
        // without a body, each call records the same error at the same span. MergeDiagnostics
        // later collapses those copies into one.
        node = Unwrap(node);
        if (!TryMapNode(node, out var statement) || statement is null)
        {
            yield break;
        }

        yield return statement;
    }

    /// <summary>
    /// Dispatches on the unwrapped node type to one statement builder. Every known statement type
    /// returns true, even when its builder had to put in placeholders, so true does not mean the
    /// node mapped without errors. False is returned, with a null statement, in three cases: ERROR
    /// nodes (no diagnostic here), json view declarations, and unknown node types (both record the
    /// dialect's unsupported-feature code).
    /// </summary>
    private bool TryMapNode(ZendetoTreeSitterNode node, out Zendeto.Native.Core.ZendetoStatement? statement)
    {
        node = Unwrap(node);
        switch (node.Type)
        {
            // Schema and using headers both read the dotted 'schema' field. Only the context
            // wording in a possible diagnostic differs.
            case "schema_header":
                statement = new Zendeto.Native.Core.SchemaStatement(DottedNameFieldTextOrDiagnostic(node, "schema", "physical schema"), node.Span);
                return true;
            case "using_header":
                statement = new Zendeto.Native.Core.UsingStatement(DottedNameFieldTextOrDiagnostic(node, "schema", "using schema"), node.Span);
                return true;
            case "import_header":
                statement = MapImport(node);
                return true;
            case "raw_sql_stmt":
                statement = MapRawSql(node);
                return true;
            case "native_routine_wrapper_stmt":
                statement = MapNativeRoutineWrapper(node);
                return true;
            // A view name is read as a dotted name, whereas a materialized view name below must be
            // a single identifier node. A field node of any other type gives the materialized view
            // an empty name and a diagnostic.
            case "view_def":
                statement = new Zendeto.Native.Core.ViewStatement(
                    DottedNameFieldTextOrDiagnostic(node, "name", "view name"),
                    MapQueryFieldOrEmpty(node, "body", "view body"),
                    node.Span);
                return true;
            case "json_view_def":
                // The message names the dialect through DisplayName, so it reads correctly for
                // whichever dialect the mapper was built with.
                Unsupported($"json view declarations are Oracle-specific syntax and are not supported by {_dialect.DisplayName}.", node);
                statement = null;
                return false;
            case "materialized_view_def":
                statement = new Zendeto.Native.Core.MaterializedViewStatement(
                    IdentifierFieldTextOrDiagnostic(node, "name", "materialized view name"),
                    MapQueryFieldOrEmpty(node, "body", "materialized view body"),
                    node.Span);
                return true;
            case "refresh_materialized_view_stmt":
                statement = new Zendeto.Native.Core.RefreshMaterializedViewStatement(
                    DottedNameFieldTextOrDiagnostic(node, "target", "refresh materialized view target"),
                    node.Span);
                return true;
            case "drop_materialized_view_stmt":
                statement = new Zendeto.Native.Core.DropMaterializedViewStatement(
                    DottedNameFieldTextOrDiagnostic(node, "target", "drop materialized view target"),
                    node.Span);
                return true;
            // The strict flag only changes the wording of the name diagnostic inside MapTable.
            // Both table kinds produce the same TableDeclarationStatement shape.
            case "table_def":
                statement = MapTable(node, strict: false);
                return true;
            case "strict_table_def":
                statement = MapTable(node, strict: true);
                return true;
            case "function_def":
                statement = MapFunction(node);
                return true;
            case "table_function_def":
                statement = MapTableFunction(node);
                return true;
            case "procedure_def":
                statement = MapProcedure(node);
                return true;
            case "call_stmt":
                // At the top level the routine call is wrapped in a CallStatement that reuses the
                // call's span, which MapRoutineCall takes from this node. Inside procedures the
                // same RoutineCall is used directly as an executable statement.
                var call = MapRoutineCall(node);
                statement = new Zendeto.Native.Core.CallStatement(call, call.Span);
                return true;
            case "executable_stmt":
                // An executable statement must carry its query in a 'body' field of type
                // query_expr. A bare query_expr at the top level is mapped directly in the next
                // case.
                statement = new Zendeto.Native.Core.QueryStatement(MapQueryFieldOrEmpty(node, "body", "executable statement body"), node.Span);
                return true;
            case "query_expr":
                statement = new Zendeto.Native.Core.QueryStatement(MapQuery(node), node.Span);
                return true;
            case "value_def":
                statement = MapValue(node);
                return true;
            case "type_def":
                statement = MapTypeAlias(node);
                return true;
            case "extension_def":
                statement = MapExtension(node);
                return true;
            case "column_recipe_def":
                statement = MapColumnRecipe(node);
                return true;
            case "index_def":
                statement = MapIndex(node);
                return true;
            // ERROR nodes add no statement, and this method records no diagnostic for them.
            case "ERROR":
                statement = null;
                return false;
            default:
                // Anything not listed, including a header or statement wrapper that Unwrap could
                // not open, is reported with the dialect's unsupported-feature code and skipped.
                Unsupported($"Unsupported Tree-sitter statement node '{node.Type}'.", node);
                statement = null;
                return false;
        }
    }

    /// <summary>
    /// The payload is Base64 text whose decoded bytes are read as UTF-8. A missing payload becomes
    /// an empty string, which decodes to zero bytes: the result is empty SQL with only the
    /// missing-field diagnostic. Encoding.UTF8 replaces invalid byte sequences instead of throwing,
    /// so only FormatException from malformed Base64 needs catching.
    /// </summary>
    private RawSqlStatement MapRawSql(ZendetoTreeSitterNode node)
    {
        var payload = RawPayloadFieldTextOrDiagnostic(node, "payload", "rawSql64 payload");
        try
        {
            return new RawSqlStatement(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)), node.Span);
        }
        catch (FormatException)
        {
            // Malformed Base64 still produces a statement, with empty SQL and the node's span, so
            // the document keeps one entry per raw SQL node.
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Invalid rawSql64 payload.", node.Span);
            return new RawSqlStatement("", node.Span);
        }
    }

    private ImportStatement MapImport(ZendetoTreeSitterNode node)
    {
        // With no aliases field the import has no bindings and no diagnostic. The module name is
        // still required and is reported if absent.
        var aliases = node.ChildByFieldName("aliases");
        var bindings = aliases == null
            ? Array.Empty<ImportBinding>()
            : aliases.ChildrenByFieldName("alias").Select(MapImportBinding).ToArray();
        return new Zendeto.Native.Core.ImportStatement(
            DottedNameFieldTextOrDiagnostic(node, "module", "import module"),
            bindings,
            node.Span);
    }

    /// <summary>
    /// A missing local name falls back to the exported name, as in an import of a without a rename.
    /// </summary>
    private ImportBinding MapImportBinding(ZendetoTreeSitterNode alias)
    {
        // The exported name is required. When it can't be read it becomes empty and a diagnostic
        // is recorded.
        var exported = IdentifierFieldTextOrDiagnostic(alias, "exported", "import alias exported name");
        // An absent local field gives null silently, and a local field of the wrong type gives
        // null after a diagnostic. Both become an empty string here, so the fallback below applies
        // to both. Whenever the exported name is non-empty, the binding therefore gets a non-empty
        // local name.
        var local = OptionalIdentifierFieldTextOrDiagnostic(alias, "local", "import alias local name") ?? "";
        if (local.Length == 0)
        {
            local = exported;
        }

        return new Zendeto.Native.Core.ImportBinding(exported, local, alias.Span);
    }

    /// <summary>
    /// The wrapper becomes a statement that carries only its kind text. This method records a
    /// diagnostic only when that kind can't be read.
    /// </summary>
    private UnsupportedNativeRoutineWrapperStatement MapNativeRoutineWrapper(ZendetoTreeSitterNode node)
    {
        return new Zendeto.Native.Core.UnsupportedNativeRoutineWrapperStatement(
            NativeRoutineWrapperKindOrDiagnostic(node.ChildByFieldName("kind"), node.Span),
            node.Span);
    }

    private string NativeRoutineWrapperKindOrDiagnostic(ZendetoTreeSitterNode? node, SourceSpan fallbackSpan)
    {
        // The kind field may hold the kind node itself or a native_routine_wrapper_kind node whose
        // own 'kind' field holds it. Both shapes are accepted.
        var wrapper = node?.Type == "native_routine_wrapper_kind"
            ? node.ChildByFieldName("kind")
            : node;

        // Maps the four kind node types to display words. Any other type, or a missing node, gives
        // an empty string and falls through to the error below.
        var kind = wrapper?.Type switch
        {
            "native_clickhouse_routine_kind" => "clickhouse routine",
            "native_function_kind" => "function",
            "native_procedure_kind" => "procedure",
            "native_routine_kind" => "routine",
            _ => ""
        };
        if (kind.Length > 0)
        {
            return kind;
        }

        // The reported type prefers the inner node, then the outer node, then "<missing>". The
        // span follows the same order and ends with the statement's span. After the error the kind
        // falls back to "routine", so a statement is still produced.
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter native routine wrapper kind field while mapping the C# semantic AST; got '" + (wrapper?.Type ?? node?.Type ?? "<missing>") + "'.",
            wrapper?.Span ?? node?.Span ?? fallbackSpan);
        return "routine";
    }

    /// <summary>
    /// A value declaration needs a name and a body expression. A missing body becomes a
    /// MissingExpression, and a diagnostic names the value definition body.
    /// </summary>
    private ValueDeclarationStatement MapValue(ZendetoTreeSitterNode node)
    {
        var name = IdentifierFieldTextOrDiagnostic(node, "name", "value definition name");
        var body = node.ChildByFieldName("body");
        return new Zendeto.Native.Core.ValueDeclarationStatement(
            name,
            body != null ? MapExpression(body) : MissingRequiredExpression(node, "value definition body"),
            node.Span);
    }

    /// <summary>
    /// The body of a type alias is a table type expression, not a scalar expression, so it goes
    /// through MapTableTypeExpression.
    /// </summary>
    private TypeAliasStatement MapTypeAlias(ZendetoTreeSitterNode node)
    {
        var name = IdentifierFieldTextOrDiagnostic(node, "name", "type alias name");
        var body = node.ChildByFieldName("body");
        return new Zendeto.Native.Core.TypeAliasStatement(
            name,
            body != null ? MapTableTypeExpression(body) : MissingTableTypeExpression(node, "type alias body"),
            node.Span);
    }

    /// <summary>
    /// A missing receiver records a diagnostic and uses an empty named type. A missing body gives
    /// an extension with no methods and records nothing.
    /// </summary>
    private ExtensionDeclarationStatement MapExtension(ZendetoTreeSitterNode node)
    {
        var body = node.ChildByFieldName("body");
        var receiver = node.ChildByFieldName("receiver");
        return new Zendeto.Native.Core.ExtensionDeclarationStatement(
            receiver != null ? MapTableTypeExpression(receiver) : MissingTableTypeExpression(node, "extension receiver type"),
            body == null ? Array.Empty<ExtensionMethodDeclaration>() : body.ChildrenByFieldName("method").Select(MapExtensionMethod).ToArray(),
            node.Span);
    }

    /// <summary>
    /// Each method has a name, parameters and a body that must be a query_expr. A body of any other
    /// type becomes an empty query, with a diagnostic.
    /// </summary>
    private ExtensionMethodDeclaration MapExtensionMethod(ZendetoTreeSitterNode method)
    {
        return new Zendeto.Native.Core.ExtensionMethodDeclaration(
            IdentifierFieldTextOrDiagnostic(method, "name", "extension method name"),
            MapExtensionParameters(method),
            MapQueryFieldOrEmpty(method, "body", "extension method body"),
            method.Span);
    }

    /// <summary>
    /// A column recipe needs a name, a receiver table type and a query body. Each missing part is
    /// replaced by its placeholder, with a diagnostic.
    /// </summary>
    private ColumnRecipeDeclarationStatement MapColumnRecipe(ZendetoTreeSitterNode node)
    {
        var name = IdentifierFieldTextOrDiagnostic(node, "name", "column recipe name");
        var receiver = node.ChildByFieldName("receiver");
        return new Zendeto.Native.Core.ColumnRecipeDeclarationStatement(
            name,
            receiver != null ? MapTableTypeExpression(receiver) : MissingTableTypeExpression(node, "column recipe receiver type"),
            MapQueryFieldOrEmpty(node, "body", "column recipe body"),
            node.Span);
    }

    /// <summary>
    /// Index expressions are optional and default to none. The method name is optional and stays
    /// null when absent. The predicate is optional too. Uniqueness is simply whether a 'unique'
    /// child exists, whatever its text.
    /// </summary>
    private IndexDeclarationStatement MapIndex(ZendetoTreeSitterNode node)
    {
        var expressionsNode = node.ChildByFieldName("expressions");
        var expressions = expressionsNode != null
            ? ScalarExpressions(expressionsNode).Select(MapExpression).ToArray()
            : Array.Empty<Zendeto.Native.Core.ZendetoExpression>();
        var predicateNode = node.ChildByFieldName("predicate");
        return new Zendeto.Native.Core.IndexDeclarationStatement(
            IdentifierFieldTextOrDiagnostic(node, "name", "index name"),
            DottedNameFieldTextOrDiagnostic(node, "table", "index table"),
            expressions,
            OptionalIdentifierFieldTextOrDiagnostic(node, "method", "index method"),
            predicateNode == null ? null : MapExpression(predicateNode),
            Unique: node.ChildByFieldName("unique") != null,
            node.Span);
    }

    /// <summary>
    /// Chooses between a configured table block and a constrained table type from the type of the
    /// 'body' child. Any other body, including a missing one, is reported and gives a table with no
    /// columns.
    /// </summary>
    private Zendeto.Native.Core.TableDeclarationStatement MapTable(ZendetoTreeSitterNode node, bool strict)
    {
        var name = DottedNameFieldTextOrDiagnostic(node, "name", strict ? "strict table name" : "table name");
        var body = node.ChildByFieldName("body");
        if (body?.Type == "configured_table_body")
        {
            return MapConfiguredTable(name, body, node.Span);
        }
        // This branch is also taken when the body is missing, because null?.Type is null and
        // differs from the expected type.
        if (body?.Type != "constrained_table_type_expr")
        {
            _diagnostics.AddError(
                "ZENDETO_PARSE_ERROR",
                "Expected Tree-sitter table body field while mapping the C# semantic AST; got '" + (body?.Type ?? "<missing>") + "'.",
                body?.Span ?? node.Span);
            return new Zendeto.Native.Core.TableDeclarationStatement(
                name,
                Array.Empty<ColumnDeclaration>(),
                null,
                node.Span);
        }

        var typeNode = body.ChildByFieldName("type");
        // Only an inline table type yields columns. A constrained body without a 'type' field, or
        // with a named or composite type, gives zero columns without a diagnostic of its own.
        var columns = typeNode == null
            ? Array.Empty<ColumnDeclaration>()
            : MapTableTypeColumns(typeNode);
        var constraints = body.ChildByFieldName("constraints");
        // Only the one child that ChildByFieldName returns for 'constraint' is mapped.
        // MapWithoutOverlaps returns null when either column is unreadable, so the table then
        // carries no constraint.
        var withoutOverlaps = constraints?.ChildByFieldName("constraint") == null
            ? null
            : MapWithoutOverlaps(constraints.ChildByFieldName("constraint")!);
        return new Zendeto.Native.Core.TableDeclarationStatement(name, columns, withoutOverlaps, node.Span);
    }

    /// <summary>
    /// Walks the option assignments of a configured table. The 'columns' option, matched
    /// case-insensitively, supplies the column list. Every other option with a non-blank name is
    /// reported as unsupported, using one of two messages.
    /// </summary>
    private Zendeto.Native.Core.TableDeclarationStatement MapConfiguredTable(
        string name,
        ZendetoTreeSitterNode configured,
        SourceSpan span)
    {
        IReadOnlyList<ColumnDeclaration> columns = Array.Empty<ColumnDeclaration>();
        foreach (var assignment in configured.ChildrenByFieldName("assignment"))
        {
            var optionName = IdentifierFieldTextOrDiagnostic(assignment, "name", "configured table option name");
            // When 'columns' appears more than once, the last assignment whose value is an
            // inline_table_type wins. A value of any other type is ignored here. If no assignment
            // sets columns, the count check below reports it.
            if (optionName.Equals("columns", StringComparison.OrdinalIgnoreCase))
            {
                var value = assignment.ChildByFieldName("value");
                if (value != null && value.Type == "inline_table_type")
                {
                    columns = MapColumns(value);
                }
                continue;
            }

            // A blank name means IdentifierFieldTextOrDiagnostic has already recorded an error, so
            // the option is skipped rather than reported a second time.
            if (!string.IsNullOrWhiteSpace(optionName))
            {
                // This match is case-sensitive, unlike the 'columns' check. 'ENGINE', for example,
                // gets the generic prototype message instead of the platform-specific one.
                var isClickHouseSpecific = optionName is "engine" or "index" or "indexes";
                if (isClickHouseSpecific)
                {
                    Unsupported($"Configured table option '{optionName}' is ClickHouse-specific syntax and is not supported by {_dialect.DisplayName}.", assignment);
                }
                else
                {
                    Unsupported($"Configured table option '{optionName}' is not supported by the C# {_dialect.DisplayName} prototype.", assignment);
                }
            }
        }

        // Only the count is checked. A columns assignment whose inline type declares zero columns
        // triggers this error just as a missing one does.
        if (columns.Count == 0)
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Configured table block requires columns = [...].", configured.Span);
        }

        // A configured table gets no withoutOverlaps constraint; that slot is passed as null.
        return new Zendeto.Native.Core.TableDeclarationStatement(name, columns, null, span);
    }

    /// <summary>
    /// Both columns are required. When either is unreadable the method returns null, so the table
    /// carries no constraint rather than a half-filled one. The diagnostics for the missing names
    /// are still recorded.
    /// </summary>
    private WithoutOverlapsConstraint? MapWithoutOverlaps(ZendetoTreeSitterNode node)
    {
        var left = IdentifierFieldTextOrDiagnostic(node, "left", "withoutOverlaps left column");
        var right = IdentifierFieldTextOrDiagnostic(node, "right", "withoutOverlaps right column");
        if (left.Length == 0 || right.Length == 0)
        {
            return null;
        }

        return new WithoutOverlapsConstraint(left, right, node.Span);
    }

    /// <summary>
    /// Parameters are optional and default to none. The body is a required scalar expression; a
    /// missing body becomes a MissingExpression, with a diagnostic.
    /// </summary>
    private FunctionDeclarationStatement MapFunction(ZendetoTreeSitterNode node)
    {
        var name = DottedNameFieldTextOrDiagnostic(node, "name", "function name");
        var parameters = node.ChildByFieldName("parameters") == null
            ? Array.Empty<RoutineParameter>()
            : MapParameters(node.ChildByFieldName("parameters")!);
        var bodyNode = node.ChildByFieldName("body");
        var body = bodyNode == null
            ? MissingRequiredExpression(node, "function body")
            : MapExpression(bodyNode);
        return new Zendeto.Native.Core.FunctionDeclarationStatement(name, parameters, body, node.Span);
    }

    /// <summary>
    /// The return type yields columns only when it is an inline table type. A named or composite
    /// return type leaves the list empty. The body must be a query_expr.
    /// </summary>
    private TableFunctionDeclarationStatement MapTableFunction(ZendetoTreeSitterNode node)
    {
        var name = DottedNameFieldTextOrDiagnostic(node, "name", "table function name");
        var parameters = node.ChildByFieldName("parameters") == null
            ? Array.Empty<RoutineParameter>()
            : MapParameters(node.ChildByFieldName("parameters")!);
        var returnTypeNode = node.ChildByFieldName("return_type");
        var returnType = returnTypeNode == null
            ? Array.Empty<ColumnDeclaration>()
            : MapTableTypeColumns(returnTypeNode);
        return new Zendeto.Native.Core.TableFunctionDeclarationStatement(
            name,
            parameters,
            returnType,
            MapQueryFieldOrEmpty(node, "body", "table function body"),
            node.Span);
    }

    /// <summary>
    /// Unlike a function, a procedure without a body gets an empty statement list and no
    /// diagnostic.
    /// </summary>
    private ProcedureDeclarationStatement MapProcedure(ZendetoTreeSitterNode node)
    {
        var name = DottedNameFieldTextOrDiagnostic(node, "name", "procedure name");
        var parameters = node.ChildByFieldName("parameters") == null
            ? Array.Empty<RoutineParameter>()
            : MapParameters(node.ChildByFieldName("parameters")!);
        var bodyNode = node.ChildByFieldName("body");
        var body = bodyNode == null
            ? Array.Empty<ExecutableStatement>()
            : MapProcedureBlock(bodyNode);
        return new Zendeto.Native.Core.ProcedureDeclarationStatement(name, parameters, body, node.Span);
    }

    /// <summary>
    /// SelectMany is needed because each statement node yields zero or one executable statements.
    /// Missing or unsupported statements yield nothing, so the block can be shorter than its child
    /// list.
    /// </summary>
    private IReadOnlyList<ExecutableStatement> MapProcedureBlock(ZendetoTreeSitterNode block)
    {
        return block.ChildrenByFieldName("statement")
            .SelectMany(MapProcedureStatement)
            .ToArray();
    }

    /// <summary>
    /// Accepts either a procedure_statement wrapper, read through its 'statement' field, or the
    /// statement node itself. The result is an iterator, so a statement is mapped only when
    /// MapProcedureBlock's ToArray enumerates it.
    /// </summary>
    private IEnumerable<ExecutableStatement> MapProcedureStatement(ZendetoTreeSitterNode wrapper)
    {
        var node = wrapper.Type == "procedure_statement" ? wrapper.ChildByFieldName("statement") : wrapper;
        if (node == null)
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter procedure statement field while mapping the C# semantic AST.", wrapper.Span);
            yield break;
        }

        // Unwrap also strips any generic header or statement wrappers before the switch looks at
        // the type.
        node = Unwrap(node);
        switch (node.Type)
        {
            case "variable_def":
            {
                var name = IdentifierFieldTextOrDiagnostic(node, "name", "procedure variable name");
                var type = TypeNameFieldTextOrDiagnostic(node, "type", "procedure variable type");
                // The initial value is optional. A variable without one maps to a null
                // initializer, with no diagnostic.
                var initial = node.ChildByFieldName("initial_value");
                yield return new Zendeto.Native.Core.ProcedureVariableDeclarationStatement(
                    name,
                    type,
                    initial != null ? MapExpression(initial) : null,
                    node.Span);
                break;
            }
            case "assignment_stmt":
            {
                // The assignment target is read as a dotted name, so a qualified target such as
                // a.b is accepted. A missing value becomes a MissingExpression, with a diagnostic.
                var target = DottedNameFieldTextOrDiagnostic(node, "target", "procedure assignment target");
                var value = node.ChildByFieldName("value");
                yield return new Zendeto.Native.Core.ProcedureAssignmentStatement(
                    target,
                    value != null ? MapExpression(value) : MissingRequiredExpression(node, "procedure assignment value"),
                    node.Span);
                break;
            }
            case "if_stmt":
            {
                var condition = node.ChildByFieldName("condition");
                // The then-branch is required and the else-branch optional. An else_body field
                // that exists but isn't a procedure_block is still reported.
                yield return new Zendeto.Native.Core.ProcedureIfStatement(
                    condition != null ? MapExpression(condition) : MissingRequiredExpression(node, "procedure if condition"),
                    MapProcedureBlockFieldOrEmpty(node, "then_body", "procedure if then body", required: true),
                    MapProcedureBlockFieldOrEmpty(node, "else_body", "procedure if else body", required: false),
                    node.Span);
                break;
            }
            case "case_stmt":
            {
                // Without a 'match' expression this is a searched case, where each when condition
                // stands alone. With one, each when clause is compared against the match value.
                var match = node.ChildByFieldName("match");
                var matchExpression = match != null ? MapExpression(match) : null;
                // Each when clause needs a condition and a procedure_block body. A case statement
                // with no when clauses maps to an empty list, and this code records nothing for
                // it.
                var whenClauses = node.ChildrenByFieldName("when_clause")
                    .Select(when =>
                    {
                        var condition = when.ChildByFieldName("condition");
                        return new Zendeto.Native.Core.ProcedureCaseWhen(
                            condition != null ? MapExpression(condition) : MissingRequiredExpression(when, "procedure case condition"),
                            MapProcedureBlockFieldOrEmpty(when, "body", "procedure case when body", required: true),
                            when.Span);
                    })
                    .ToArray();
                var elseClause = node.ChildByFieldName("else_clause");
                yield return new Zendeto.Native.Core.ProcedureCaseStatement(
                    matchExpression,
                    whenClauses,
                    elseClause == null ? Array.Empty<ExecutableStatement>() : MapProcedureBlockFieldOrEmpty(elseClause, "body", "procedure case else body", required: true),
                    node.Span);
                break;
            }
            case "while_stmt":
            {
                var condition = node.ChildByFieldName("condition");
                yield return new Zendeto.Native.Core.ProcedureWhileStatement(
                    condition != null ? MapExpression(condition) : MissingRequiredExpression(node, "procedure while condition"),
                    MapProcedureBlockFieldOrEmpty(node, "body", "procedure while body", required: true),
                    node.Span);
                break;
            }
            case "for_stmt":
                // The loop variable must be a single identifier and the query a query_expr. A
                // wrong query node becomes an empty query, with a diagnostic.
                yield return new Zendeto.Native.Core.ProcedureForStatement(
                    IdentifierFieldTextOrDiagnostic(node, "iterator", "procedure for iterator"),
                    MapQueryFieldOrEmpty(node, "query", "procedure for query"),
                    MapProcedureBlockFieldOrEmpty(node, "body", "procedure for body", required: true),
                    node.Span);
                break;
            case "loop_stmt":
                yield return new Zendeto.Native.Core.ProcedureLoopStatement(
                    MapProcedureBlockFieldOrEmpty(node, "body", "procedure loop body", required: true),
                    node.Span);
                break;
            case "return_stmt":
            {
                var value = node.ChildByFieldName("value");
                // The return value is optional. A bare return maps to a null value, with no
                // diagnostic.
                yield return new Zendeto.Native.Core.ProcedureReturnStatement(value != null ? MapExpression(value) : null, node.Span);
                break;
            }
            case "call_stmt":
                // The routine call goes in without a CallStatement wrapper, which top-level calls
                // get.
                yield return MapRoutineCall(node);
                break;
            case "embedded_executable_stmt":
                // A 'query' field is preferred. Otherwise the nested 'statement' is mapped through
                // TryMapNode, so any statement kind accepted at the top level can be embedded.
                // When both fail, the generic unsupported message is added to whatever TryMapNode
                // itself recorded.
                var embeddedQuery = node.ChildByFieldName("query");
                if (embeddedQuery != null)
                {
                    yield return new Zendeto.Native.Core.ProcedureEmbeddedQueryStatement(MapQuery(embeddedQuery), node.Span);
                }
                else if (TryMapEmbeddedStatement(node, out var embeddedStatement))
                {
                    yield return new Zendeto.Native.Core.ProcedureEmbeddedStatement(embeddedStatement!, node.Span);
                }
                else
                {
                    Unsupported("Unsupported embedded procedure statement.", node);
                }
                break;
            default:
                // Unknown procedure statement types are reported with the dialect's
                // unsupported-feature code and produce nothing.
                Unsupported($"Unsupported procedure statement node '{node.Type}'.", node);
                break;
        }
    }

    /// <summary>
    /// Returns true only when a 'statement' field exists and TryMapNode both accepts it and
    /// produces a non-null statement. In every other case the out value is reset to null.
    /// </summary>
    private bool TryMapEmbeddedStatement(ZendetoTreeSitterNode node, out Zendeto.Native.Core.ZendetoStatement? statement)
    {
        var payloadNode = node.ChildByFieldName("statement");
        if (payloadNode != null && TryMapNode(payloadNode, out statement) && statement != null)
        {
            return true;
        }

        statement = null;
        return false;
    }

    /// <summary>
    /// Has three outcomes. A procedure_block child is mapped. An absent optional child gives an
    /// empty block silently. Anything else gives an empty block after an error: an absent required
    /// child, or a child of another type even for an optional field.
    /// </summary>
    private IReadOnlyList<ExecutableStatement> MapProcedureBlockFieldOrEmpty(
        ZendetoTreeSitterNode node,
        string fieldName,
        string context,
        bool required)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "procedure_block")
        {
            return MapProcedureBlock(child);
        }

        // Only an absent child is excused for optional fields. A present child of the wrong type
        // falls through and is reported.
        if (child == null && !required)
        {
            return Array.Empty<ExecutableStatement>();
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter procedure_block field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return Array.Empty<ExecutableStatement>();
    }

    /// <summary>
    /// Each 'column' child becomes a column with a name and a type text. A column with an
    /// unreadable type keeps its name and gets the type "UNKNOWN" from
    /// TypeNameFieldTextOrDiagnostic.
    /// </summary>
    private IReadOnlyList<Zendeto.Native.Core.ColumnDeclaration> MapColumns(ZendetoTreeSitterNode inlineType)
    {
        return inlineType.ChildrenByFieldName("column").Select(column =>
        {
            var name = IdentifierFieldTextOrDiagnostic(column, "name", "column definition name");
            var typeName = TypeNameFieldTextOrDiagnostic(column, "type", "column definition type");
            return new Zendeto.Native.Core.ColumnDeclaration(name, typeName, column.Span);
        }).ToArray();
    }

    /// <summary>
    /// Only an inline type yields columns. A named type, a composite type (++, --, &amp;&amp;) or a
    /// placeholder gives an empty list and no extra diagnostic here. Diagnostics recorded while
    /// mapping the type itself are kept.
    /// </summary>
    private IReadOnlyList<Zendeto.Native.Core.ColumnDeclaration> MapTableTypeColumns(ZendetoTreeSitterNode type)
    {
        return MapTableTypeExpression(type) is Zendeto.Native.Core.InlineTableTypeExpression inlineType
            ? inlineType.Columns
            : Array.Empty<Zendeto.Native.Core.ColumnDeclaration>();
    }

    /// <summary>
    /// Each parameter needs an identifier name and a readable type_name. A bad type becomes
    /// "UNKNOWN", with a diagnostic, and the parameter stays in the list.
    /// </summary>
    private IReadOnlyList<RoutineParameter> MapParameters(ZendetoTreeSitterNode list)
    {
        return list.ChildrenByFieldName("parameter").Select(parameter =>
        {
            var name = IdentifierFieldTextOrDiagnostic(parameter, "name", "scalar parameter name");
            var type = TypeNameFieldTextOrDiagnostic(parameter, "type", "scalar parameter type");
            return new RoutineParameter(name, type, parameter.Span);
        }).ToArray();
    }

    /// <summary>
    /// Arguments are optional. A call without an 'arguments' field has an empty argument list.
    /// </summary>
    private RoutineCall MapRoutineCall(ZendetoTreeSitterNode node)
    {
        var name = DottedNameFieldTextOrDiagnostic(node, "name", "routine call name");
        var args = node.ChildByFieldName("arguments") == null
            ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
            : ScalarExpressions(node.ChildByFieldName("arguments")!).Select(MapExpression).ToArray();
        return new RoutineCall(name, args, node.Span);
    }

    /// <summary>
    /// Accepts only a node of type query_expr. Any other node type, even a query body such as
    /// simple_query_expr, is reported and replaced by an empty query. That empty query has a
    /// TableSource with an empty name, no operations, and the parent node's span.
    /// </summary>
    private Zendeto.Native.Core.QueryExpression MapQueryFieldOrEmpty(
        ZendetoTreeSitterNode node,
        string fieldName,
        string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "query_expr")
        {
            return MapQuery(child);
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter query_expr field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return new Zendeto.Native.Core.QueryExpression(new TableSource("", node.Span), Array.Empty<Zendeto.Native.Core.QueryOperation>(), node.Span);
    }

    /// <summary>
    /// Recursive dispatcher. A query_expr delegates to its 'body'; the other four query forms each
    /// have their own builder. Because both the wrapper and its body are accepted, callers may pass
    /// either.
    /// </summary>
    private Zendeto.Native.Core.QueryExpression MapQuery(ZendetoTreeSitterNode node)
    {
        node = Unwrap(node);
        if (node.Type == "query_expr")
        {
            var body = node.ChildByFieldName("body");
            if (body != null)
            {
                return MapQuery(body);
            }

            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter query_expr body field while mapping the C# semantic AST.", node.Span);
            return new Zendeto.Native.Core.QueryExpression(new TableSource("", node.Span), Array.Empty<Zendeto.Native.Core.QueryOperation>(), node.Span);
        }

        if (node.Type == "schema_qualified_query_expr")
        {
            return MapSchemaQualifiedQuery(node);
        }

        if (node.Type == "module_qualified_query_expr")
        {
            return MapModuleQualifiedQuery(node);
        }

        if (node.Type == "simple_query_expr")
        {
            return MapSimpleQuery(node);
        }

        // Every remaining case is treated as standard_query_expr. Any other type is reported and
        // replaced by the empty placeholder query.
        if (node.Type != "standard_query_expr")
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", $"Unsupported query node '{node.Type}'.", node.Span);
            return new Zendeto.Native.Core.QueryExpression(new TableSource("", node.Span), Array.Empty<Zendeto.Native.Core.QueryOperation>(), node.Span);
        }

        var bindingsNode = node.ChildByFieldName("bindings");
        // Bindings stay null when there is no 'bindings' field, which is distinct from an empty
        // binding list.
        var bindings = bindingsNode == null ? null : MapBindings(bindingsNode);
        var sourceNode = node.ChildByFieldName("source");
        if (sourceNode == null)
        {
            // A query without a source keeps its bindings but skips its steps entirely. Those
            // steps are not mapped, and none of their errors are reported.
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected query source.", node.Span);
            return new Zendeto.Native.Core.QueryExpression(new TableSource("", node.Span), Array.Empty<Zendeto.Native.Core.QueryOperation>(), node.Span, bindings);
        }

        // Each step can yield zero, one or two operations; a limit with an offset gives two.
        // SelectMany flattens them in step order.
        var operations = node.ChildrenByFieldName("step").SelectMany(MapQueryStep).ToArray();
        return new Zendeto.Native.Core.QueryExpression(MapQuerySource(sourceNode), operations, node.Span, bindings);
    }

    /// <summary>
    /// The source is read as a plain name through QuerySourceNameTextOrDiagnostic, so a simple
    /// query's source is a TableSource. Subqueries, row literals and table functions are handled
    /// only by the standard form.
    /// </summary>
    private Zendeto.Native.Core.QueryExpression MapSimpleQuery(ZendetoTreeSitterNode node)
    {
        var bindingsNode = node.ChildByFieldName("bindings");
        var bindings = bindingsNode == null ? null : MapBindings(bindingsNode);
        var sourceNode = node.ChildByFieldName("source");
        var tableName = QuerySourceNameTextOrDiagnostic(sourceNode, "simple query source", node.Span);
        // When the name can't be read, the helper records 'Expected Tree-sitter simple query
        // source…' and this adds 'Expected query source.'. The two messages differ, so
        // deduplication keeps both.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected query source.", node.Span);
        }

        var operations = node.ChildrenByFieldName("step").SelectMany(MapQueryStep).ToArray();
        return new Zendeto.Native.Core.QueryExpression(new TableSource(tableName, sourceNode?.Span ?? node.Span), operations, node.Span, bindings);
    }

    /// <summary>
    /// The shape matches the simple form, minus the second empty-name error. When the source is a
    /// schema_qualified_query_source_prefix, the name joins its schema and source identifiers with
    /// a dot: schema 'sales' with source 'orders' gives 'sales.orders'.
    /// </summary>
    private Zendeto.Native.Core.QueryExpression MapSchemaQualifiedQuery(ZendetoTreeSitterNode node)
    {
        var bindingsNode = node.ChildByFieldName("bindings");
        var bindings = bindingsNode == null ? null : MapBindings(bindingsNode);
        var sourceNode = node.ChildByFieldName("source");
        var tableName = QuerySourceNameTextOrDiagnostic(sourceNode, "schema-qualified query source", node.Span);
        var operations = node.ChildrenByFieldName("step").SelectMany(MapQueryStep).ToArray();
        return new Zendeto.Native.Core.QueryExpression(
            new TableSource(tableName, sourceNode?.Span ?? node.Span),
            operations,
            node.Span,
            bindings);
    }

    /// <summary>
    /// Always records an error, because the unquoted module form is rejected. The query is still
    /// built with a TableSource, so its steps are mapped and their errors reported too. For module
    /// 'm', namespace 'n' and source 's', the name is 'm.n.s', and the message suggests the quoted
    /// form "m.n.s".
    /// </summary>
    private Zendeto.Native.Core.QueryExpression MapModuleQualifiedQuery(ZendetoTreeSitterNode node)
    {
        var bindingsNode = node.ChildByFieldName("bindings");
        var bindings = bindingsNode == null ? null : MapBindings(bindingsNode);
        var sourceNode = node.ChildByFieldName("source");
        var tableName = QuerySourceNameTextOrDiagnostic(sourceNode, "module-qualified query source", node.Span);
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Unquoted module source '{tableName}' is no longer supported. Quote the full module source name, for example \"{tableName}\".",
            sourceNode?.Span ?? node.Span);
        var operations = node.ChildrenByFieldName("step").SelectMany(MapQueryStep).ToArray();
        return new Zendeto.Native.Core.QueryExpression(
            new TableSource(tableName, sourceNode?.Span ?? node.Span),
            operations,
            node.Span,
            bindings);
    }

    /// <summary>
    /// Each binding needs a name and a 'body' that is a query_expr. Bindings keep the order that
    /// ChildrenByFieldName returns.
    /// </summary>
    private IReadOnlyList<QueryBinding> MapBindings(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("binding").Select(binding =>
        {
            var name = IdentifierFieldTextOrDiagnostic(binding, "name", "with binding name");
            var body = MapQueryFieldOrEmpty(binding, "body", "with binding body");
            return new QueryBinding(name, body, binding.Span);
        }).ToArray();
    }

    /// <summary>
    /// Checks fields in a fixed order: subquery, single row, multiple rows, then name. The first
    /// field present decides, so a node with both a subquery and a name becomes a subquery source.
    /// </summary>
    private Zendeto.Native.Core.QuerySource MapQuerySource(ZendetoTreeSitterNode node)
    {
        node = Unwrap(node);
        var subquery = node.ChildByFieldName("subquery");
        if (subquery != null)
        {
            // The subquery source gets an empty alias. MapApply later takes the alias from the
            // query's alias steps and falls back to this empty one.
            return new SubquerySource(MapQuery(subquery), "", node.Span);
        }

        var row = node.ChildByFieldName("row");
        if (row != null)
        {
            return new SingleRowRelationSource(MapRelationFields(row), node.Span);
        }

        var rows = node.ChildByFieldName("rows");
        if (rows != null)
        {
            // Only single_row_relation children count. Other named children of 'rows' are dropped
            // without a diagnostic.
            var literalRows = rows.NamedChildren()
                .Where(child => child.Type == "single_row_relation")
                .Select(MapRelationFields)
                .ToArray();
            return new MultiRowRelationSource(literalRows, node.Span);
        }

        var nameNode = node.ChildByFieldName("name");
        var name = QuerySourceNameTextOrDiagnostic(nameNode, "query source name", node.Span);
        // A blank name has already been reported by the helper. An empty TableSource is returned,
        // and any 'arguments' field is ignored.
        if (string.IsNullOrWhiteSpace(name))
        {
            return new TableSource("", node.Span);
        }

        if (nameNode?.Type == "quoted_module_query_source")
        {
            // The unquoted name is split on dots; trimmed blank segments are ignored. Fewer than
            // three segments is an error, but the ModuleSource is still returned with the full
            // name. "a.b.c" passes, while "a.b" triggers the error and the hint to drop the
            // quotes.
            var segments = name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length < 3)
            {
                _diagnostics.AddError(
                    "ZENDETO_PARSE_ERROR",
                    $"Quoted module source '{name}' must include at least one module path segment and an exported source name. Use {name} without quotes for SQL schema-qualified sources.",
                    nameNode.Span);
            }

            return new ModuleSource(name, nameNode.Span);
        }

        var arguments = node.ChildByFieldName("arguments");
        if (arguments != null)
        {
            // All arguments are mapped before the name is inspected, so their diagnostics are
            // recorded whichever source kind results.
            var argumentExpressions = ScalarExpressions(arguments).Select(MapExpression).ToArray();
            // jsonTable is matched case-insensitively and has two forms: a descriptor as the
            // second argument, or five positional arguments.
            if (name.Equals("jsonTable", StringComparison.OrdinalIgnoreCase))
            {
                if (MapJsonTableDescriptor(arguments) is { } descriptor)
                {
                    // In the descriptor form the row path is fixed to the root '$'. Column name,
                    // type and path come from the descriptor's single field. The path is rebuilt
                    // as a single-quoted string literal spanning the descriptor's path node.
                    return new JsonTableSource(
                        argumentExpressions.ElementAtOrDefault(0) ?? MissingRequiredExpression(node, "jsonTable JSON argument"),
                        new LiteralExpression("'$'", LiteralKind.String, node.Span),
                        descriptor.ColumnName,
                        descriptor.ColumnType,
                        new LiteralExpression($"'{descriptor.Path}'", LiteralKind.String, descriptor.PathSpan),
                        node.Span);
                }

                // Positional form: JSON value, row path (default '$'), column name, column type,
                // column path (default '$'). A missing JSON value becomes a MissingExpression. A
                // missing or unreadable name or type gives an empty string, with a diagnostic.
                return new JsonTableSource(
                    argumentExpressions.ElementAtOrDefault(0) ?? MissingRequiredExpression(node, "jsonTable JSON argument"),
                    argumentExpressions.ElementAtOrDefault(1) ?? new LiteralExpression("'$'", LiteralKind.String, node.Span),
                    JsonTableIdentifierOrLiteralArgumentText(argumentExpressions, 2, "jsonTable column name", arguments.Span),
                    JsonTableIdentifierOrLiteralArgumentText(argumentExpressions, 3, "jsonTable column type", arguments.Span),
                    argumentExpressions.ElementAtOrDefault(4) ?? new LiteralExpression("'$'", LiteralKind.String, node.Span),
                    node.Span);
            }

            if (name.Equals("rowsFromWithOrdinality", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first argument is used. A missing one becomes a MissingExpression, with
                // a diagnostic, and any extra arguments are left out.
                return new RowsFromWithOrdinalitySource(
                    argumentExpressions.ElementAtOrDefault(0)
                    ?? MissingRequiredExpression(node, "rowsFromWithOrdinality query argument"),
                    node.Span);
            }

            // Any other name with an argument list becomes a generic table function source, which
            // keeps every mapped argument in order.
            return new TableFunctionSource(name, argumentExpressions, node.Span);
        }

        return new TableSource(name, node.Span);
    }

    /// <summary>
    /// Only relation_field children count. Other named children of the row are skipped without a
    /// diagnostic.
    /// </summary>
    private IReadOnlyList<Zendeto.Native.Core.RelationLiteralField> MapRelationFields(ZendetoTreeSitterNode row)
    {
        return row.NamedChildren()
            .Where(child => child.Type == "relation_field")
            .Select(MapRelationField)
            .ToArray();
    }

    private Zendeto.Native.Core.RelationLiteralField MapRelationField(ZendetoTreeSitterNode field)
    {
        // The name is raw node text, taken without a node-type check. A blank or whitespace-only
        // name is reported and stored as the empty string.
        var name = field.ChildByFieldName("name")?.Text ?? "";
        var value = field.ChildByFieldName("value");
        if (string.IsNullOrWhiteSpace(name))
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected row literal field name while mapping the C# semantic AST.", field.Span);
            name = "";
        }

        return new Zendeto.Native.Core.RelationLiteralField(
            name,
            value == null ? MissingRequiredExpression(field, "row literal field value") : MapExpression(value),
            field.Span);
    }

    /// <summary>
    /// Returns null without a diagnostic when the second argument is not a json_table_descriptor
    /// once its expression wrappers are peeled off. The caller then uses the positional form. Only
    /// the one field that ChildByFieldName returns is read.
    /// </summary>
    private JsonTableDescriptor? MapJsonTableDescriptor(ZendetoTreeSitterNode argumentsNode)
    {
        var secondArgument = ScalarExpressions(argumentsNode).ElementAtOrDefault(1);
        var secondArgumentExpression = secondArgument == null ? null : UnwrapExpressionWrapper(secondArgument);
        if (secondArgumentExpression?.Type != "json_table_descriptor")
        {
            return null;
        }

        var field = secondArgumentExpression.ChildByFieldName("field");
        if (field == null)
        {
            return null;
        }

        var columnName = JsonTableFieldNameOrDiagnostic(field, "JSON_TABLE descriptor column name");
        var pathNode = field.ChildByFieldName("path");
        var accessor = pathNode?.ChildByFieldName("accessor");
        // The column type comes from the path's accessor: int gives INTEGER, bool gives BOOLEAN,
        // and anything else gives TEXT, including a missing accessor.
        var columnType = JsonTableColumnType(accessor);
        return new JsonTableDescriptor(
            columnName,
            JsonTablePathTextOrDiagnostic(pathNode, "JSON_TABLE descriptor path", field.Span),
            columnType,
            pathNode?.Span ?? field.Span);
    }

    /// <summary>
    /// Descends through precedence-level wrapper nodes by their 'body' field until it reaches
    /// another node type or a wrapper without a body. It is static and records nothing, so it is
    /// used only to inspect a node's type, never to map it.
    /// </summary>
    private static ZendetoTreeSitterNode UnwrapExpressionWrapper(ZendetoTreeSitterNode node)
    {
        while (node.Type is "scalar_expr" or "logical_or_expr" or "comparison_expr" or "logical_and_expr" or "additive_expr" or "multiplicative_expr" or "unary_expr" or "primary_expr")
        {
            var body = node.ChildByFieldName("body");
            if (body == null)
            {
                break;
            }

            node = body;
        }

        return node;
    }

    /// <summary>
    /// Accepts a query_step wrapper, read through its 'step' field, or a bare step. limit_step is
    /// handled first because it is the only step that can produce two operations, a limit followed
    /// by an offset.
    /// </summary>
    private IEnumerable<Zendeto.Native.Core.QueryOperation> MapQueryStep(ZendetoTreeSitterNode node)
    {
        var step = node.Type == "query_step" ? node.ChildByFieldName("step") : node;
        if (step == null)
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter query step field while mapping the C# semantic AST.", node.Span);
            yield break;
        }

        step = Unwrap(step);
        if (step.Type == "limit_step")
        {
            var count = step.ChildByFieldName("count");
            // A missing count becomes the literal 0, with no diagnostic. For a count of 10 with an
            // offset of 20, this yields LimitOperation(10) followed by OffsetOperation(20), both
            // spanning the step.
            yield return new Zendeto.Native.Core.LimitOperation(count != null ? MapExpression(count) : new LiteralExpression("0", LiteralKind.Number, step.Span), step.Span);
            var offset = step.ChildByFieldName("offset");
            if (offset != null)
            {
                yield return new Zendeto.Native.Core.OffsetOperation(MapExpression(offset), step.Span);
            }

            yield break;
        }

        // Maps each step kind to one operation, or to null for none. where and qualify without a
        // predicate give null and no diagnostic. The platform-specific steps (prewhere, sample,
        // array join, limitBy, settings, format) become generic ExtensionMethodOperation records
        // named after the method. Unknown step types go to UnsupportedStep.
        Zendeto.Native.Core.QueryOperation? operation = step.Type switch
        {
            "select_step" => MapSelect(step),
            "where_step" => step.ChildByFieldName("predicate") is { } wherePredicate
                ? new Zendeto.Native.Core.WhereOperation(MapExpression(wherePredicate), step.Span)
                : null,
            "prewhere_step" => MapClickHouseUnaryStep(step, "prewhere"),
            "sample_step" => MapClickHouseUnaryStep(step, "sample"),
            "array_join_step" => MapClickHouseArrayJoin(step),
            "remove_column_step" => MapRemoveColumn(step),
            "add_column_step" => MapAddColumn(step),
            "row_shape_step" => new Zendeto.Native.Core.RowShapeOperation(
                step.ChildByFieldName("type") == null ? [] : MapColumns(step.ChildByFieldName("type")!),
                step.Span),
            "distinct_step" => new Zendeto.Native.Core.DistinctOperation(step.Span),
            "distinct_on_step" => new Zendeto.Native.Core.DistinctOnOperation(
                step.ChildByFieldName("expressions") == null
                    ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
                    : ScalarExpressions(step.ChildByFieldName("expressions")!).Select(MapExpression).ToArray(),
                step.Span),
            "group_step" => MapGroup(step),
            "join_step" => MapJoin(step),
            "apply_step" => MapApply(step),
            "union_step" => MapSet("UNION", step),
            "union_all_step" => MapSet("UNION ALL", step),
            "except_step" => MapSet("EXCEPT", step),
            "intersect_step" => MapSet("INTERSECT", step),
            "order_by_step" => new Zendeto.Native.Core.OrderByOperation(
                step.ChildByFieldName("orderings") == null
                    ? Array.Empty<Zendeto.Native.Core.Ordering>()
                    : SortExpressions(step.ChildByFieldName("orderings")!).Select(MapOrdering).ToArray(),
                step.Span),
            "offset_step" => new Zendeto.Native.Core.OffsetOperation(
                step.ChildByFieldName("count") == null
                    ? new LiteralExpression("0", LiteralKind.Number, step.Span)
                    : MapExpression(step.ChildByFieldName("count")!),
                step.Span),
            "limit_by_step" => MapClickHouseLimitBy(step),
            "settings_step" => MapClickHouseSettings(step),
            "format_step" => MapClickHouseFormat(step),
            "alias_step" => new Zendeto.Native.Core.AliasOperation(AliasFieldTextOrDiagnostic(step), step.Span),
            "qualify_step" => step.ChildByFieldName("predicate") is { } qualifyPredicate
                ? new Zendeto.Native.Core.QualifyOperation(MapExpression(qualifyPredicate), step.Span)
                : null,
            "returning_step" => new Zendeto.Native.Core.ReturningOperation(
                step.ChildByFieldName("projections") == null
                    ? Array.Empty<Zendeto.Native.Core.Projection>()
                    : ColumnExpressions(step.ChildByFieldName("projections")!).Select(MapProjection).ToArray(),
                step.Span),
            "returning_with_step" => MapReturningWith(step),
            "insert_step" => new Zendeto.Native.Core.InsertOperation(IdentifierFieldTextOrDiagnostic(step, "target", "insert target"), step.Span),
            "update_step" => MapUpdate(step),
            "delete_step" => new Zendeto.Native.Core.DeleteOperation(null, step.Span),
            "delete_from_step" => new Zendeto.Native.Core.DeleteOperation(IdentifierFieldTextOrDiagnostic(step, "target", "deleteFrom target"), step.Span),
            "merge_into_step" => MapMerge(step),
            "sticky_method_invocation" => MapStickyMethod(step),
            _ => UnsupportedStep(step)
        };
        // Null results are filtered here, so builders can drop a step simply by returning null
        // after recording whatever diagnostic applies.
        if (operation != null)
        {
            yield return operation;
        }
    }

    /// <summary>
    /// The dialect's unsupported code is recorded only for names in the known-unsupported list.
    /// Other unrecognised steps add no operation and no unsupported diagnostic. A step without a
    /// readable method name is still reported by StepMethodNameOrDiagnostic.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation? UnsupportedStep(ZendetoTreeSitterNode step)
    {
        var method = StepMethodNameOrDiagnostic(step, "query step");
        if (method != null && IsKnownUnsupportedQueryStep(method))
        {
            _diagnostics.AddError(
                _dialect.UnsupportedFeatureCode,
                UnsupportedQueryStepMessage(method),
                step.Span);
        }

        return null;
    }

    /// <summary>
    /// A 'type' field selects the typed form, which projects by a table type. Otherwise each
    /// 'projection' child is mapped, and a select without projections maps to an empty list.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapSelect(ZendetoTreeSitterNode step)
    {
        var typeNode = step.ChildByFieldName("type");
        if (typeNode == null)
        {
            var projectionsNode = step.ChildByFieldName("projections");
            var projections = projectionsNode == null
                ? Array.Empty<Zendeto.Native.Core.Projection>()
                : ColumnExpressions(projectionsNode).Select(MapProjection).ToArray();
            return new Zendeto.Native.Core.SelectOperation(projections, step.Span);
        }

        return new Zendeto.Native.Core.TypedSelectOperation(
            MapTableTypeExpression(typeNode),
            step.Span);
    }

    /// <summary>
    /// Uses the first direct scalar_expr child as the single argument. A step without one becomes
    /// an operation with no arguments and no diagnostic.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapClickHouseUnaryStep(ZendetoTreeSitterNode step, string method)
    {
        var expression = FirstScalarExpression(step);
        return new Zendeto.Native.Core.ExtensionMethodOperation(
            method,
            expression == null
                ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
                : [MapExpression(expression)],
            step.Span);
    }

    private Zendeto.Native.Core.QueryOperation MapClickHouseArrayJoin(ZendetoTreeSitterNode step)
    {
        // array_join_step has no fixed name in StepMethodName, so its method must come from the
        // 'method' field. Without that field the step is dropped after the name diagnostic.
        var method = StepMethodNameOrDiagnostic(step, "array join step");
        if (method == null)
        {
            return null!;
        }

        var expression = step.ChildByFieldName("expression") is { } expressionNode
            ? MapExpression(expressionNode)
            : MissingMappedExpression(step, "arrayJoin expression");
        var alias = step.ChildByFieldName("alias");
        if (alias != null)
        {
            // An alias is encoded as a binary '->' between the array expression and the alias
            // identifier. Expression arr with alias x becomes arr -> x, spanning the whole step.
            expression = new BinaryExpression(
                expression,
                "->",
                new IdentifierExpression(alias.Text.Trim(), alias.Span),
                step.Span);
        }

        return new Zendeto.Native.Core.ExtensionMethodOperation(
            method,
            [expression],
            step.Span);
    }

    private Zendeto.Native.Core.QueryOperation MapClickHouseLimitBy(ZendetoTreeSitterNode step)
    {
        // Collects direct scalar_expr children first, then the expressions inside any
        // scalar_expr_list children, keeping that order.
        var expressions = DirectScalarExpressions(step)
            .Concat(step.NamedChildren()
                .Where(child => child.Type == "scalar_expr_list")
                .SelectMany(ScalarExpressions))
            .Select(MapExpression)
            .ToArray();
        return new Zendeto.Native.Core.ExtensionMethodOperation("limitBy", expressions, step.Span);
    }

    private Zendeto.Native.Core.QueryOperation MapClickHouseSettings(ZendetoTreeSitterNode step)
    {
        // Each settings_assignment child becomes one argument. Other named children of the step
        // are skipped.
        var assignments = step.NamedChildren()
            .Where(child => child.Type == "settings_assignment")
            .Select(MapClickHouseSettingAssignment)
            .ToArray();
        return new Zendeto.Native.Core.ExtensionMethodOperation("settings", assignments, step.Span);
    }

    /// <summary>
    /// Encodes one setting as a binary '==' between the first identifier child and the first
    /// scalar_expr child. A missing part becomes a MissingExpression, with a diagnostic, so the
    /// pair is kept even when half of it is unreadable.
    /// </summary>
    private Zendeto.Native.Core.ZendetoExpression MapClickHouseSettingAssignment(ZendetoTreeSitterNode node)
    {
        var name = node.NamedChildren().FirstOrDefault(child => child.Type == "identifier");
        var value = FirstScalarExpression(node);
        return new BinaryExpression(
            name == null
                ? MissingMappedExpression(node, "settings assignment name")
                : new IdentifierExpression(name.Text.Trim(), name.Span),
            "==",
            value == null
                ? MissingMappedExpression(node, "settings assignment value")
                : MapExpression(value),
            node.Span);
    }

    private Zendeto.Native.Core.QueryOperation MapClickHouseFormat(ZendetoTreeSitterNode step)
    {
        // The format name is the first identifier child, trimmed. Without one, the operation has
        // no arguments and no diagnostic is recorded.
        var format = step.NamedChildren().FirstOrDefault(child => child.Type == "identifier");
        return new Zendeto.Native.Core.ExtensionMethodOperation(
            "format",
            format == null
                ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
                : [new IdentifierExpression(format.Text.Trim(), format.Span)],
            step.Span);
    }

    /// <summary>
    /// Looks only at direct children, not at deeper descendants.
    /// </summary>
    private static ZendetoTreeSitterNode? FirstScalarExpression(ZendetoTreeSitterNode node)
    {
        return DirectScalarExpressions(node).FirstOrDefault();
    }

    private static IEnumerable<ZendetoTreeSitterNode> DirectScalarExpressions(ZendetoTreeSitterNode node)
    {
        return node.NamedChildren().Where(child => child.Type == "scalar_expr");
    }

    /// <summary>
    /// Projections are read as named column expressions, so each named_column_expr must carry an
    /// alias; ProjectionAliasOrDiagnostic reports a missing one. A 'type' field switches to the
    /// typed form.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapAddColumn(ZendetoTreeSitterNode step)
    {
        var typeNode = step.ChildByFieldName("type");
        if (typeNode == null)
        {
            var projectionsNode = step.ChildByFieldName("projections");
            var projections = projectionsNode == null
                ? Array.Empty<Zendeto.Native.Core.Projection>()
                : NamedColumnExpressions(projectionsNode).Select(MapProjection).ToArray();
            return new Zendeto.Native.Core.AddColumnOperation(
                projections,
                step.Span);
        }

        return new Zendeto.Native.Core.TypedAddColumnOperation(
            MapTableTypeExpression(typeNode),
            step.Span);
    }

    /// <summary>
    /// Without a 'type' field, the removed columns are the text of each 'identifier' child of
    /// 'columns'. With one, columns are removed by table type.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapRemoveColumn(ZendetoTreeSitterNode step)
    {
        var typeNode = step.ChildByFieldName("type");
        if (typeNode == null)
        {
            var columnsNode = step.ChildByFieldName("columns");
            var columns = columnsNode == null
                ? Array.Empty<string>()
                : IdentifierFieldNodes(columnsNode).Select(identifier => identifier.Text).ToArray();
            return new Zendeto.Native.Core.RemoveColumnOperation(
                columns,
                step.Span);
        }

        return new Zendeto.Native.Core.TypedRemoveColumnOperation(
            MapTableTypeExpression(typeNode),
            step.Span);
    }

    private Zendeto.Native.Core.QueryOperation MapSet(string op, ZendetoTreeSitterNode step)
        => new Zendeto.Native.Core.SetOperation(op, MapQueryFieldOrEmpty(step, "query", op + " query"), step.Span);

    /// <summary>
    /// Resolves the join method name and rejects known-unsupported methods and predicate-bearing
    /// cross joins. It then maps the joined query and derives the join kind, source name, module
    /// flag, alias and predicate from it.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation? MapJoin(ZendetoTreeSitterNode step)
    {
        var method = StepMethodNameOrDiagnostic(step, "join step");
        if (method == null)
        {
            return null;
        }

        if (IsKnownUnsupportedQueryStep(method))
        {
            _diagnostics.AddError(
                _dialect.UnsupportedFeatureCode,
                UnsupportedQueryStepMessage(method),
                step.Span);
            return null;
        }

        // A cross join with a predicate is rejected with the unsupported code and produces no
        // operation.
        if (method == "crossJoin" && step.ChildByFieldName("predicate") != null)
        {
            _diagnostics.AddError(
                _dialect.UnsupportedFeatureCode,
                $"'.crossJoin(... on ...)' uses a predicate-bearing cross join form that is not supported by {_dialect.DisplayName}; use '.crossJoin(source)' and move predicates to '.where(...)'.",
                step.Span);
            return null;
        }

        // Any method name not listed here maps to an inner join.
        var kind = method switch
        {
            "leftJoin" => "LEFT",
            "rightJoin" => "RIGHT",
            "fullJoin" => "FULL",
            "crossJoin" => "CROSS",
            _ => "INNER"
        };
        var queryNode = step.ChildByFieldName("query");
        var query = queryNode != null ? MapQuery(queryNode) : null;
        // Only table, module and table-function sources give a source name. Subqueries, row
        // literals and a missing query field give an empty name; the mapped query, or null, is
        // still passed on.
        var source = query?.Source switch
        {
            TableSource table => table.Name,
            ModuleSource module => module.FullName,
            TableFunctionSource function => function.Name,
            _ => ""
        };
        var sourceIsModule = query?.Source is ModuleSource;
        // The alias is taken from the joined query's last alias step, so with two .as steps the
        // second one wins. With none, the alias is null.
        var sourceAlias = query?.Operations.OfType<AliasOperation>().LastOrDefault()?.Alias;
        var predicateNode = step.ChildByFieldName("predicate");
        // Without a predicate the join condition is the literal TRUE, as for a cross join.
        var predicate = predicateNode != null ? MapExpression(predicateNode) : new LiteralExpression("TRUE", LiteralKind.Boolean, step.Span);
        return new Zendeto.Native.Core.JoinOperation(kind, source, predicate, step.Span, sourceAlias, sourceIsModule, query);
    }

    /// <summary>
    /// Only crossApply produces an operation. Other apply methods are dropped, and they get an
    /// unsupported diagnostic only when they appear in the known-unsupported list.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation? MapApply(ZendetoTreeSitterNode step)
    {
        var method = StepMethodNameOrDiagnostic(step, "apply step");
        if (method == null)
        {
            return null;
        }

        if (method != "crossApply")
        {
            if (IsKnownUnsupportedQueryStep(method))
            {
                _diagnostics.AddError(
                    _dialect.UnsupportedFeatureCode,
                    UnsupportedQueryStepMessage(method),
                    step.Span);
            }

            return null;
        }

        var queryNode = step.ChildByFieldName("query");
        var query = queryNode != null ? MapQuery(queryNode) : null;
        // A jsonTable source takes its alias from the last alias step, or an empty string when
        // there is none.
        if (query?.Source is JsonTableSource jsonTable)
        {
            var alias = query.Operations.OfType<AliasOperation>().LastOrDefault()?.Alias ?? "";
            return new CrossApplyOperation(jsonTable, alias, step.Span);
        }

        if (query?.Source is RowsFromWithOrdinalitySource rowsFromSource)
        {
            // A rowsFromWithOrdinality source defaults its alias to "rf" when the query has no
            // alias step.
            var alias = query.Operations.OfType<AliasOperation>().LastOrDefault()?.Alias ?? "rf";
            return new CrossApplyRowsFromOperation(rowsFromSource, alias, step.Span);
        }

        if (query?.Source is SubquerySource subquerySource)
        {
            // A subquery source falls back to its own alias, which MapQuerySource sets to the
            // empty string.
            var alias = query.Operations.OfType<AliasOperation>().LastOrDefault()?.Alias ?? subquerySource.Alias;
            return new CrossApplySubqueryOperation(subquerySource.Query, alias, step.Span);
        }

        // Any other source, or a missing query, becomes a placeholder jsonTable apply. Its JSON
        // argument is a MissingExpression with a diagnostic, its column type is TEXT, and its
        // inner spans are SourceSpan.None.
        return new CrossApplyOperation(
            new JsonTableSource(
                MissingRequiredExpression(step, "crossApply jsonTable source"),
                new LiteralExpression("'$'", LiteralKind.String, SourceSpan.None),
                "",
                "TEXT",
                new LiteralExpression("'$'", LiteralKind.String, SourceSpan.None),
                SourceSpan.None),
            "",
            step.Span);
    }

    /// <summary>
    /// Combines the optional typed-by, by, aggregate and having clauses. A typed-by clause switches
    /// the result to TypedGroupOperation, which takes the type in place of by columns.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapGroup(ZendetoTreeSitterNode step)
    {
        var byColumns = Array.Empty<Zendeto.Native.Core.ZendetoExpression>();
        var aggregates = Array.Empty<Zendeto.Native.Core.Projection>();
        Zendeto.Native.Core.ZendetoExpression? having = null;
        Zendeto.Native.Core.TableTypeExpression? groupType = null;
        var typedBy = step.ChildByFieldName("typed_by_clause");
        if (typedBy != null)
        {
            // A typed-by clause without a 'type' field passes the clause node itself.
            // MapTableTypeExpression then reports it as an unmapped table type node.
            groupType = MapTableTypeExpression(typedBy.ChildByFieldName("type") ?? typedBy);
        }

        var byClause = step.ChildByFieldName("by_clause");
        if (byClause != null)
        {
            var columns = byClause.ChildByFieldName("columns");
            // Only each projection's expression is kept, so any alias written on a by column is
            // dropped.
            byColumns = columns == null
            ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
            : ColumnExpressions(columns).Select(expr => MapProjection(expr).Expression).ToArray();
        }
        var aggregateClause = step.ChildByFieldName("aggregate_clause");
        if (aggregateClause != null)
        {
            var aggregateColumns = aggregateClause.ChildByFieldName("aggregates");
            // Aggregates are read from 'aggregation' children and mapped as projections. An
            // aggregation_expr node is itself the expression and must carry an alias.
            aggregates = aggregateColumns == null
            ? Array.Empty<Zendeto.Native.Core.Projection>()
            : AggregationExpressions(aggregateColumns).Select(MapProjection).ToArray();
        }
        var havingClause = step.ChildByFieldName("having_clause");
        if (havingClause != null)
        {
            var havingPredicate = havingClause.ChildByFieldName("predicate");
            // A having clause without a predicate gives a null filter, with no diagnostic.
            having = havingPredicate == null ? null : MapExpression(havingPredicate);
        }

        return groupType == null
            ? new Zendeto.Native.Core.GroupOperation(byColumns, aggregates, having, step.Span)
            : new Zendeto.Native.Core.TypedGroupOperation(groupType, aggregates, having, step.Span);
    }

    /// <summary>
    /// The update target must be one identifier. Each assignment's alias names the column being
    /// set. The predicate is optional.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapUpdate(ZendetoTreeSitterNode step)
    {
        var target = IdentifierFieldTextOrDiagnostic(step, "target", "update target");
        var assignments = step.ChildByFieldName("assignments") == null
            ? Array.Empty<Zendeto.Native.Core.Assignment>()
            : NamedColumnExpressions(step.ChildByFieldName("assignments")!)
                .Select(MapAssignment)
                .ToArray();
        var predicate = step.ChildByFieldName("predicate");
        return new Zendeto.Native.Core.UpdateOperation(
            target,
            assignments,
            predicate == null ? null : MapExpression(predicate),
            step.Span);
    }

    /// <summary>
    /// The conflict predicate in the on clause is required. The matched update assignments and the
    /// not-matched insert columns are optional; a missing clause gives an empty list without a
    /// diagnostic.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapMerge(ZendetoTreeSitterNode step)
    {
        var target = IdentifierFieldTextOrDiagnostic(step, "target", "mergeInto target");
        var onClause = step.ChildByFieldName("on_clause");
        var matchedUpdateClause = step.ChildByFieldName("matched_update_clause");
        var notMatchedInsertClause = step.ChildByFieldName("not_matched_insert_clause");
        var conflictPredicateNode = onClause?.ChildByFieldName("predicate");
        var assignmentsNode = matchedUpdateClause?.ChildByFieldName("assignments");
        var columnsNode = notMatchedInsertClause?.ChildByFieldName("columns");
        return new Zendeto.Native.Core.MergeIntoOperation(
            target,
            conflictPredicateNode == null ? MissingRequiredExpression(step, "mergeInto conflict predicate") : MapExpression(conflictPredicateNode),
            assignmentsNode == null
                ? Array.Empty<Zendeto.Native.Core.Assignment>()
                : NamedColumnExpressions(assignmentsNode).Select(MapAssignment).ToArray(),
            columnsNode == null
                ? Array.Empty<string>()
                : IdentifierFieldNodes(columnsNode).Select(identifier => identifier.Text).ToArray(),
            step.Span);
    }

    /// <summary>
    /// Both the old and the new row aliases are required identifiers. The projections are optional.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation MapReturningWith(ZendetoTreeSitterNode step)
    {
        var columns = step.ChildByFieldName("projections") == null
            ? Array.Empty<Zendeto.Native.Core.Projection>()
            : ColumnExpressions(step.ChildByFieldName("projections")!).Select(MapProjection).ToArray();
        return new Zendeto.Native.Core.ReturningWithOperation(
            IdentifierFieldTextOrDiagnostic(step, "old_alias", "returningWith old alias"),
            IdentifierFieldTextOrDiagnostic(step, "new_alias", "returningWith new alias"),
            columns,
            step.Span);
    }

    /// <summary>
    /// Fallback for method-call steps that have no dedicated node type. '.as' must arrive as
    /// alias_step, so seeing it here is an error. Known-unsupported names get the dialect code, and
    /// every other name becomes an ExtensionMethodOperation.
    /// </summary>
    private Zendeto.Native.Core.QueryOperation? MapStickyMethod(ZendetoTreeSitterNode step)
    {
        var method = StepMethodNameOrDiagnostic(step, "sticky method");
        if (method == null)
        {
            return null;
        }

        if (method == "as")
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter alias_step for '.as(alias)' while mapping the C# semantic AST.", step.Span);
            return null;
        }

        if (IsKnownUnsupportedQueryStep(method))
        {
            _diagnostics.AddError(
                _dialect.UnsupportedFeatureCode,
                UnsupportedQueryStepMessage(method),
                step.Span);
            return null;
        }

        // 'arguments' is preferred; 'post_arguments' is used only when it is absent. Without
        // either, the operation has no arguments.
        var argsNode = step.ChildByFieldName("arguments") ?? step.ChildByFieldName("post_arguments");
        var args = argsNode != null
            ? ScalarExpressions(argsNode).Select(MapExpression).ToArray()
            : Array.Empty<Zendeto.Native.Core.ZendetoExpression>();
        return new Zendeto.Native.Core.ExtensionMethodOperation(method, args, step.Span);
    }

    /// <summary>
    /// Returns the method name, or null after recording an error when the name is blank or unknown.
    /// The return type is non-nullable, so each caller checks for null itself.
    /// </summary>
    private string StepMethodNameOrDiagnostic(ZendetoTreeSitterNode step, string context)
    {
        var method = StepMethodName(step);
        if (!string.IsNullOrWhiteSpace(method))
        {
            return method;
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter " + context + " method name while mapping the C# semantic AST.",
            step.Span);
        return null!;
    }

    /// <summary>
    /// An aggregation_expr is mapped as a whole through MapExpression's call branch. Other
    /// projection nodes must carry an 'expression' field. The alias is resolved separately and may
    /// be null.
    /// </summary>
    private Zendeto.Native.Core.Projection MapProjection(ZendetoTreeSitterNode node)
    {
        var expressionNode = node.Type == "aggregation_expr" ? null : node.ChildByFieldName("expression");
        var expression = node.Type == "aggregation_expr"
            ? MapExpression(node)
            : expressionNode != null
                ? MapExpression(expressionNode)
                : MissingMappedExpression(node, "projection expression field");
        var alias = ProjectionAliasOrDiagnostic(node);
        return new Zendeto.Native.Core.Projection(expression, alias, node.Span);
    }

    /// <summary>
    /// The 'alias' field names the column being assigned and is required. The value comes from the
    /// 'expression' field.
    /// </summary>
    private Zendeto.Native.Core.Assignment MapAssignment(ZendetoTreeSitterNode node)
    {
        var expression = node.ChildByFieldName("expression");
        var mappedExpression = expression != null
            ? MapExpression(expression)
            : MissingMappedExpression(node, "assignment expression field");
        var alias = IdentifierFieldTextOrDiagnostic(node, "alias", "assignment target");
        return new Zendeto.Native.Core.Assignment(mappedExpression, alias, node.Span);
    }

    /// <summary>
    /// A missing alias is an error only for named_column_expr and aggregation_expr, so plain column
    /// projections may stay unnamed. An alias of any node type other than identifier records an
    /// error and gives null.
    /// </summary>
    private string? ProjectionAliasOrDiagnostic(ZendetoTreeSitterNode node)
    {
        var alias = node.ChildByFieldName("alias");
        if (alias == null)
        {
            if (node.Type is "named_column_expr" or "aggregation_expr")
            {
                _diagnostics.AddError(
                    "ZENDETO_PARSE_ERROR",
                    "Expected Tree-sitter alias field for " + node.Type + " while mapping the C# semantic AST.",
                    node.Span);
            }

            return null;
        }

        if (alias.Type == "identifier")
        {
            var aliasText = alias.Text.Trim();
            // A whitespace-only identifier counts as no alias, and no diagnostic is recorded for
            // it.
            return aliasText.Length == 0 ? null : aliasText;
        }

        _diagnostics.AddError("ZENDETO_PARSE_ERROR", $"Expected Tree-sitter identifier alias field for {node.Type} while mapping the C# semantic AST; got '{alias.Type}'.", alias.Span);
        return null;
    }

    /// <summary>
    /// Recursive mapper from expression nodes to AST expressions. Precedence-level wrappers are
    /// peeled off, binary nodes are built, and leaf types are turned into literals, identifiers,
    /// calls and JSON forms. An unknown node type becomes a MissingExpression, with a diagnostic
    /// naming the type.
    /// </summary>
    private Zendeto.Native.Core.ZendetoExpression MapExpression(ZendetoTreeSitterNode node)
    {
        node = Unwrap(node);
        if (node.Type is "logical_or_expr" or "logical_and_expr" or "comparison_expr" or "additive_expr" or "multiplicative_expr")
        {
            var left = node.ChildByFieldName("left");
            var op = node.ChildByFieldName("operator");
            var right = node.ChildByFieldName("right");
            // A precedence node counts as binary only when at least one of left, operator or right
            // is present. Otherwise it is a pass-through wrapper and reaches the body check below.
            // A partial binary node still becomes a BinaryExpression, with MissingExpression
            // operands or an empty operator plus diagnostics.
            if (left != null || op != null || right != null)
            {
                return new BinaryExpression(
                    left == null ? MissingMappedExpression(node, node.Type + " left operand") : MapExpression(left),
                    op == null ? MissingBinaryOperator(node) : BinaryOperatorTextOrDiagnostic(op, node.Type),
                    right == null ? MissingMappedExpression(node, node.Type + " right operand") : MapExpression(right),
                    node.Span);
            }
        }

        if (node.Type is "scalar_expr" or "logical_or_expr" or "comparison_expr" or "logical_and_expr" or "additive_expr" or "multiplicative_expr" or "unary_expr" or "primary_expr")
        {
            var body = node.ChildByFieldName("body");
            return body != null
                ? MapExpression(body)
                : MissingMappedExpression(node, node.Type + " body");
        }

        if (node.Type == "parenthesized_expr")
        {
            var expression = node.ChildByFieldName("expression");
            return new ParenthesizedExpression(
                expression == null ? MissingMappedExpression(node, "parenthesized expression") : MapExpression(expression),
                node.Span);
        }

        if (node.Type == "unary_minus_expr")
        {
            var operandNode = node.ChildByFieldName("operand");
            var operand = operandNode == null ? MissingMappedExpression(node, "unary minus operand") : MapExpression(operandNode);
            // UnaryOperatorTextOrDiagnostic returns "-" even after reporting a missing or wrong
            // operator node, so a malformed unary still negates its operand.
            var op = UnaryOperatorTextOrDiagnostic(node.ChildByFieldName("operator"), node.Span);
            // A minus in front of a number literal is folded into the literal's sign, so a double
            // negative gives a positive literal: "-" before "-5" gives "5".
            if (op == "-" && operand is LiteralExpression { Kind: LiteralKind.Number } literal)
            {
                return new LiteralExpression(literal.Text.StartsWith('-') ? literal.Text[1..] : "-" + literal.Text, LiteralKind.Number, node.Span);
            }

            // Only Number literals are folded. An identifier or any other operand stays inside a
            // UnaryExpression.
            return new UnaryExpression(op, operand, node.Span);
        }

        if (node.Type == "star_expr")
        {
            return new StarExpression(node.Span);
        }

        if (node.Type is "literal" or "number" or "string")
        {
            // The text is trimmed before classification, so surrounding whitespace in the node
            // doesn't affect the literal kind.
            return MapLiteralExpression(node.Text.Trim(), node.Span);
        }

        if (node.Type == "dotted_name")
        {
            // One segment gives a plain identifier, and more give a qualified identifier: t.col
            // becomes parts [t, col]. DottedNameParts drops unreadable segments, so zero readable
            // segments give a QualifiedIdentifierExpression with an empty parts array.
            var segments = DottedNameParts(node);
            return segments.Length == 1
                ? new IdentifierExpression(segments[0], node.Span)
                : new QualifiedIdentifierExpression(segments, node.Span);
        }

        if (node.Type == "qualified_directed_sort_target")
        {
            var segments = DottedNameParts(node);
            return segments.Length == 1
                ? new IdentifierExpression(segments[0], node.Span)
                : new QualifiedIdentifierExpression(segments, node.Span);
        }

        if (node.Type == "identifier")
        {
            return new IdentifierExpression(node.Text, node.Span);
        }

        if (node.Type == "window_expr")
        {
            return MapWindowExpression(node);
        }

        if (node.Type == "case_expr")
        {
            return MapCaseExpression(node);
        }

        if (node.Type == "relative_json_path")
        {
            // The path text is rebuilt from its members, for example "$.a.b". An unreadable path
            // becomes the root "$", with a diagnostic.
            return new RelativeJsonPathExpression(JsonTablePathTextOrDiagnostic(node, "relative JSON path expression", node.Span), node.Span);
        }

        if (node.Type == "json_table_descriptor")
        {
            return MapJsonTableDescriptorExpression(node);
        }

        // Handles plain and aggregate calls. The function name must be a dotted name and arguments
        // are optional. A filter applies only to aggregation_expr and wraps the call before any
        // JSON accessors, so accessors act on the filtered aggregate.
        if (node.Type is "scalar_call" or "aggregation_expr")
        {
            var function = DottedNameFieldTextOrDiagnostic(node, "function", "scalar call function");
            var arguments = node.ChildByFieldName("arguments") == null
                ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
                : ScalarExpressions(node.ChildByFieldName("arguments")!).Select(MapExpression).ToArray();
            Zendeto.Native.Core.ZendetoExpression expression = new FunctionCallExpression(function, arguments, node.Span);
            if (node.Type == "aggregation_expr" && node.ChildByFieldName("filter") is { } filter)
            {
                expression = new FilteredAggregateExpression(expression, MapExpression(filter), node.Span);
            }

            // Accessors are applied in the order ChildrenByFieldName returns them, each wrapping
            // the previous result. Two accessors give JsonAccessor(JsonAccessor(call)).
            foreach (var suffix in node.ChildrenByFieldName("accessor"))
            {
                expression = MapJsonAccessor(expression, suffix);
            }
            return expression;
        }

        return MissingMappedExpression(node, "expression node '" + node.Type + "'");
    }

    /// <summary>
    /// Differs from MissingRequiredExpression only in message wording, "Could not map" rather than
    /// "Expected … node". Both return a MissingExpression spanning the node given.
    /// </summary>
    private Zendeto.Native.Core.ZendetoExpression MissingMappedExpression(ZendetoTreeSitterNode node, string context)
    {
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Could not map Tree-sitter " + context + " to the C# semantic AST.",
            node.Span);
        return new Zendeto.Native.Core.MissingExpression(node.Span);
    }

    private Zendeto.Native.Core.ZendetoExpression MissingRequiredExpression(ZendetoTreeSitterNode node, string context)
    {
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter " + context + " node while mapping the C# semantic AST.",
            node.Span);
        return new Zendeto.Native.Core.MissingExpression(node.Span);
    }

    /// <summary>
    /// Each when clause's span runs from its condition's start to its value's end, falling back to
    /// the clause's own edges. With a condition at 10..15 and a value at 21..25, the span starts at
    /// 10 with length 15. Math.Max keeps the length at 0 or above.
    /// </summary>
    private CaseExpression MapCaseExpression(ZendetoTreeSitterNode node)
    {
        var whenClauses = node.ChildrenByFieldName("when_clause")
            .Select(when =>
            {
                var condition = when.ChildByFieldName("condition");
                var value = when.ChildByFieldName("value");
                var start = condition?.Span.Start.Offset ?? when.Span.Start.Offset;
                var end = value?.Span.End.Offset ?? when.Span.End.Offset;
                return new CaseWhenExpression(
                    condition == null ? MissingMappedExpression(when, "case when condition") : MapExpression(condition),
                    value == null ? MissingMappedExpression(when, "case when value") : MapExpression(value),
                    _source.GetSpan(start, Math.Max(0, end - start)));
            })
            .ToArray();
        // A case expression without when clauses is reported but still built, with an empty list.
        if (whenClauses.Length == 0)
        {
            _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter case_when_expr node while mapping the C# semantic AST.", node.Span);
        }

        // The else expression is optional and maps to null when absent.
        var elseClause = node.ChildByFieldName("else_expression");
        return new CaseExpression(whenClauses, elseClause == null ? null : MapExpression(elseClause), node.Span);
    }

    private JsonTableDescriptorExpression MapJsonTableDescriptorExpression(ZendetoTreeSitterNode node)
    {
        // Maps every 'field' child. The jsonTable descriptor form in MapJsonTableDescriptor uses a
        // single field only.
        var fields = node.ChildrenByFieldName("field")
            .Select(MapJsonTableDescriptorColumnExpression)
            .ToArray();
        return new JsonTableDescriptorExpression(fields, node.Span);
    }

    private JsonTableDescriptorColumnExpression MapJsonTableDescriptorColumnExpression(
        ZendetoTreeSitterNode field)
    {
        // Each descriptor column gets its type from its path's accessor. A missing accessor
        // defaults to TEXT, and the path falls back to "$" when unreadable.
        var columnName = JsonTableFieldNameOrDiagnostic(field, "JSON_TABLE descriptor expression column name");
        var pathNode = field.ChildByFieldName("path");
        var accessor = pathNode?.ChildByFieldName("accessor");
        var columnType = JsonTableColumnType(accessor);
        return new JsonTableDescriptorColumnExpression(
            columnName,
            JsonTablePathTextOrDiagnostic(pathNode, "JSON_TABLE descriptor expression path", field.Span),
            columnType,
            field.Span);
    }

    /// <summary>
    /// Wraps the receiver in one accessor. The span runs from the receiver's start to the suffix's
    /// end: a receiver starting at 5 with a suffix ending at 20 gives start 5, length 15. Only
    /// asTextOr takes a fallback expression, and for it the fallback is required.
    /// </summary>
    private Zendeto.Native.Core.ZendetoExpression MapJsonAccessor(Zendeto.Native.Core.ZendetoExpression receiver, ZendetoTreeSitterNode suffix)
    {
        var accessor = JsonAccessorNodeOrDiagnostic(suffix);
        // When no accessor node is found, the name is read from the suffix itself. If the suffix's
        // own type isn't an accessor type, a second diagnostic is recorded and the method name is
        // empty.
        var method = JsonAccessorNameOrDiagnostic(accessor ?? suffix);
        Zendeto.Native.Core.ZendetoExpression? fallback = method == "asTextOr"
            ? accessor?.ChildByFieldName("fallback") is { } fallbackNode
                ? MapExpression(fallbackNode)
                : MissingRequiredExpression(suffix, "asTextOr fallback expression")
            : null;
        var span = _source.GetSpan(receiver.Span.Start.Offset, suffix.Span.End.Offset - receiver.Span.Start.Offset);
        return new JsonAccessorExpression(receiver, method, fallback, span);
    }

    /// <summary>
    /// Builds the function call first, then adds the optional partition expressions and orderings.
    /// A missing clause, or a clause without its inner list, gives an empty list with no
    /// diagnostic.
    /// </summary>
    private WindowExpression MapWindowExpression(ZendetoTreeSitterNode node)
    {
        var function = DottedNameFieldTextOrDiagnostic(node, "function", "window function");
        var arguments = node.ChildByFieldName("arguments") == null
            ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
            : ScalarExpressions(node.ChildByFieldName("arguments")!).Select(MapExpression).ToArray();
        var functionCall = new FunctionCallExpression(function, arguments, node.Span);

        var partition = Array.Empty<Zendeto.Native.Core.ZendetoExpression>();
        var orderings = Array.Empty<Zendeto.Native.Core.Ordering>();
        var partitionClause = node.ChildByFieldName("partition_clause");
        if (partitionClause != null)
        {
            var partitionExpressions = partitionClause.ChildByFieldName("expressions");
            partition = partitionExpressions == null
                ? Array.Empty<Zendeto.Native.Core.ZendetoExpression>()
                : ScalarExpressions(partitionExpressions).Select(MapExpression).ToArray();
        }

        var orderClause = node.ChildByFieldName("order_clause");
        if (orderClause != null)
        {
            var orderingNode = orderClause.ChildByFieldName("orderings");
            orderings = orderingNode == null
                ? Array.Empty<Zendeto.Native.Core.Ordering>()
                : SortExpressions(orderingNode).Select(MapOrdering).ToArray();
        }

        return new WindowExpression(functionCall, partition, orderings, node.Span);
    }

    /// <summary>
    /// Accepts a sort_expr, optionally wrapping a directed_sort_expr, or a directed_sort_expr
    /// directly. Descending is chosen only when the trimmed direction text equals "desc" exactly;
    /// the comparison is case-sensitive.
    /// </summary>
    private Zendeto.Native.Core.Ordering MapOrdering(ZendetoTreeSitterNode node)
    {
        if (node.Type == "sort_expr")
        {
            var directed = node.ChildByFieldName("directed");
            if (directed != null)
            {
                node = directed;
            }
        }

        if (node.Type == "directed_sort_expr")
        {
            var expression = node.ChildByFieldName("expression");
            var direction = node.ChildByFieldName("direction");
            if (expression != null && direction != null)
            {
                return new Zendeto.Native.Core.Ordering(MapExpression(expression), direction.Text.Trim() == "desc", node.Span);
            }
        }

        // Fallback: a plain sort_expr sorts ascending by its expression. A directed_sort_expr
        // missing its expression or direction, or any other node, yields an ascending
        // MissingExpression with a diagnostic.
        var item = node.Type == "sort_expr"
            ? node.ChildByFieldName("expression")
            : null;
        return new Zendeto.Native.Core.Ordering(
            item != null ? MapExpression(item) : MissingMappedExpression(node, "ordering"),
            false,
            node.Span);
    }

    /// <summary>
    /// Classifies trimmed literal text. TRUE and FALSE are upper-cased as Boolean, and NULL becomes
    /// Null, whatever the input case. Digits with an optional leading minus are Number.
    /// Single-quoted text is String. Everything else is Raw: 1.5 and double-quoted text both end up
    /// Raw.
    /// </summary>
    private static Zendeto.Native.Core.LiteralExpression MapLiteralExpression(string text, SourceSpan span)
    {
        if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
        {
            return new Zendeto.Native.Core.LiteralExpression(text.ToUpperInvariant(), LiteralKind.Boolean, span);
        }

        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
        {
            return new Zendeto.Native.Core.LiteralExpression("NULL", LiteralKind.Null, span);
        }

        if (IsIntegerLiteral(text))
        {
            return new Zendeto.Native.Core.LiteralExpression(text, LiteralKind.Number, span);
        }

        return new Zendeto.Native.Core.LiteralExpression(text, text.StartsWith('\'') && text.EndsWith('\'') ? LiteralKind.String : LiteralKind.Raw, span);
    }

    private static bool IsIntegerLiteral(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        // A leading minus is skipped before the digit check. "-12" is an integer, while "-" alone
        // fails because nothing follows it. char.IsDigit also accepts non-ASCII decimal digits.
        var offset = text[0] == '-' ? 1 : 0;
        return offset < text.Length && text[offset..].All(char.IsDigit);
    }

    /// <summary>
    /// The helpers below each select children by one field name. ColumnExpressions and
    /// NamedColumnExpressions both read 'projection'; they differ only in name at the call sites.
    /// </summary>
    private static IEnumerable<ZendetoTreeSitterNode> ScalarExpressions(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("expression");
    }

    private static IEnumerable<ZendetoTreeSitterNode> ColumnExpressions(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("projection");
    }

    private static IEnumerable<ZendetoTreeSitterNode> NamedColumnExpressions(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("projection");
    }

    private static IEnumerable<ZendetoTreeSitterNode> AggregationExpressions(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("aggregation");
    }

    private static IEnumerable<ZendetoTreeSitterNode> SortExpressions(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("ordering");
    }

    private static IEnumerable<ZendetoTreeSitterNode> IdentifierFieldNodes(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("identifier");
    }

    /// <summary>
    /// Turns one positional jsonTable argument into plain text. An identifier gives its name, a
    /// qualified identifier is joined with dots, and a literal is unquoted. Any other expression,
    /// or an index past the end, records an error and gives an empty string.
    /// </summary>
    private string JsonTableIdentifierOrLiteralArgumentText(
        IReadOnlyList<Zendeto.Native.Core.ZendetoExpression> arguments,
        int index,
        string context,
        SourceSpan fallbackSpan)
    {
        if (index >= arguments.Count)
        {
            _diagnostics.AddError(
                "ZENDETO_PARSE_ERROR",
                "Expected " + context + ".",
                fallbackSpan);
            return "";
        }

        var text = arguments[index] switch
        {
            IdentifierExpression identifier => identifier.Name,
            QualifiedIdentifierExpression qualified => string.Join(".", qualified.Parts),
            LiteralExpression literal => UnquoteLiteralText(literal.Text),
            _ => ""
        };
        if (text.Length > 0)
        {
            return text;
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected " + context + " to be an identifier or literal.",
            arguments[index].Span);
        return "";
    }

    /// <summary>
    /// Trims, then strips one matching pair of single or double quotes. No escape sequences are
    /// undone, and mismatched quotes are kept: 'a' gives a, while 'a" stays as written.
    /// </summary>
    private static string UnquoteLiteralText(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\''
            || trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"'
                ? trimmed[1..^1]
                : trimmed;
    }

    private static string DottedNameText(ZendetoTreeSitterNode? node)
    {
        return node == null ? "" : string.Join(".", DottedNameParts(node));
    }

    /// <summary>
    /// Segments that yield no text are dropped rather than reported. Callers see only the readable
    /// segments, and an empty array when there are none.
    /// </summary>
    private static string[] DottedNameParts(ZendetoTreeSitterNode node)
    {
        return node.ChildrenByFieldName("segment")
            .Select(NameSegmentText)
            .Where(text => text.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Maps table type syntax. A table_type_expr alternates terms and operators (term, op, term, …)
    /// and folds from the left, so A ++ B -- C becomes ((A ++ B) -- C). Each composite spans from
    /// the leftmost term's start to the latest right term's end.
    /// </summary>
    private Zendeto.Native.Core.TableTypeExpression MapTableTypeExpression(ZendetoTreeSitterNode node)
    {
        node = Unwrap(node);
        if (node.Type == "table_type_expr")
        {
            var parts = node.ChildrenByFieldName("part").ToArray();
            // The expression must start with a term. Otherwise the whole expression is replaced by
            // an empty named type, with a diagnostic.
            if (parts.Length == 0 || parts[0].Type != "table_type_term")
            {
                return MissingTableTypeExpression(node, "table type expression");
            }

            var current = MapTableTypeExpression(parts[0]);
            for (var i = 1; i < parts.Length; i += 2)
            {
                var opNode = parts[i];
                var rhsNode = parts.ElementAtOrDefault(i + 1);
                // A misplaced operator or missing right term stops the fold and returns what has
                // been combined so far. A trailing operator after term A gives just A plus an
                // error.
                if (opNode.Type != "table_type_operator" || rhsNode?.Type != "table_type_term")
                {
                    _diagnostics.AddError(
                        "ZENDETO_PARSE_ERROR",
                        "Expected Tree-sitter table type expression to alternate table_type_term and table_type_operator nodes.",
                        opNode.Span);
                    return current;
                }

                var rhs = MapTableTypeExpression(rhsNode);
                current = new Zendeto.Native.Core.CompositeTableTypeExpression(
                    current,
                    TableTypeOperatorTextOrDiagnostic(opNode),
                    rhs,
                    _source.GetSpan(
                        current.Span.Start.Offset,
                        rhs.Span.End.Offset - current.Span.Start.Offset));
            }

            return current;
        }

        if (node.Type == "table_type_term")
        {
            // An inline type takes precedence over a named type when a term has both fields.
            var inline = node.ChildByFieldName("inline_type");
            if (inline != null)
            {
                return MapTableTypeExpression(inline);
            }

            var named = node.ChildByFieldName("named_type");
            return named == null
                ? MissingTableTypeExpression(node, "table type term")
                : MapTableTypeExpression(named);
        }

        if (node.Type == "inline_table_type")
        {
            return new Zendeto.Native.Core.InlineTableTypeExpression(MapColumns(node), node.Span);
        }

        if (node.Type == "type_name")
        {
            // The name comes from TypeNameText. An unreadable type_name gives the text "UNKNOWN"
            // here without a diagnostic of its own.
            return new Zendeto.Native.Core.NamedTableTypeExpression(TypeNameText(node), node.Span);
        }

        return MissingTableTypeExpression(node, "table type node '" + node.Type + "'");
    }

    /// <summary>
    /// The placeholder is a named type with an empty name that spans the offending node, so callers
    /// always receive a TableTypeExpression.
    /// </summary>
    private Zendeto.Native.Core.TableTypeExpression MissingTableTypeExpression(ZendetoTreeSitterNode node, string context)
    {
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Could not map Tree-sitter " + context + " to the C# semantic AST.",
            node.Span);
        return new Zendeto.Native.Core.NamedTableTypeExpression("", node.Span);
    }

    /// <summary>
    /// Accepts a table_type_operator wrapper or the operator token itself. An unrecognised token is
    /// reported and falls back to the union operator "++".
    /// </summary>
    private string TableTypeOperatorTextOrDiagnostic(ZendetoTreeSitterNode node)
    {
        var token = node.Type == "table_type_operator" ? node.ChildByFieldName("operator") : node;
        var op = token?.Type switch
        {
            "table_type_union_operator" => "++",
            "table_type_difference_operator" => "--",
            "table_type_intersection_operator" => "&&",
            _ => ""
        };
        if (op.Length > 0)
        {
            return op;
        }

        _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter table type composition operator ('++', '--', or '&&') while mapping the C# semantic AST.", token?.Span ?? node.Span);
        return "++";
    }

    /// <summary>
    /// Wraps TryQuerySourceNameText. On failure it records an error naming the node type it got, or
    /// "&lt;missing&gt;", and returns an empty name.
    /// </summary>
    private string QuerySourceNameTextOrDiagnostic(ZendetoTreeSitterNode? node, string context, SourceSpan fallbackSpan)
    {
        if (TryQuerySourceNameText(node, out var name))
        {
            return name;
        }

        var actual = node?.Type ?? "<missing>";
        _diagnostics.AddError("ZENDETO_PARSE_ERROR", $"Expected Tree-sitter {context} while mapping the C# semantic AST; got '{actual}'.", node?.Span ?? fallbackSpan);
        return "";
    }

    /// <summary>
    /// Recurses through query wrappers and query_source nodes down to a name node. Dotted names are
    /// joined, quoted module sources are unquoted, and qualified prefixes are joined from their
    /// identifier fields. Null, blank or unrecognised nodes give false and an empty name, and
    /// nothing is recorded.
    /// </summary>
    private static bool TryQuerySourceNameText(ZendetoTreeSitterNode? node, out string name)
    {
        name = "";
        if (node == null)
        {
            return false;
        }

        if (node.Type == "query_expr")
        {
            return TryQuerySourceNameText(node.ChildByFieldName("body"), out name);
        }

        if (node.Type is "simple_query_expr" or "standard_query_expr" or "schema_qualified_query_expr" or "module_qualified_query_expr")
        {
            return TryQuerySourceNameText(node.ChildByFieldName("source"), out name);
        }

        if (node.Type == "query_source")
        {
            return TryQuerySourceNameText(node.ChildByFieldName("name"), out name);
        }

        if (node.Type == "dotted_name")
        {
            name = DottedNameText(node);
            return !string.IsNullOrWhiteSpace(name);
        }

        if (node.Type == "identifier")
        {
            name = node.Text.Trim();
            return !string.IsNullOrWhiteSpace(name);
        }

        if (node.Type == "quoted_module_query_source")
        {
            name = UnquoteQuotedModuleSource(node.Text);
            return !string.IsNullOrWhiteSpace(name);
        }

        if (node.Type == "schema_qualified_query_source_prefix")
        {
            return TryQualifiedFieldName(node, out name, "schema", "source");
        }

        if (node.Type is "module_qualified_query_source_prefix" or "module_qualified_query_source")
        {
            return TryQualifiedFieldName(node, out name, "module", "namespace", "source");
        }

        return false;
    }

    /// <summary>
    /// Requires surrounding double quotes and undoes only escaped double quotes. "\"m.n.src\""
    /// gives m.n.src, and unquoted text gives an empty string, which makes the caller fail.
    /// </summary>
    private static string UnquoteQuotedModuleSource(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"'
            ? trimmed[1..^1].Replace("\\\"", "\"", StringComparison.Ordinal)
            : "";
    }

    /// <summary>
    /// All or nothing: every listed field must be a non-blank identifier, or the result is false
    /// with an empty name. Otherwise the trimmed texts are joined with dots in field order.
    /// </summary>
    private static bool TryQualifiedFieldName(ZendetoTreeSitterNode node, out string name, params string[] fields)
    {
        var parts = new string[fields.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            var child = node.ChildByFieldName(fields[i]);
            if (child?.Type != "identifier")
            {
                name = "";
                return false;
            }

            var text = child.Text.Trim();
            if (text.Length == 0)
            {
                name = "";
                return false;
            }

            parts[i] = text;
        }

        name = string.Join(".", parts);
        return true;
    }

    /// <summary>
    /// Returns the trimmed text of an identifier child. A missing child, a child of another type,
    /// or a whitespace-only identifier gives an empty string and an error naming the field, the
    /// context and the type found.
    /// </summary>
    private string IdentifierFieldTextOrDiagnostic(ZendetoTreeSitterNode node, string fieldName, string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "identifier" && child.Text.Trim().Length > 0)
        {
            return child.Text.Trim();
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter identifier field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return "";
    }

    /// <summary>
    /// An absent child gives null silently, and so does an identifier with blank text. Only a child
    /// of another node type records an error.
    /// </summary>
    private string? OptionalIdentifierFieldTextOrDiagnostic(ZendetoTreeSitterNode node, string fieldName, string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child == null)
        {
            return null;
        }

        if (child.Type == "identifier")
        {
            var text = child.Text.Trim();
            return text.Length == 0 ? null : text;
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter identifier field '{fieldName}' for {context} while mapping the C# semantic AST; got '{child.Type}'.",
            child.Span);
        return null;
    }

    /// <summary>
    /// Accepts an identifier or a string literal, which is unquoted: 'total' gives total. Anything
    /// else, or a blank result, records an error and gives an empty alias.
    /// </summary>
    private string AliasFieldTextOrDiagnostic(ZendetoTreeSitterNode node)
    {
        var child = node.ChildByFieldName("alias");
        if (child?.Type == "identifier" && child.Text.Trim().Length > 0)
        {
            return child.Text.Trim();
        }

        if (child?.Type == "string")
        {
            var alias = UnquoteLiteralText(child.Text);
            if (alias.Length > 0)
            {
                return alias;
            }
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter alias field for alias step while mapping the C# semantic AST; got '" + actual + "'.",
            child?.Span ?? node.Span);
        return "";
    }

    /// <summary>
    /// Only a dotted_name child is accepted. A bare identifier node in the same field is reported
    /// like any other wrong type.
    /// </summary>
    private string DottedNameFieldTextOrDiagnostic(ZendetoTreeSitterNode node, string fieldName, string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "dotted_name")
        {
            var text = DottedNameText(child);
            if (text.Length > 0)
            {
                return text;
            }
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter dotted_name field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return "";
    }

    /// <summary>
    /// Returns the trimmed payload text, or an empty string plus an error. MapRawSql decodes an
    /// empty string to empty SQL.
    /// </summary>
    private string RawPayloadFieldTextOrDiagnostic(ZendetoTreeSitterNode node, string fieldName, string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "raw_sql_payload")
        {
            var text = child.Text.Trim();
            if (text.Length > 0)
            {
                return text;
            }
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter raw_sql_payload field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return "";
    }

    /// <summary>
    /// "UNKNOWN" is both what TypeNameText returns for a malformed type_name and what this method
    /// returns on failure. A type_name that yields it is reported like a missing field.
    /// </summary>
    private string TypeNameFieldTextOrDiagnostic(ZendetoTreeSitterNode node, string fieldName, string context)
    {
        var child = node.ChildByFieldName(fieldName);
        if (child?.Type == "type_name")
        {
            var text = TypeNameText(child);
            if (text.Length > 0 && text != "UNKNOWN")
            {
                return text;
            }
        }

        var actual = child?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter type_name field '{fieldName}' for {context} while mapping the C# semantic AST; got '{actual}'.",
            child?.Span ?? node.Span);
        return "UNKNOWN";
    }

    /// <summary>
    /// Sticky invocations use their 'name' field. Other steps use the trimmed 'method' field when
    /// present, and then a fixed name per step type, so a where_step without a method field gives
    /// "where". Types not listed (join, apply, alias, array join) give null without a method field.
    /// </summary>
    private static string? StepMethodName(ZendetoTreeSitterNode step)
    {
        if (step.Type == "sticky_method_invocation")
        {
            return step.ChildByFieldName("name")?.Text.Trim();
        }

        var method = step.ChildByFieldName("method");
        if (method != null)
        {
            var text = method.Text.Trim();
            return text.Length == 0 ? null : text;
        }
        return step.Type switch
        {
            "select_step" => "select",
            "where_step" => "where",
            "prewhere_step" => "prewhere",
            "sample_step" => "sample",
            "table_sample_system_step" => "tableSampleSystem",
            "remove_column_step" => "removeColumn",
            "add_column_step" => "addColumn",
            "row_shape_step" => "rowShape",
            "distinct_step" => "distinct",
            "distinct_on_step" => "distinctOn",
            "group_step" => "group",
            "union_step" => "union",
            "union_all_step" => "unionAll",
            "union_by_name_step" => "unionByName",
            "union_all_by_name_step" => "unionAllByName",
            "intersect_step" => "intersect",
            "except_step" => "except",
            "order_by_step" => "orderBy",
            "limit_step" => "limit",
            "limit_by_step" => "limitBy",
            "settings_step" => "settings",
            "format_step" => "format",
            "offset_step" => "offset",
            "qualify_step" => "qualify",
            "pivot_step" => "pivot",
            "unpivot_step" => "unpivot",
            "insert_step" => "insert",
            "insert_by_name_step" => "insertByName",
            "update_step" => "update",
            "delete_step" => "delete",
            "delete_from_step" => "deleteFrom",
            "merge_into_step" => "mergeInto",
            "returning_step" => "returning",
            "returning_with_step" => "returningWith",
            "start_connect_by_step" => "start",
            _ => null
        };
    }

    /// <summary>
    /// Accepts a suffix that wraps an accessor in an 'accessor' field, or the accessor node itself.
    /// Any other type is reported and gives null.
    /// </summary>
    private ZendetoTreeSitterNode? JsonAccessorNodeOrDiagnostic(ZendetoTreeSitterNode suffix)
    {
        var accessor = suffix.ChildByFieldName("accessor") ?? suffix;
        if (accessor?.Type is "json_as_text_accessor" or "json_as_int_accessor" or "json_as_bool_accessor" or "json_as_text_or_accessor")
        {
            return accessor;
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter JSON accessor field while mapping the C# semantic AST; got '" + (accessor?.Type ?? "<missing>") + "'.",
            accessor?.Span ?? suffix.Span);
        return null;
    }

    /// <summary>
    /// Maps accessor node types to method names. An unknown type goes through
    /// UnknownJsonAccessorName, which records the error and gives an empty name.
    /// </summary>
    private string JsonAccessorNameOrDiagnostic(ZendetoTreeSitterNode accessor)
    {
        return accessor.Type switch
        {
            "json_as_text_accessor" => "asText",
            "json_as_int_accessor" => "asInt",
            "json_as_bool_accessor" => "asBool",
            "json_as_text_or_accessor" => "asTextOr",
            _ => UnknownJsonAccessorName(accessor)
        };
    }

    private string UnknownJsonAccessorName(ZendetoTreeSitterNode accessor)
    {
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Unsupported Tree-sitter JSON accessor node '" + accessor.Type + "' while mapping the C# semantic AST.",
            accessor.Span);
        return "";
    }

    /// <summary>
    /// A null accessor gives TEXT without a diagnostic. An unrecognised accessor gives TEXT after
    /// one, and a text accessor gives TEXT too, so TEXT is the default in every non-int, non-bool
    /// case.
    /// </summary>
    private string JsonTableColumnType(ZendetoTreeSitterNode? accessor)
    {
        return JsonTableAccessorNodeOrDiagnostic(accessor)?.Type switch
        {
            "json_table_as_int_accessor" => "INTEGER",
            "json_table_as_bool_accessor" => "BOOLEAN",
            _ => "TEXT"
        };
    }

    private ZendetoTreeSitterNode? JsonTableAccessorNodeOrDiagnostic(ZendetoTreeSitterNode? accessor)
    {
        if (accessor == null)
        {
            return null;
        }

        // Header and statement wrappers are stripped first. Then an inner 'accessor' field is
        // preferred over the node itself.
        var unwrapped = Unwrap(accessor);
        var actualAccessor = unwrapped.ChildByFieldName("accessor") ?? unwrapped;
        if (actualAccessor?.Type is "json_table_as_text_accessor" or "json_table_as_int_accessor" or "json_table_as_bool_accessor")
        {
            return actualAccessor;
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter JSON_TABLE accessor field while mapping the C# semantic AST; got '" + (actualAccessor?.Type ?? "<missing>") + "'.",
            actualAccessor?.Span ?? unwrapped.Span);
        return null;
    }

    /// <summary>
    /// Rebuilds type text from the first segment, then one qualifier-plus-segment pair for each
    /// further segment, then any generic arguments in parentheses. Segments a and b with qualifier
    /// "." give "a.b"; adding arguments 18 and 2 gives "a.b(18,2)". Any unreadable piece turns the
    /// whole result into "UNKNOWN".
    /// </summary>
    private static string TypeNameText(ZendetoTreeSitterNode node)
    {
        if (node.Type != "type_name")
        {
            return "UNKNOWN";
        }

        var segments = node.ChildrenByFieldName("segment").ToArray();
        if (segments.Length == 0)
        {
            return "UNKNOWN";
        }

        var text = TypeNameSegmentText(segments[0]);
        if (text.Length == 0)
        {
            return "UNKNOWN";
        }

        var qualifiers = node.ChildrenByFieldName("qualifier").ToArray();
        // Exactly one qualifier must sit between each pair of segments. Three segments need two
        // qualifiers, and any other count is treated as malformed.
        if (qualifiers.Length != segments.Length - 1)
        {
            return "UNKNOWN";
        }

        for (var i = 1; i < segments.Length; i++)
        {
            var qualifier = TypeNameQualifierText(qualifiers[i - 1]);
            var segment = TypeNameSegmentText(segments[i]);
            if (qualifier.Length == 0 || segment.Length == 0)
            {
                return "UNKNOWN";
            }

            text += qualifier + segment;
        }

        var genericArguments = node.ChildByFieldName("arguments");
        if (genericArguments != null)
        {
            var arguments = genericArguments.ChildrenByFieldName("argument").Select(TypeArgumentText).ToArray();
            // A single empty argument invalidates the whole type name rather than being dropped.
            if (arguments.Any(argument => argument.Length == 0))
            {
                return "UNKNOWN";
            }

            text += "(" + string.Join(",", arguments) + ")";
        }

        return text;
    }

    /// <summary>
    /// Reads a type argument from a nested type first, then a number, then a string. A string
    /// argument keeps its quotes because only whitespace is trimmed.
    /// </summary>
    private static string TypeArgumentText(ZendetoTreeSitterNode node)
    {
        if (node.Type != "type_arg")
        {
            return "";
        }

        var typeNode = node.ChildByFieldName("type");
        if (typeNode != null)
        {
            return TypeNameText(typeNode);
        }

        var number = node.ChildByFieldName("number");
        if (number != null)
        {
            return number.Text.Trim();
        }

        var str = node.ChildByFieldName("string");
        return str == null ? "" : str.Text.Trim();
    }

    private static string TypeNameSegmentText(ZendetoTreeSitterNode node)
    {
        return NameSegmentText(node);
    }

    /// <summary>
    /// Accepts a bare identifier or a name_segment wrapping one in its 'identifier' field. Anything
    /// else gives an empty string, which callers treat as unreadable.
    /// </summary>
    private static string NameSegmentText(ZendetoTreeSitterNode node)
    {
        if (node.Type == "identifier")
        {
            return node.Text.Trim();
        }

        if (node.Type != "name_segment")
        {
            return "";
        }

        var identifier = node.ChildByFieldName("identifier");
        return identifier?.Type == "identifier" ? identifier.Text.Trim() : "";
    }

    /// <summary>
    /// Only the four single-character qualifiers listed are accepted, and anything else gives an
    /// empty string. TypeNameText then returns "UNKNOWN".
    /// </summary>
    private static string TypeNameQualifierText(ZendetoTreeSitterNode? node)
    {
        if (node?.Type != "type_name_qualifier")
        {
            return "";
        }

        var text = node.Text.Trim();
        return text is "." or "<" or ">" or "?"
            ? text
            : "";
    }

    /// <summary>
    /// On failure the path falls back to the root "$", and an error names the context and the node
    /// type found.
    /// </summary>
    private string JsonTablePathTextOrDiagnostic(ZendetoTreeSitterNode? node, string context, SourceSpan fallbackSpan)
    {
        if (TryJsonTablePathText(node, out var path))
        {
            return path;
        }

        var actual = node?.Type ?? "<missing>";
        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            $"Expected Tree-sitter {context} node while mapping the C# semantic AST; got '{actual}'.",
            node?.Span ?? fallbackSpan);
        return "$";
    }

    /// <summary>
    /// The field's 'name' must be a non-blank identifier. Otherwise an error is recorded and the
    /// column name is empty.
    /// </summary>
    private string JsonTableFieldNameOrDiagnostic(ZendetoTreeSitterNode field, string context)
    {
        var name = field.ChildByFieldName("name");
        if (name?.Type == "identifier")
        {
            var text = name.Text.Trim();
            if (text.Length > 0)
            {
                return text;
            }
        }

        _diagnostics.AddError(
            "ZENDETO_PARSE_ERROR",
            "Expected Tree-sitter " + context + " identifier field while mapping the C# semantic AST.",
            name?.Span ?? field.Span);
        return "";
    }

    /// <summary>
    /// Builds "$" followed by ".member" for each segment: members a and b give "$.a.b", and no
    /// segments give "$" with true. One bad segment makes the whole path fail instead of being
    /// skipped.
    /// </summary>
    private static bool TryJsonTablePathText(ZendetoTreeSitterNode? node, out string path)
    {
        path = "";
        if (node == null)
        {
            return false;
        }

        if (node.Type == "relative_json_path" || node.Type == "json_table_relative_path")
        {
            var parts = new List<string>();
            foreach (var segment in node.ChildrenByFieldName("segment"))
            {
                var member = segment.ChildByFieldName("member");
                if (member?.Type != "json_table_path_member")
                {
                    return false;
                }

                var text = member.Text.Trim();
                if (text.Length == 0)
                {
                    return false;
                }
                parts.Add("." + text);
            }

            path = "$" + string.Concat(parts);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns an empty operator so the BinaryExpression can still be built after the error.
    /// </summary>
    private string MissingBinaryOperator(ZendetoTreeSitterNode node)
    {
        _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter binary operator field while mapping " + node.Type + ".", node.Span);
        return "";
    }

    /// <summary>
    /// Checks the operator text against the node type it belongs to, case-sensitively. "&amp;" is
    /// valid under additive_operator, while "AND" under logical_and_operator is rejected. A
    /// rejected operator becomes an empty string, with an error.
    /// </summary>
    private string BinaryOperatorTextOrDiagnostic(ZendetoTreeSitterNode node, string parentType)
    {
        var text = node.Text.Trim();
        var valid = node.Type switch
        {
            "logical_or_operator" => text is "or" or "xor",
            "logical_and_operator" => text == "and",
            "comparison_operator" => text is "==" or "!=" or ">=" or "<=" or "like" or "<" or ">",
            "additive_operator" => text is "+" or "-" or "&",
            "multiplicative_operator" => text is "*" or "/" or "%" or "^",
            _ => false
        };
        if (valid)
        {
            return text;
        }

        _diagnostics.AddError("ZENDETO_PARSE_ERROR", $"Expected Tree-sitter binary operator node while mapping {parentType}; got '{node.Type}'.", node.Span);
        return "";
    }

    /// <summary>
    /// Only a unary_operator node whose trimmed text is "-" passes. Every failure is reported but
    /// still returns "-".
    /// </summary>
    private string UnaryOperatorTextOrDiagnostic(ZendetoTreeSitterNode? node, SourceSpan fallbackSpan)
    {
        if (node?.Type == "unary_operator" && node.Text.Trim() == "-")
        {
            return "-";
        }

        _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter unary operator node while mapping unary expression; got '" + (node?.Type ?? "<missing>") + "'.", node?.Span ?? fallbackSpan);
        return "-";
    }

    /// <summary>
    /// Names of steps that the dialect rejects with its unsupported-feature code. Unrecognised
    /// names outside this list are not reported by the callers that check it.
    /// </summary>
    private static bool IsKnownUnsupportedQueryStep(string method)
    {
        return method is "outerApply" or "asofJoin" or "leftAsofJoin" or "insertByName" or "unionByName" or "tableSample" or "forJsonPath" or "forJsonAuto" or "unionAllByName" or "tableSampleSystem";
    }

    /// <summary>
    /// Builds one of two messages: the step is attributed to another dialect when
    /// UnsupportedQueryStepDialect names one, and otherwise it is called unsupported by this
    /// prototype.
    /// </summary>
    private string UnsupportedQueryStepMessage(string method)
    {
        var dialect = UnsupportedQueryStepDialect(method);
        if (dialect == null)
        {
            return $"'.{method}' is not supported by the C# {_dialect.DisplayName} prototype.";
        }

        return $"'.{method}' is {dialect}-specific syntax and is not supported by {_dialect.DisplayName}.";
    }

    /// <summary>
    /// Gives the dialect attribution for each name in the known-unsupported list, and null for any
    /// other name.
    /// </summary>
    private static string? UnsupportedQueryStepDialect(string method)
    {
        return method switch
        {
            "asofJoin" or "leftAsofJoin" or "insertByName" or "unionByName" or "unionAllByName" => "DuckDB",
            "tableSample" or "forJsonPath" or "forJsonAuto" or "tableSampleSystem" => "SQL Server",
            "outerApply" => "SQL Server/Oracle",
            _ => null
        };
    }

    /// <summary>
    /// The parameters field may be an empty_param_group, a scalar_param_group itself, or a wrapper
    /// whose 'scalar_parameters' field holds the group. A wrapper without that field gives no
    /// parameters and no diagnostic; a field of the wrong type is reported.
    /// </summary>
    private IReadOnlyList<RoutineParameter> MapExtensionParameters(ZendetoTreeSitterNode method)
    {
        var parameters = method.ChildByFieldName("parameters");
        if (parameters == null || parameters.Type == "empty_param_group")
        {
            return Array.Empty<RoutineParameter>();
        }

        var scalarGroup = parameters.Type == "scalar_param_group"
            ? parameters
            : parameters.ChildByFieldName("scalar_parameters");
        if (scalarGroup == null)
        {
            return Array.Empty<RoutineParameter>();
        }

        if (scalarGroup.Type != "scalar_param_group")
        {
            _diagnostics.AddError(
                "ZENDETO_PARSE_ERROR",
                "Expected Tree-sitter extension scalar parameter group while mapping the C# semantic AST; got '" + scalarGroup.Type + "'.",
                scalarGroup.Span);
            return Array.Empty<RoutineParameter>();
        }

        return scalarGroup.ChildrenByFieldName("parameter").Select(parameter =>
        {
            var name = IdentifierFieldTextOrDiagnostic(parameter, "name", "extension scalar parameter name");
            var type = TypeNameFieldTextOrDiagnostic(parameter, "type", "extension scalar parameter type");
            return new RoutineParameter(name, type, parameter.Span);
        }).ToArray();
    }

    /// <summary>
    /// Records the dialect's unsupported-feature code rather than ZENDETO_PARSE_ERROR, so
    /// unsupported syntax can be told apart from malformed trees.
    /// </summary>
    private void Unsupported(string message, ZendetoTreeSitterNode node)
    {
        _diagnostics.AddError(_dialect.UnsupportedFeatureCode, message, node.Span);
    }

    /// <summary>
    /// Peels off nested header and statement wrappers through their 'body' field. A wrapper without
    /// a body is reported and returned as is. TryMapNode then sends its type to the default branch,
    /// adding "Unsupported Tree-sitter statement node 'header'" on top.
    /// </summary>
    private ZendetoTreeSitterNode Unwrap(ZendetoTreeSitterNode node)
    {
        while (node.Type is "header" or "statement")
        {
            var body = node.ChildByFieldName("body");
            if (body == null)
            {
                _diagnostics.AddError("ZENDETO_PARSE_ERROR", "Expected Tree-sitter " + node.Type + " body field while mapping the C# semantic AST.", node.Span);
                return node;
            }

            node = body;
        }

        return node;
    }

    /// <summary>
    /// Carries the one column that MapJsonTableDescriptor reads. PathSpan is the span given to the
    /// rebuilt single-quoted path literal in the jsonTable source.
    /// </summary>
    private readonly record struct JsonTableDescriptor(
        string ColumnName,
        string Path,
        string ColumnType,
        Zendeto.Native.Core.SourceSpan PathSpan);
}
