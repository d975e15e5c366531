/*
 * Lowers a parsed Zendeto document into a SqlDocument for ClickHouse or another configured SQL
 * target, and can also render a text dump of the relation plan for each statement that carries a
 * query. Both entry points start the same way. They record the document's default schema and using
 * schemas, reject unsupported routine surfaces and register compile-time symbols over the whole
 * document, then walk the statements in order. Shared state lives in instance fields:
 * case-insensitive maps and sets for routines, compile-time values, extension methods, column
 * recipes, type aliases and CTE columns, plus counters for relation ids. The static dump helpers
 * recurse through plan nodes, adding indentation at each level.
 */
using Zendeto.Native.Core;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    /// <summary>
    /// Major PostgreSQL version that a lowered JSON table construct needs, compared against the
    /// target version.
    /// </summary>
    private const int RequiredJsonTablePostgreSqlMajor = 17;
    /// <summary>
    /// Catalog, version and diagnostic bag are fixed at construction and shared by every lowering
    /// call on this instance.
    /// </summary>
    private readonly ClickHouseCatalog _catalog;
    private readonly ClickHouseVersion _version;
    private readonly DiagnosticBag _diagnostics;
    /// <summary>
    /// Every keyed collection below uses OrdinalIgnoreCase, so names that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, ClickHouseCallableSignature> _localRoutines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ZendetoExpression> _compileTimeValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _compileTimeValueSql = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ClickHouseTypeRef> _compileTimeValueTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _compileTimeValueStack = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _compileTimeCycleDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unsupportedRoutineSurfaceDiagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<RegisteredExtensionMethod>> _extensionMethods = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _extensionMethodStack = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ColumnRecipeDeclarationStatement>> _columnRecipes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _columnRecipeStack = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TableTypeExpression> _typeAliases = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguousTableNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguousRoutineNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ambiguousRoutineDiagnosticKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _outOfScopeBindingNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not readonly because PlanQuery swaps in a saved copy when it finishes, which discards CTE
    /// columns registered while a nested query was planned.
    /// </summary>
    private Dictionary<string, IReadOnlyList<ClickHouseColumn>> _cteColumns =
        new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _activeSchemas = Array.Empty<string>();
    /// <summary>
    /// The scoped parameter and record field maps are also reassignable fields rather than readonly
    /// ones, so a scope can replace them wholesale.
    /// </summary>
    private HashSet<string> _scopedParameters =
        new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ClickHouseTypeRef> _scopedParameterTypes =
        new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, IReadOnlyList<ClickHouseColumn>> _procedureRecordFields =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at 1, while the relation node, scope and column counters below start at the default
    /// of 0.
    /// </summary>
    private int _subqueryAliasCounter = 1;
    private int _relNodeCounter;
    private int _relScopeCounter;
    private int _relColumnCounter;
    private bool _inferringColumnsFromRelation;
    private string? _defaultSchema;
    private string? _currentRoutineName;
    private bool _validatingProcedureBody;
    private readonly SqlLoweringTarget _target;

    /// <summary>
    /// When no target is passed, a ClickHouse target is built from the same version that is stored
    /// in _version, so the two cannot disagree.
    /// </summary>
    public ClickHouseLowerer(ClickHouseCatalog catalog, ClickHouseVersion version, DiagnosticBag diagnostics, SqlLoweringTarget? target = null)
    {
        _catalog = catalog;
        _version = version;
        _diagnostics = diagnostics;
        _target = target ?? SqlLoweringTarget.ClickHouse(version);
    }

    /// <summary>
    /// Emits SQL statements in document order. Statement types with no matching case fall through
    /// the switch and produce nothing.
    /// </summary>
    public SqlDocument Lower(ZendetoDocument document)
    {
        _defaultSchema = document.DefaultSchema;
        _activeSchemas = document.UsingSchemas;
        // Both steps run over the whole document before any statement in it is lowered.
        RejectUnsupportedRoutineSurfaces(document);
        RegisterCompileTimeSymbols(document);
        var statements = new List<SqlStatement>();
        foreach (var statement in document.Statements)
        {
            switch (statement)
            {
                // These declaration kinds emit no SQL here and are skipped with continue.
                case SchemaStatement:
                case UsingStatement:
                case ImportStatement:
                case ValueDeclarationStatement:
                case TypeAliasStatement:
                case ExtensionDeclarationStatement:
                case ColumnRecipeDeclarationStatement:
                    continue;
                // An error is recorded but lowering continues, so later statements still produce
                // output and more diagnostics can accumulate.
                case UnsupportedNativeRoutineWrapperStatement unsupported:
                    _diagnostics.AddError(
                        "ZENDETO_UNSUPPORTED_NATIVE_ROUTINE_WRAPPER",
                        $"Native routine wrappers are rejected by this {_target.Name}-native prototype; use structured function, table function, or procedure declarations.",
                        unsupported.Span);
                    break;
                case QueryStatement queryStatement:
                    statements.Add(LowerQueryStatement(queryStatement.Query));
                    // Called after the query is lowered, so what it records affects only
                    // statements that come later in the document.
                    RememberOutOfScopeBindings(queryStatement.Query);
                    break;
                case RawSqlStatement rawSqlStatement:
                    // The target's gate adds diagnostics only; the raw SQL is emitted verbatim
                    // whatever the gate reports.
                    _diagnostics.AddRange(_target.GateRawSql(rawSqlStatement.Sql, rawSqlStatement.Span));
                    statements.Add(new SqlRawStatement(rawSqlStatement.Sql));
                    break;
                case ViewStatement view:
                    // The final false marks a plain view; the materialized view case below passes
                    // true to the same statement type.
                    statements.Add(new SqlCreateViewStatement(QualifyDeclaredView(view.Name), LowerSelect(view.Query), false));
                    RememberOutOfScopeBindings(view.Query);
                    break;
                case MaterializedViewStatement materializedView:
                    statements.Add(new SqlCreateViewStatement(QualifyDeclaredView(materializedView.Name), LowerSelect(materializedView.Query), true));
                    RememberOutOfScopeBindings(materializedView.Query);
                    break;
                case RefreshMaterializedViewStatement refresh:
                    // Refresh and drop resolve their name with QualifyTable, while the create
                    // cases use QualifyDeclaredView.
                    statements.Add(new SqlRefreshMaterializedViewStatement(QualifyTable(refresh.Name)));
                    break;
                case DropMaterializedViewStatement drop:
                    statements.Add(new SqlDropMaterializedViewStatement(QualifyTable(drop.Name)));
                    break;
                case TableDeclarationStatement table:
                    statements.Add(LowerTable(table));
                    break;
                case IndexDeclarationStatement index:
                    statements.Add(LowerIndex(index));
                    break;
                // Routine declarations and calls produce no statement for ClickHouse, which inlines them.
                case FunctionDeclarationStatement:
                case TableFunctionDeclarationStatement:
                case ProcedureDeclarationStatement:
                case CallStatement:
                    // AddRange takes whatever sequence LowerRoutine yields, including an empty
                    // one.
                    statements.AddRange(LowerRoutine(statement));
                    break;
            }
        }

        return new SqlDocument(statements);
    }

    /// <summary>
    /// Produces a readable plan dump instead of SQL, using the same setup steps as Lower. Only
    /// queries, views, materialized views and table function bodies are planned. statementIndex
    /// counts planned statements, not positions in the document: for [table, query, view] the
    /// output labels statement[0] QueryStatement and statement[1] ViewStatement.
    /// </summary>
    public string DebugRelationPlan(ZendetoDocument document)
    {
        _defaultSchema = document.DefaultSchema;
        _activeSchemas = document.UsingSchemas;
        RejectUnsupportedRoutineSurfaces(document);
        RegisterCompileTimeSymbols(document);

        var builder = new StringBuilder();
        var statementIndex = 0;
        foreach (var statement in document.Statements)
        {
            var query = statement switch
            {
                QueryStatement queryStatement => queryStatement.Query,
                ViewStatement view => view.Query,
                MaterializedViewStatement materializedView => materializedView.Query,
                TableFunctionDeclarationStatement tableFunction => tableFunction.Body,
                _ => null
            };
            if (query is null)
            {
                continue;
            }

            // Puts a blank line between statement blocks but none before the first.
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.AppendLine($"statement[{statementIndex}] {statement.GetType().Name}");
            AppendRelationPlan(builder, PlanQuery(query), "  ");
            statementIndex++;
        }

        // TrimEnd drops the newline left by the last AppendLine; a document with no plannable
        // statements yields an empty string.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// First expands compile-time operations. It then lowers the query's bindings, resolves its
    /// context, layers on the outer context and ClickHouse-native columns, and builds the plan from
    /// that context. The CTE map is copied before this work and restored in finally, even when an
    /// exception is thrown, so CTE columns seen inside this query do not leak to siblings or the
    /// caller.
    /// </summary>
    private ClickHouseRelationPlan PlanQuery(
        QueryExpression query,
        QueryContext? outerContext = null)
    {
        query = ExpandCompileTimeOperations(query);
        // A new dictionary rather than a reference, so changes made to _cteColumns during planning
        // cannot alter the saved snapshot.
        var savedCtes = new Dictionary<string, IReadOnlyList<ClickHouseColumn>>(_cteColumns, StringComparer.OrdinalIgnoreCase);
        try
        {
            LowerBindings(query.Bindings);
            var context = ResolveContext(query);
            context = AddOuterContext(context, outerContext);
            context = AddClickHouseNativeColumns(context, query);
            return BuildRelationPlan(query, context);
        }
        finally
        {
            _cteColumns = savedCtes;
        }
    }

    /// <summary>
    /// Prints each binding with its output columns and nested plan two spaces deeper, then the root
    /// node tree at the current indent. A filters line follows only when the plan has at least one
    /// filter.
    /// </summary>
    private static void AppendRelationPlan(StringBuilder builder, ClickHouseRelationPlan plan, string indent)
    {
        foreach (var binding in plan.Bindings)
        {
            builder.Append(indent)
                .Append("binding ")
                .Append(binding.Name)
                .Append(" output=")
                .Append(FormatColumns(binding.OutputColumns))
                .AppendLine();
            AppendRelationPlan(builder, binding.Plan, indent + "  ");
        }

        AppendRelationNode(builder, plan.Root, indent);
        if (plan.Filters.Count > 0)
        {
            builder.Append(indent)
                .Append("filters=")
                .Append(string.Join(", ", plan.Filters.Select(FormatScalar)))
                .AppendLine();
        }
    }

    /// <summary>
    /// Writes one header line per node: short type name, #id, scope id and row columns, followed by
    /// attributes specific to the node kind. The second switch then recurses into children two
    /// spaces deeper. Nodes with two inputs print a "right:" or "lateral:" label and put the second
    /// child four spaces deeper. Types with no case there, such as table scans and values, print no
    /// children.
    /// </summary>
    private static void AppendRelationNode(StringBuilder builder, ClickHouseRelNode node, string indent)
    {
        builder.Append(indent)
            .Append(RelDebugName(node))
            .Append('#')
            .Append(node.Id.Value)
            .Append(" scope=")
            .Append(node.ScopeId.Value)
            .Append(" row=")
            .Append(FormatRowType(node.RowType));

        switch (node)
        {
            case ClickHouseRelTableScanNode tableScan:
                builder.Append(" source=").Append(tableScan.RelationName).Append(" alias=").Append(tableScan.Alias);
                // The cte marker shows whether the scan reads a CTE rather than a catalog
                // relation.
                if (tableScan.IsCte)
                {
                    builder.Append(" cte");
                }
                break;
            case ClickHouseRelTableFunctionScanNode tableFunctionScan:
                builder.Append(" function=").Append(tableFunctionScan.Name).Append(" alias=").Append(tableFunctionScan.Alias);
                break;
            case ClickHouseRelSubqueryNode subquery:
                builder.Append(" alias=").Append(subquery.Alias);
                break;
            case ClickHouseRelValuesNode values:
                builder.Append(" rows=").Append(values.Rows.Count).Append(" alias=").Append(values.Alias);
                break;
            case ClickHouseRelFilterNode filter:
                builder.Append(" predicates=").Append(string.Join(", ", filter.Predicates.Select(FormatScalar)));
                break;
            case ClickHouseRelProjectNode project:
                builder.Append(" expressions=").Append(project.Expressions.Count);
                break;
            case ClickHouseRelAggregateNode aggregate:
                builder.Append(" groupKeys=").Append(aggregate.GroupKeys.Count).Append(" aggregates=").Append(aggregate.Aggregates.Count);
                break;
            case ClickHouseRelJoinNode join:
                builder.Append(" kind=").Append(join.Kind).Append(" source=").Append(join.SourceName).Append(" alias=").Append(join.Alias);
                break;
            case ClickHouseRelLateralJsonTableNode lateralJsonTable:
                builder.Append(" lateralJsonTable alias=").Append(lateralJsonTable.Alias);
                break;
            case ClickHouseRelLateralRowsFromWithOrdinalityNode rowsFrom:
                builder.Append(" lateralRowsFrom alias=").Append(rowsFrom.Alias);
                break;
            case ClickHouseRelLateralSubqueryNode lateral:
                builder.Append(" lateralSubquery alias=").Append(lateral.Alias);
                break;
            case ClickHouseRelDistinctOnNode distinctOn:
                builder.Append(" expressions=").Append(distinctOn.Expressions.Count);
                break;
            case ClickHouseRelSortNode sort:
                builder.Append(" orderings=").Append(sort.Orderings.Count);
                break;
            case ClickHouseRelSetOpNode setOp:
                builder.Append(" operator=").Append(setOp.Operator);
                break;
            case ClickHouseRelReturningNode returning:
                builder.Append(" returning=").Append(returning.Projections.Count);
                break;
            case ClickHouseRelReturningWithNode returningWith:
                builder.Append(" returningWith=").Append(returningWith.Projections.Count);
                break;
            case ClickHouseRelDmlCommandNode dmlCommand:
                // The operation is shown by its runtime type name only, not its contents.
                builder.Append(" operation=").Append(dmlCommand.Operation.GetType().Name);
                // Target, returning shape and version marker are each printed only when present.
                if (dmlCommand.TargetTable is not null)
                {
                    builder.Append(" target=").Append(dmlCommand.TargetTable.Name);
                }

                builder.Append(" sourceRow=").Append(FormatRowType(dmlCommand.SourceRowType));
                builder.Append(" predicates=").Append(dmlCommand.Predicates.Count);
                builder.Append(" assignments=").Append(dmlCommand.Assignments.Count);
                if (dmlCommand.ReturningShape is not null)
                {
                    builder.Append(" returningShape=").Append(dmlCommand.ReturningShape.Projections.Count);
                }
                // Supported or unsupported is appended only when a required ClickHouse major is
                // set, so nodes without a version requirement show neither word.
                if (dmlCommand.RequiredClickHouseMajor is not null)
                {
                    builder.Append(" requiresClickHouse=").Append(dmlCommand.RequiredClickHouseMajor.Value);
                    builder.Append(dmlCommand.IsVersionSupported ? " supported" : " unsupported");
                }
                break;
        }

        builder.AppendLine();

        switch (node)
        {
            case ClickHouseRelSubqueryNode subquery:
                AppendRelationPlan(builder, subquery.InnerPlan, indent + "  ");
                break;
            case ClickHouseRelSetOpNode setOp:
                // A set operation's left side is a single node tree, while its right side is a
                // full plan with its own bindings and filters.
                AppendRelationNode(builder, setOp.Input, indent + "  ");
                builder.Append(indent).AppendLine("  right:");
                AppendRelationPlan(builder, setOp.RightPlan, indent + "    ");
                break;
            case ClickHouseRelJoinNode join:
                AppendRelationNode(builder, join.Input, indent + "  ");
                builder.Append(indent).AppendLine("  right:");
                // Unlike set operations, both sides of a join are plain node trees.
                AppendRelationNode(builder, join.Right, indent + "    ");
                break;
            case ClickHouseRelLateralSubqueryNode lateral:
                AppendRelationNode(builder, lateral.Input, indent + "  ");
                builder.Append(indent).AppendLine("  lateral:");
                // The lateral side is a full plan, so its bindings and filters appear under the
                // label.
                AppendRelationPlan(builder, lateral.InnerPlan, indent + "    ");
                break;
            case ClickHouseRelFilterNode filter:
                AppendRelationNode(builder, filter.Input, indent + "  ");
                break;
            case ClickHouseRelProjectNode project:
                AppendRelationNode(builder, project.Input, indent + "  ");
                break;
            case ClickHouseRelRowShapeNode rowShape:
                AppendRelationNode(builder, rowShape.Input, indent + "  ");
                break;
            case ClickHouseRelAggregateNode aggregate:
                AppendRelationNode(builder, aggregate.Input, indent + "  ");
                break;
            case ClickHouseRelLateralJsonTableNode lateralJsonTable:
                AppendRelationNode(builder, lateralJsonTable.Input, indent + "  ");
                break;
            case ClickHouseRelLateralRowsFromWithOrdinalityNode rowsFrom:
                AppendRelationNode(builder, rowsFrom.Input, indent + "  ");
                break;
            case ClickHouseRelSortNode sort:
                AppendRelationNode(builder, sort.Input, indent + "  ");
                break;
            case ClickHouseRelDistinctNode distinct:
                AppendRelationNode(builder, distinct.Input, indent + "  ");
                break;
            case ClickHouseRelDistinctOnNode distinctOn:
                AppendRelationNode(builder, distinctOn.Input, indent + "  ");
                break;
            case ClickHouseRelLimitNode limit:
                AppendRelationNode(builder, limit.Input, indent + "  ");
                break;
            case ClickHouseRelOffsetNode offset:
                AppendRelationNode(builder, offset.Input, indent + "  ");
                break;
            case ClickHouseRelQualifyNode qualify:
                AppendRelationNode(builder, qualify.Input, indent + "  ");
                break;
            case ClickHouseRelAliasNode alias:
                AppendRelationNode(builder, alias.Input, indent + "  ");
                break;
            case ClickHouseRelReturningNode returning:
                AppendRelationNode(builder, returning.Input, indent + "  ");
                break;
            case ClickHouseRelReturningWithNode returningWith:
                AppendRelationNode(builder, returningWith.Input, indent + "  ");
                break;
            case ClickHouseRelDmlCommandNode dmlCommand:
                AppendRelationNode(builder, dmlCommand.Input, indent + "  ");
                break;
        }
    }

    /// <summary>
    /// Strips the "ClickHouseRel" prefix and the 4-character "Node" suffix. For example,
    /// ClickHouseRelTableScanNode becomes TableScan. A type name lacking either affix is returned
    /// unchanged.
    /// </summary>
    private static string RelDebugName(ClickHouseRelNode node)
    {
        return node.GetType().Name.StartsWith("ClickHouseRel", StringComparison.Ordinal) &&
               node.GetType().Name.EndsWith("Node", StringComparison.Ordinal)
            ? node.GetType().Name["ClickHouseRel".Length..^4]
            : node.GetType().Name;
    }

    /// <summary>
    /// Copies each row-type column into a ClickHouseColumn so the same bracketed formatter serves
    /// both row types and binding outputs.
    /// </summary>
    private static string FormatRowType(ClickHouseRelRowType rowType)
    {
        return FormatColumns(rowType.Columns
            .Select(column => new ClickHouseColumn(column.Name, column.Type))
            .ToArray());
    }

    /// <summary>
    /// Joins name:DisplayName pairs with ", " inside brackets. Columns a and b render as [a:X,
    /// b:Y], where X and Y are their types' display names; an empty list renders as [].
    /// </summary>
    private static string FormatColumns(IReadOnlyList<ClickHouseColumn> columns)
    {
        return "[" + string.Join(", ", columns.Select(column => column.Name + ":" + column.Type.DisplayName)) + "]";
    }

    /// <summary>
    /// Shows the syntax node's type name and the scalar's type, not the expression text, so two
    /// different predicates of the same kind print identically.
    /// </summary>
    private static string FormatScalar(ClickHouseRelScalar scalar)
    {
        return scalar.Syntax.GetType().Name + ":" + scalar.Type.DisplayName;
    }
}
