/*
 * Builds the relational plan for a query, node by node. Source and Scan choose the first node;
 * BuildRelationPlan then applies each operation in order, wrapping the previous node as its input.
 * Each node's row type is what later steps resolve columns against. Problems are reported as
 * diagnostics and planning continues: an unknown source gets an open, column-less row, and open
 * rows skip most column checks. Node, column and scope ids come from shared counters. _cteColumns
 * and _bindingPlans are filled by LowerBindings before any query that names a binding is planned,
 * and Dml consults _nativeSteps to reject ClickHouse steps ahead of an update or delete.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    /// <summary>ClickHouse 23.3 made lightweight DELETE generally available.</summary>
    private static readonly ClickHouseVersion LightweightDeleteVersion = new(23, 3);

    /// <summary>
    /// Keyed by reference identity, so two equal-valued bindings from different queries keep
    /// separate plans.
    /// </summary>
    private readonly Dictionary<QueryBinding, ClickHouseRelBinding> _bindingPlans = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Plan nodes that stand for a ClickHouse step (prewhere, sample, settings and format are
    /// filter nodes, array joins project nodes, limitBy a limit node), with the step's checked
    /// arguments, keyed by node id.
    /// </summary>
    private readonly Dictionary<int, (ExtensionMethodOperation Step, IReadOnlyList<ClickHouseRelScalar> Arguments)> _nativeSteps = new();

    /// <summary>
    /// Ids are pre-incremented, so the first node gets 1.
    /// </summary>
    private ClickHouseRelId NextId() => new(++_relNodeCounter);

    /// <summary>
    /// Nullability follows the type unless forced: Nullable(String) or nullable: true gives
    /// Nullable, an Unknown family gives Unknown, and UInt64 gives NotNull. Each column gets a
    /// fresh id.
    /// </summary>
    private ClickHouseRelColumn NewColumn(string name, ClickHouseTypeRef type, string? qualifier = null, string? sql = null, bool nullable = false) =>
        new(++_relColumnCounter, name, type,
            nullable || type.Family == ClickHouseTypeFamily.Nullable ? ClickHouseRelNullability.Nullable
            : type.Family == ClickHouseTypeFamily.Unknown ? ClickHouseRelNullability.Unknown
            : ClickHouseRelNullability.NotNull,
            qualifier, sql);

    /// <summary>
    /// Every call mints new column ids, so two scans of the same table never share columns.
    /// </summary>
    private ClickHouseRelRowType Row(IEnumerable<ClickHouseColumn> columns, string? qualifier) =>
        new(columns.Select(column => NewColumn(column.Name, column.Type, qualifier)).ToArray());

    /// <summary>
    /// Only the qualifier changes; column ids, types and SQL are kept, so references resolved
    /// earlier still match.
    /// </summary>
    private static ClickHouseRelRowType Requalify(ClickHouseRelRowType row, string? qualifier) =>
        row with { Columns = row.Columns.Select(column => column with { Qualifier = qualifier }).ToArray() };

    /// <summary>
    /// "db.t" gives "t"; a name without a dot gives LastIndexOf -1, so the whole name is returned.
    /// </summary>
    private static string ShortName(string name) => name[(name.LastIndexOf('.') + 1)..];

    private IReadOnlyList<ClickHouseRelBinding> LowerBindings(IReadOnlyList<QueryBinding>? bindings)
    {
        var lowered = new List<ClickHouseRelBinding>();
        foreach (var binding in bindings ?? [])
        {
            // A duplicate is reported but still planned; its columns then replace the earlier
            // binding's in _cteColumns.
            if (lowered.Any(other => NameEquals(other.Name, binding.Name)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Binding '{binding.Name}' is declared more than once in this query.", binding.Span);
            }

            // Bindings are planned in order, and each one's columns are recorded before the next
            // is planned, so a binding can read the ones declared before it through Scan.
            var plan = PlanQuery(binding.Query);
            var relBinding = new ClickHouseRelBinding(binding.Name, OutputColumns(plan.Root.RowType), plan);
            _cteColumns[binding.Name] = relBinding.OutputColumns;
            _bindingPlans[binding] = relBinding;
            lowered.Add(relBinding);
        }

        return lowered;
    }

    private static QueryContext AddOuterContext(QueryContext context, QueryContext? outerContext) =>
        outerContext is null ? context : context with { Outer = outerContext };

    /// <summary>
    /// A MergeTree table's virtual columns can be read while the query still reads the table:
    /// _part, _part_index, _partition_id, and _sample_factor when the query samples.
    /// </summary>
    private QueryContext AddClickHouseNativeColumns(QueryContext context, QueryExpression query)
    {
        // Only a scan of a real table gets virtual columns; binding scans, other nodes and
        // PostgreSQL targets get none.
        if (context.Node is not ClickHouseRelTableScanNode { IsCte: false } scan || _target.PostgreSql)
        {
            return context;
        }

        // Virtual columns take the alias when there is one, so they resolve under the same
        // qualifier as the table's own columns.
        var qualifier = scan.Alias ?? scan.RelationName;
        var columns = new List<ClickHouseRelColumn>
        {
            NewColumn("_part", StringType, qualifier),
            NewColumn("_part_index", UInt64Type, qualifier),
            NewColumn("_partition_id", StringType, qualifier),
        };
        if (query.Operations.Any(operation => operation is ExtensionMethodOperation { Name: "sample" }))
        {
            columns.Add(NewColumn("_sample_factor", Float64Type, qualifier));
        }

        // This replaces any earlier virtual list. BuildRelationPlan clears it again once a
        // projection, group or set operation leaves the table behind.
        return context with { Virtual = columns };
    }

    private QueryContext ResolveContext(QueryExpression query)
    {
        // Every query gets its own scope id, which all nodes planned for it share.
        var scope = new ClickHouseRelScopeId(++_relScopeCounter);
        var node = Source(query.Source, scope, null);
        return new QueryContext(node, node.RowType);
    }

    private ClickHouseRelNode Source(QuerySource source, ClickHouseRelScopeId scope, string? alias)
    {
        switch (source)
        {
            case TableSource table:
                return Scan(table, scope, alias);
            case ModuleSource module:
                // A module source is scanned by its full name like any table.
                return Scan(new TableSource(module.FullName, module.Span), scope, alias);
            case SubquerySource subquery:
            {
                var inner = PlanQuery(subquery.Query);
                // An alias given by the caller wins over the subquery's own; an empty own alias
                // means none.
                var name = alias ?? (subquery.Alias.Length > 0 ? subquery.Alias : null);
                // The inner plan keeps its column ids; only the outer view of the row is
                // requalified to the alias.
                return new ClickHouseRelSubqueryNode(NextId(), subquery.Span, Requalify(inner.Root.RowType, name), scope, subquery, inner, name, OutputColumns(inner.Root.RowType));
            }
            case TableFunctionSource function:
                return TableFunction(function, scope, alias);
            case JsonTableSource json:
            {
                // With EmptyContext a standalone JSON table source cannot read columns of any
                // other relation.
                var (jsonScalar, path, columnPath, column) = JsonTableParts(json, EmptyContext);
                var row = new ClickHouseRelRowType([NewColumn(column.Name, column.Type, alias)]);
                return new ClickHouseRelJsonTableNode(NextId(), json.Span, row, scope, json, jsonScalar, path, columnPath, [column], RequiredJsonTablePostgreSqlMajor, JsonTableSupported(json.Span));
            }
            case RowsFromWithOrdinalitySource rowsFrom:
            {
                var call = Scalar(rowsFrom.FunctionCall, EmptyContext);
                var columns = RowsFromColumns(call);
                return new ClickHouseRelRowsFromWithOrdinalityNode(NextId(), rowsFrom.Span, Row(columns, alias), scope, rowsFrom, call, alias, columns);
            }
            case SingleRowRelationSource or MultiRowRelationSource:
            {
                // A single row is treated as a list of one row, so both shapes share the code
                // below.
                var rows = source is SingleRowRelationSource single ? [single.Fields] : ((MultiRowRelationSource)source).Rows;
                // Column names come from the first row; with no rows the relation has no columns.
                var names = rows.FirstOrDefault()?.Select(field => field.Name).ToArray() ?? [];
                var valueRows = rows.Select(fields =>
                {
                    // Names are compared in order and ignoring case. A row that differs is
                    // reported but still lowered.
                    if (!fields.Select(field => field.Name).SequenceEqual(names, StringComparer.OrdinalIgnoreCase))
                    {
                        Report(ClickHouseDiagnosticCodes.TypeCheck, $"Every row must have the fields {string.Join(", ", names)} in that order.", fields.FirstOrDefault()?.Span ?? source.Span);
                    }

                    return new ClickHouseRelValueRow(fields.Select(field =>
                    {
                        var value = Scalar(field.Value, EmptyContext);
                        return new ClickHouseRelValueField(field.Name, value, value.Type);
                    }).ToArray());
                }).ToArray();
                // Each column takes the type of the first row whose field at that index has a
                // known type. For example, if the first row is Unknown and the second Int64, the
                // column is Int64; if no row gives a type, it is UnknownType. ElementAtOrDefault
                // lets shorter rows be skipped.
                var columns = names.Select((name, index) => new ClickHouseColumn(
                    name,
                    valueRows.Select(row => row.Fields.ElementAtOrDefault(index)?.TargetType).FirstOrDefault(type => type is not null && type.Family != ClickHouseTypeFamily.Unknown) ?? UnknownType));
                return new ClickHouseRelValuesNode(NextId(), source.Span, Row(columns, alias), scope, source, valueRows, alias ?? "");
            }
            default:
                // Any other source yields an open row with no known columns, so column checks
                // against it are skipped.
                return new ClickHouseRelSourceNode(NextId(), source.Span, new ClickHouseRelRowType([], IsOpen: true), scope, source);
        }
    }

    /// <summary>With-bindings of the enclosing queries shadow declared tables, which shadow the catalog.</summary>
    private ClickHouseRelNode Scan(TableSource source, ClickHouseRelScopeId scope, string? alias)
    {
        // An empty name gives an open row without a diagnostic.
        if (source.Name.Length == 0)
        {
            return new ClickHouseRelSourceNode(NextId(), source.Span, new ClickHouseRelRowType([], IsOpen: true), scope, source);
        }

        // Binding names are checked before the catalog, so a binding hides a table of the same
        // name. Its scan has an empty schema and is marked as a binding (IsCte).
        if (_cteColumns.TryGetValue(source.Name, out var cteColumns))
        {
            var cte = new ClickHouseTable("", source.Name, cteColumns);
            return new ClickHouseRelTableScanNode(NextId(), source.Span, Row(cteColumns, alias ?? source.Name), scope, source, cte, "", source.Name, alias, true);
        }

        if (FindTable(source.Name, source.Span) is { } table)
        {
            return new ClickHouseRelTableScanNode(NextId(), source.Span, Row(table.Columns, alias ?? table.Name), scope, source, table, table.SchemaName, table.Name, alias, false);
        }

        // The message distinguishes a binding from an earlier statement, which is out of scope
        // here, from a name that exists nowhere, and lists the searched schemas when there are
        // any.
        Report(
            ClickHouseDiagnosticCodes.UnknownSource,
            _outOfScopeBindingNames.Contains(source.Name)
                ? $"Unknown source '{source.Name}': it is a with-binding of an earlier statement, and bindings are visible only in their own statement."
                : $"Unknown source '{source.Name}': no table, view or binding has that name{(SearchSchemas().Count > 0 ? " in " + string.Join(", ", SearchSchemas()) : "")}.",
            source.Span);
        // The open row lets planning continue without further unknown-column errors for this
        // source.
        return new ClickHouseRelSourceNode(NextId(), source.Span, new ClickHouseRelRowType([], IsOpen: true), scope, source);
    }

    /// <summary>
    /// A local table function is inlined as a subquery with its arguments in place of its
    /// parameters; a catalog one is called with its declared row; any other unqualified name is a
    /// ClickHouse table function (numbers, url, ...) whose row is not known.
    /// </summary>
    private ClickHouseRelNode TableFunction(TableFunctionSource function, ClickHouseRelScopeId scope, string? alias)
    {
        // Arguments are lowered with EmptyContext, so they cannot refer to the query's columns.
        var arguments = function.Arguments.Select(argument => Scalar(argument, EmptyContext)).ToArray();
        var signature = FindRoutine(function.Name, function.Span);
        if (signature is null)
        {
            // An unknown qualified name is an error. An unknown bare name is taken as a built-in
            // ClickHouse table function and passed through with an open row and an empty
            // signature.
            if (function.Name.Contains('.'))
            {
                Report(ClickHouseDiagnosticCodes.UnknownRoutine, $"Unknown table function '{function.Name}'.", function.Span);
            }

            return new ClickHouseRelTableFunctionScanNode(NextId(), function.Span, new ClickHouseRelRowType([], IsOpen: true), scope, function, function.Name, arguments, new ClickHouseCallableSignature(function.Name, [], null, null), alias, []);
        }

        CheckArguments(signature, arguments, function.Name, function.Span);
        // A routine without return columns is scalar or a procedure, so it cannot be a query
        // source.
        if (signature.ReturnColumns is null)
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"'{function.Name}' does not return rows, so it cannot be a query source.", function.Span);
            return new ClickHouseRelSourceNode(NextId(), function.Span, new ClickHouseRelRowType([], IsOpen: true), scope, function);
        }

        // PostgreSQL creates the document's table functions, so they are called by their qualified names.
        var declaration = _routineDeclarations.GetValueOrDefault(signature.Name) as TableFunctionDeclarationStatement;
        // The call is emitted as a call rather than inlined when the routine is not declared in
        // the document, when the target is PostgreSQL, or when the same declaration is already
        // being inlined; in that last case Add returns false.
        if (declaration is null || _target.PostgreSql || !_inliningRoutines.Add(declaration.Name))
        {
            // Only the ClickHouse recursion case is reported; a catalog routine or a PostgreSQL
            // call is legitimate.
            if (declaration is not null && !_target.PostgreSql)
            {
                ReportRecursion(declaration.Name, function.Span);
            }

            // The declared row is open only for a declared routine that could not be inlined for
            // ClickHouse.
            var row = Row(signature.ReturnColumns, alias ?? ShortName(function.Name)) with { IsOpen = declaration is not null && !_target.PostgreSql };
            var name = declaration is not null ? QualifyTable(declaration.Name) : function.Name;
            return new ClickHouseRelTableFunctionScanNode(NextId(), function.Span, row, scope, function, name, arguments, signature, alias ?? ShortName(function.Name), signature.ReturnColumns);
        }

        // Saved state is restored in finally, so a nested inlining does not leak its parameter map
        // or inferring flag into the enclosing one.
        var (savedSql, wasInferring) = (_scopedParameterSql, _inferringColumnsFromRelation);
        try
        {
            _inferringColumnsFromRelation = true;
            // Zip pairs parameters with arguments up to the shorter list. Parameter names map,
            // ignoring case, to the argument SQL that replaces them inside the body.
            _scopedParameterSql = declaration.Parameters.Zip(arguments).ToDictionary(pair => pair.First.Name, pair => pair.Second.Sql, StringComparer.OrdinalIgnoreCase);
            var inner = WithRoutineScope(declaration.Name, declaration.Parameters, () => PlanQuery(declaration.Body));
            var name = alias ?? ShortName(declaration.Name);
            return new ClickHouseRelSubqueryNode(NextId(), function.Span, Requalify(inner.Root.RowType, name), scope, new SubquerySource(declaration.Body, name, function.Span), inner, name, OutputColumns(inner.Root.RowType));
        }
        finally
        {
            (_scopedParameterSql, _inferringColumnsFromRelation) = (savedSql, wasInferring);
            // Removing the name after planning blocks only recursion; a later sibling call to the
            // same function can be inlined again.
            _inliningRoutines.Remove(declaration.Name);
        }
    }

    private bool JsonTableSupported(SourceSpan span)
    {
        // The version check uses the target's major version; the result is stored on the node as
        // well as reported.
        if (_target.Major >= RequiredJsonTablePostgreSqlMajor)
        {
            return true;
        }

        Report(ClickHouseDiagnosticCodes.VersionGate, $"jsonTable needs {_target.Name} {RequiredJsonTablePostgreSqlMajor} or newer; the target is {_target.VersionText}.", span);
        return false;
    }

    private (ClickHouseRelScalar Json, ClickHouseRelScalar Path, ClickHouseRelScalar ColumnPath, ClickHouseColumn Column) JsonTableParts(JsonTableSource json, QueryContext context)
    {
        // TEXT, INTEGER and BOOLEAN match in any case and map to String, Int64 and Bool; any other
        // name goes through ResolveTypeName.
        var type = json.ColumnType.ToUpperInvariant() switch
        {
            "TEXT" => StringType,
            "INTEGER" => Int64Type,
            "BOOLEAN" => BoolType,
            _ => ResolveTypeName(json.ColumnType),
        };
        return (Scalar(json.Json, context), Scalar(json.Path, context), Scalar(json.ColumnPath, context), new ClickHouseColumn(json.ColumnName, type));
    }

    /// <summary>
    /// The rows-from shape is always two columns: the element type of the call's result as "value",
    /// then a UInt64 "ordinality".
    /// </summary>
    private IReadOnlyList<ClickHouseColumn> RowsFromColumns(ClickHouseRelScalar call) =>
        [new("value", ElementType(call.Type)), new("ordinality", UInt64Type)];

    private ClickHouseRelationPlan BuildRelationPlan(QueryExpression query, QueryContext context)
    {
        // Callers pass a context whose node is set, from ResolveContext or
        // AddClickHouseNativeColumns.
        var node = context.Node!;
        var scope = node.ScopeId;
        // Collects every where, qualify, having and prewhere predicate of this query, in step
        // order, for the returned plan.
        var filters = new List<ClickHouseRelScalar>();
        foreach (var operation in query.Operations)
        {
            // Rebuilt before every step so each step resolves against the latest node's row.
            // Virtual and Outer columns carry over from context.
            var current = context with { Node = node, Row = node.RowType };
            var span = operation.Span;
            var input = node;
            switch (operation)
            {
                case WhereOperation where:
                    var predicate = Condition(where.Predicate, current);
                    filters.Add(predicate);
                    // Each where step is its own single-predicate filter node; Dml later walks
                    // this chain to rebuild an update or delete predicate.
                    node = new ClickHouseRelFilterNode(NextId(), span, input.RowType, scope, input, [predicate]);
                    break;
                case SelectOperation select:
                    node = Project(input, current, span, scope, ClickHouseRelProjectKind.Project, Projections(select.Projections, current));
                    break;
                case AddColumnOperation add:
                    node = Project(input, current, span, scope, ClickHouseRelProjectKind.AddColumn, Projections(add.Projections, current));
                    break;
                case RemoveColumnOperation remove:
                    node = Project(input, current, span, scope, ClickHouseRelProjectKind.RemoveColumn, Remaining(input.RowType, remove.ColumnNames, span));
                    break;
                case TypedSelectOperation or TypedAddColumnOperation or TypedRemoveColumnOperation:
                    node = TypedProject(operation, input, current, scope);
                    break;
                case RowShapeOperation rowShape:
                    var expected = rowShape.Columns.Select(column => new ClickHouseColumn(column.Name, ResolveTypeName(column.TypeName))).ToArray();
                    CheckShape(expected, input.RowType, "this query", span);
                    // Undeclared columns can only be found on a closed row; on an open row the
                    // extras are unknown.
                    foreach (var extra in input.RowType.IsOpen ? [] : input.RowType.Columns.Where(column => !expected.Any(other => NameEquals(other.Name, column.Name))))
                    {
                        Report(ClickHouseDiagnosticCodes.TypeCheck, $"The row shape does not declare column '{extra.Name}'.", span);
                    }

                    // The row shape's output is a fresh unqualified row with the declared names
                    // and types, not the input's columns.
                    node = new ClickHouseRelRowShapeNode(NextId(), span, Row(expected, null), scope, input, expected);
                    break;
                case DistinctOperation:
                    node = new ClickHouseRelDistinctNode(NextId(), span, input.RowType, scope, input);
                    break;
                case DistinctOnOperation distinctOn:
                    node = new ClickHouseRelDistinctOnNode(NextId(), span, input.RowType, scope, input, distinctOn.Expressions.Select(expression => Scalar(expression, current)).ToArray());
                    break;
                case GroupOperation or TypedGroupOperation:
                    node = Group(operation, input, current, scope, filters);
                    // After grouping, the table's virtual columns no longer exist in the row.
                    context = context with { Virtual = null };
                    break;
                case JoinOperation join:
                    node = Join(join, input, current, scope);
                    break;
                case CrossApplySubqueryOperation apply:
                {
                    // A change in the outer-reference count across planning the subquery shows
                    // that the subquery read columns of the applied-to query.
                    var before = _outerReferences;
                    var inner = PlanQuery(apply.Query, current);
                    if (_outerReferences != before && !_target.PostgreSql)
                    {
                        Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no LATERAL joins, so a crossApply subquery cannot refer to the columns of the query it is applied to.", span);
                    }

                    // Generated aliases share one counter with "_j", so "_s0" and "_j1" never
                    // collide.
                    var alias = apply.Alias.Length > 0 ? apply.Alias : "_s" + _subqueryAliasCounter++;
                    // The row is the input's columns followed by the subquery's columns under the
                    // alias; it is open if either side is.
                    var row = new ClickHouseRelRowType(input.RowType.Columns.Concat(Requalify(inner.Root.RowType, alias).Columns).ToArray(), input.RowType.IsOpen || inner.Root.RowType.IsOpen);
                    node = new ClickHouseRelLateralSubqueryNode(NextId(), span, row, scope, input, apply.Query, inner, alias, OutputColumns(inner.Root.RowType));
                    break;
                }
                case CrossApplyOperation apply:
                {
                    var alias = apply.Alias.Length > 0 ? apply.Alias : "_j" + _subqueryAliasCounter++;
                    var (json, path, columnPath, column) = JsonTableParts(apply.Source, current);
                    var item = QuoteName(alias + "_item");
                    // For ClickHouse the element column reads the array item with JSONExtract. For
                    // example, alias j, column path '$.id' and type Int64 give JSONExtract(quoted
                    // j_item, 'id', 'Int64'). PostgreSQL leaves SQL null and uses the column name.
                    var sql = _target.PostgreSql ? null : $"JSONExtract({item}{JsonPathKeys(columnPath)}, '{Unwrap(column.Type).SqlName}')";
                    var row = new ClickHouseRelRowType(input.RowType.Columns.Append(NewColumn(column.Name, column.Type, alias, sql)).ToArray(), input.RowType.IsOpen);
                    node = new ClickHouseRelLateralJsonTableNode(NextId(), span, row, scope, input, apply.Source, alias, json, path, columnPath, [column], RequiredJsonTablePostgreSqlMajor, JsonTableSupported(span));
                    break;
                }
                case CrossApplyRowsFromOperation apply:
                {
                    var call = Scalar(apply.Source.FunctionCall, current);
                    var columns = RowsFromColumns(call);
                    // On ClickHouse the value and ordinality columns are read by quoted names
                    // built from the alias, such as alias r giving r_value and r_ordinality.
                    var row = new ClickHouseRelRowType(input.RowType.Columns.Concat(columns.Select(column => NewColumn(column.Name, column.Type, apply.Alias, _target.PostgreSql ? null : QuoteName(apply.Alias + "_" + column.Name)))).ToArray(), input.RowType.IsOpen);
                    node = new ClickHouseRelLateralRowsFromWithOrdinalityNode(NextId(), span, row, scope, input, apply.Source, apply.Alias, call, columns);
                    break;
                }
                case SetOperation set:
                {
                    // The right side is planned with only the enclosing query's context, so it
                    // cannot read columns of the left side.
                    var right = PlanQuery(set.Query, context.Outer);
                    var (left, other) = (input.RowType, right.Root.RowType);
                    // Shapes are compared only when both rows are closed. Zip compares types only
                    // up to the shorter row, after the count mismatch is reported.
                    if (!left.IsOpen && !other.IsOpen)
                    {
                        if (left.Columns.Count != other.Columns.Count)
                        {
                            Report(ClickHouseDiagnosticCodes.TypeCheck, $"Both sides of {set.Operator} need the same number of columns: {left.Columns.Count} and {other.Columns.Count}.", span);
                        }

                        foreach (var (first, second) in left.Columns.Zip(other.Columns).Where(pair => !Compatible(pair.First.Type, pair.Second.Type)))
                        {
                            Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{first.Name}' is {first.Type.DisplayName} on the left of {set.Operator} but {second.Type.DisplayName} on the right.", span);
                        }
                    }

                    // The result takes the left side's columns without qualifiers and stops
                    // exposing virtual columns.
                    node = new ClickHouseRelSetOpNode(NextId(), span, Requalify(left, null), scope, input, set.Operator, set.Query, right);
                    context = context with { Virtual = null };
                    break;
                }
                case OrderByOperation order:
                    node = new ClickHouseRelSortNode(NextId(), span, input.RowType, scope, input, order.Orderings.Select(ordering => new ClickHouseRelOrdering(Scalar(ordering.Expression, current), ordering.Descending)).ToArray());
                    break;
                case LimitOperation limit:
                    node = new ClickHouseRelLimitNode(NextId(), span, input.RowType, scope, input, Count(limit.Count, "limit"));
                    break;
                case OffsetOperation offset:
                    node = new ClickHouseRelOffsetNode(NextId(), span, input.RowType, scope, input, Count(offset.Count, "offset"));
                    break;
                case QualifyOperation qualify:
                    var qualifyPredicate = Condition(qualify.Predicate, current);
                    filters.Add(qualifyPredicate);
                    node = new ClickHouseRelQualifyNode(NextId(), span, input.RowType, scope, input, qualifyPredicate);
                    break;
                case AliasOperation alias:
                    // Every column of the row is requalified by the alias, which replaces whatever
                    // qualifier it had.
                    node = new ClickHouseRelAliasNode(NextId(), span, Requalify(input.RowType, alias.Alias), scope, input, alias.Alias);
                    break;
                case InsertOperation or UpdateOperation or DeleteOperation or MergeIntoOperation:
                    node = Dml(operation, input, current, scope);
                    break;
                case ReturningOperation returning:
                    // The node is still built after the report, so diagnostics for the returned
                    // columns are also produced.
                    if (!_target.PostgreSql)
                    {
                        Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no RETURNING clause.", span);
                    }

                    node = new ClickHouseRelReturningNode(NextId(), span, input.RowType, scope, input, ReturningProjections(returning.Projections, input, current));
                    break;
                case ReturningWithOperation returningWith:
                    if (!_target.PostgreSql)
                    {
                        Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no RETURNING clause, with or without old/new aliases.", span);
                    }
                    else if (_target.Major < 18)
                    {
                        // On PostgreSQL, returningWith is gated on major version 18.
                        Report(ClickHouseDiagnosticCodes.VersionGate, $"returningWith (RETURNING WITH OLD/NEW aliases) needs PostgreSQL 18 or newer; the target is {_target.VersionText}.", span);
                    }

                    node = new ClickHouseRelReturningWithNode(NextId(), span, input.RowType, scope, input, returningWith.OldAlias, returningWith.NewAlias, ReturningProjections(returningWith.Projections, input, current, returningWith.OldAlias, returningWith.NewAlias));
                    break;
                // This case must stay before the next one. On PostgreSQL the step is reported and
                // skipped, leaving node unchanged.
                case ExtensionMethodOperation step when ClickHouseSteps.Contains(step.Name) && _target.PostgreSql:
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"{step.Name} is a ClickHouse step; PostgreSQL has no such clause.", span);
                    break;
                case ExtensionMethodOperation step when ClickHouseSteps.Contains(step.Name):
                    node = NativeStep(step, input, current, scope, filters);
                    break;
            }

            // Array join keeps the input columns, so virtual columns stay readable after it; any
            // other projection hides them.
            if (node is ClickHouseRelProjectNode { ProjectKind: not ClickHouseRelProjectKind.NativeArrayJoin })
            {
                context = context with { Virtual = null };
            }
        }

        // Only bindings that LowerBindings recorded for this query are attached; others are
        // dropped by OfType.
        var bindings = (query.Bindings ?? []).Select(binding => _bindingPlans.GetValueOrDefault(binding)).OfType<ClickHouseRelBinding>().ToArray();
        return new ClickHouseRelationPlan(node, bindings, filters);
    }

    private ClickHouseRelScalar Count(ZendetoExpression expression, string what)
    {
        // Counts are lowered with EmptyContext, so a count cannot refer to columns. An Unknown
        // type passes the integer check.
        var count = Scalar(expression, EmptyContext);
        if (Unwrap(count.Type).Family is not (ClickHouseTypeFamily.Integer or ClickHouseTypeFamily.BigInteger or ClickHouseTypeFamily.Unknown))
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"The {what} count must be an integer, not {count.Type.DisplayName}.", expression.Span);
        }

        return count;
    }

    private List<ClickHouseRelProjection> Projections(IReadOnlyList<Projection> projections, QueryContext context)
    {
        var result = new List<ClickHouseRelProjection>();
        foreach (var projection in projections)
        {
            if (projection.Expression is StarExpression)
            {
                // A star over an open row stays one star projection with an empty alias, which
                // keeps the output row open; over a closed row it expands into one reference per
                // column.
                result.AddRange(context.Row.IsOpen
                    ? [new ClickHouseRelProjection(Scalar(projection.Expression, context), "")]
                    : context.Row.Columns.Select(column => new ClickHouseRelProjection(ColumnReference(column, context.Row), column.Name)));
                continue;
            }

            // Without an alias, the output name is inferred from the expression.
            result.Add(new ClickHouseRelProjection(Scalar(projection.Expression, context), projection.Alias ?? InferName(projection.Expression)));
        }

        return result;
    }

    /// <summary>A column as a select item reads it: qualified only when another column shares its name.</summary>
    private ClickHouseRelScalar ColumnReference(ClickHouseRelColumn column, ClickHouseRelRowType row) => new(
        new IdentifierExpression(column.Name, SourceSpan.None),
        column.Type,
        column.Sql ?? (column.Qualifier is not null && row.Columns.Count(other => NameEquals(other.Name, column.Name)) > 1
            ? QuoteName(column.Qualifier) + "." + QuoteName(column.Name)
            : QuoteName(column.Name)));

    private List<ClickHouseRelProjection> Remaining(ClickHouseRelRowType row, IReadOnlyList<string> removed, SourceSpan span)
    {
        // Unknown names are reported only against a closed row; names missing from an open row are
        // ignored.
        foreach (var name in removed.Where(name => !row.IsOpen && !row.Columns.Any(column => NameEquals(column.Name, name))))
        {
            Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Cannot remove column '{name}': the row has no such column.{Available(new QueryContext(null, row))}", span);
        }

        // Kept columns stay in their input order.
        return row.Columns.Where(column => !removed.Any(name => NameEquals(name, column.Name)))
            .Select(column => new ClickHouseRelProjection(ColumnReference(column, row), column.Name))
            .ToList();
    }

    /// <summary>
    /// Builds a project node. Add-column kinds list only the added (or replaced) columns; the other
    /// kinds list the whole output row. Output columns lose their relation qualifier.
    /// </summary>
    private ClickHouseRelProjectNode Project(
        ClickHouseRelNode input,
        QueryContext context,
        SourceSpan span,
        ClickHouseRelScopeId scope,
        ClickHouseRelProjectKind kind,
        IReadOnlyList<ClickHouseRelProjection> projections,
        IReadOnlyList<ClickHouseColumn>? typeColumns = null,
        string? typeText = null)
    {
        var adds = kind is ClickHouseRelProjectKind.AddColumn or ClickHouseRelProjectKind.TypedAddColumn;
        var columns = new List<ClickHouseRelColumn>();
        if (adds)
        {
            // Added columns replace input columns of the same name. Replaced ones move to the end:
            // with input (id, name), adding name=upper(name) gives (id, name) where name is the
            // new column. Qualifiers are dropped.
            columns.AddRange(input.RowType.Columns
                .Where(column => !projections.Any(projection => NameEquals(projection.Alias, column.Name)))
                .Select(column => column with { Qualifier = null }));
        }

        // Empty-alias projections, which come only from a star over an open row, add no column;
        // they make the row open instead.
        foreach (var projection in projections.Where(projection => projection.Alias.Length > 0))
        {
            if (columns.Any(column => NameEquals(column.Name, projection.Alias)))
            {
                // The duplicate is still added after the report, so the row keeps both.
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{projection.Alias}' appears twice in the output; give one of them another name.", span);
            }

            columns.Add(NewColumn(projection.Alias, projection.Expression.Type));
        }

        // The row is open when a star over an open row was projected, or when columns are added to
        // an open input.
        var row = new ClickHouseRelRowType(columns, projections.Any(projection => projection.Alias.Length == 0) || (adds && input.RowType.IsOpen));
        return new ClickHouseRelProjectNode(NextId(), span, row, scope, input, projections.Select(projection => projection.Expression).ToArray())
        {
            ProjectKind = kind,
            Projections = projections,
            TypeColumns = typeColumns ?? [],
            TypeText = typeText,
        };
    }

    private ClickHouseRelNode TypedProject(QueryOperation operation, ClickHouseRelNode input, QueryContext context, ClickHouseRelScopeId scope)
    {
        var (type, kind) = operation switch
        {
            TypedSelectOperation select => (select.TypeExpression, ClickHouseRelProjectKind.TypedSelect),
            TypedAddColumnOperation add => (add.TypeExpression, ClickHouseRelProjectKind.TypedAddColumn),
            _ => (((TypedRemoveColumnOperation)operation).TypeExpression, ClickHouseRelProjectKind.TypedRemoveColumn),
        };
        // The type's column list drives every kind of typed projection; text is its rendered form
        // for messages and the node.
        var columns = ResolveTableType(type);
        var text = TableTypeExpressionRenderer.Render(type);
        if (kind == ClickHouseRelProjectKind.TypedRemoveColumn)
        {
            // Typed removal drops the type's columns by name through Remaining.
            return Project(input, context, operation.Span, scope, kind, Remaining(input.RowType, columns.Select(column => column.Name).ToArray(), type.Span), columns, text);
        }

        var projections = new List<ClickHouseRelProjection>();
        foreach (var column in columns)
        {
            var existing = input.RowType.Columns.FirstOrDefault(candidate => NameEquals(candidate.Name, column.Name));
            if (kind == ClickHouseRelProjectKind.TypedAddColumn)
            {
                // Adding a type gives each column it does not already have ClickHouse's default
                // value of the column's type.
                if (existing is null)
                {
                    projections.Add(new ClickHouseRelProjection(new ClickHouseRelScalar(new IdentifierExpression(column.Name, type.Span), column.Type, _target.PostgreSql ? $"CAST(NULL AS {column.Type.SqlName})" : $"defaultValueOfTypeName('{column.Type.SqlName}')"), column.Name));
                }

                continue;
            }

            // On a closed row a missing column is an error and is skipped. On an open row it is
            // read by its quoted name and assumed present.
            if (existing is null && !input.RowType.IsOpen)
            {
                Report(ClickHouseDiagnosticCodes.UnknownColumn, $"The row has no column '{column.Name}' required by type {text}.{Available(context)}", type.Span);
                continue;
            }

            var reference = existing is null
                ? new ClickHouseRelScalar(new IdentifierExpression(column.Name, type.Span), column.Type, QuoteName(column.Name))
                : ColumnReference(existing, input.RowType);
            if (existing is not null && !ClickHouseTypes.IsAssignable(Unwrap(existing.Type), Unwrap(column.Type)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{column.Name}' is {existing.Type.DisplayName}, which type {text} cannot hold as {column.Type.DisplayName}.", type.Span);
            }

            // A cast is added only when the SQL type names differ and the target type is known.
            // For example, an existing UInt32 read as UInt64 gives CAST(x AS UInt64).
            var cast = existing is not null && existing.Type.SqlName != column.Type.SqlName && column.Type.Family != ClickHouseTypeFamily.Unknown
                ? $"CAST({reference.Sql} AS {column.Type.SqlName})"
                : reference.Sql;
            // The projection takes the declared type even where no cast was written.
            projections.Add(new ClickHouseRelProjection(reference with { Type = column.Type, Sql = cast }, column.Name));
        }

        return Project(input, context, operation.Span, scope, kind, projections, columns, text);
    }

    private ClickHouseRelNode Group(QueryOperation operation, ClickHouseRelNode input, QueryContext context, ClickHouseRelScopeId scope, List<ClickHouseRelScalar> filters)
    {
        var (aggregates, having) = operation is GroupOperation plain ? (plain.Aggregates, plain.Having) : (((TypedGroupOperation)operation).Aggregates, ((TypedGroupOperation)operation).Having);
        IReadOnlyList<ClickHouseColumn> typedColumns = [];
        string? typeText = null;
        var keys = new List<(ClickHouseRelScalar Scalar, string Name)>();
        if (operation is TypedGroupOperation typed)
        {
            typedColumns = ResolveTableType(typed.TypeExpression);
            typeText = TableTypeExpressionRenderer.Render(typed.TypeExpression);
            foreach (var column in typedColumns)
            {
                // Typed group keys are the type's column names, resolved as identifiers against
                // the input row.
                keys.Add((Identifier(new IdentifierExpression(column.Name, typed.TypeExpression.Span), context), column.Name));
            }
        }
        else
        {
            keys.AddRange(((GroupOperation)operation).By.Select(key => (Scalar(key, context), InferName(key))));
        }

        // Each aggregate's output name is its alias, or one inferred from its expression.
        var aggregateScalars = aggregates.Select(aggregate => (Scalar: Scalar(aggregate.Expression, context), Name: aggregate.Alias ?? InferName(aggregate.Expression))).ToArray();
        var columns = new List<ClickHouseRelColumn>();
        // The group output row lists the keys first, then the aggregates, in declaration order.
        // Duplicate names are reported but kept.
        foreach (var (scalar, name) in keys.Concat(aggregateScalars))
        {
            if (columns.Any(column => NameEquals(column.Name, name)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{name}' appears twice in the group output; give one of them another name.", operation.Span);
            }

            columns.Add(NewColumn(name, scalar.Type));
        }

        var row = new ClickHouseRelRowType(columns);
        ClickHouseRelScalar? havingScalar = null;
        if (having is not null)
        {
            // Having resolves against the group output row, with the input context as its outer
            // scope.
            havingScalar = Condition(having, new QueryContext(null, row, context));
            filters.Add(havingScalar);
        }

        return new ClickHouseRelAggregateNode(NextId(), operation.Span, row, scope, input, keys.Select(key => key.Scalar).ToArray(), aggregateScalars.Select(aggregate => aggregate.Scalar).ToArray(), havingScalar)
        {
            AggregateKind = operation is TypedGroupOperation ? ClickHouseRelAggregateKind.TypedGroup : ClickHouseRelAggregateKind.Group,
            TypedGroupColumns = typedColumns,
            TypedGroupTypeText = typeText,
            AggregateProjections = aggregates.Select((aggregate, index) => aggregate with { Alias = aggregateScalars[index].Name }).ToArray(),
        };
    }

    /// <summary>
    /// The joined side is a table (or binding) when its query only names it and maybe aliases it;
    /// otherwise it is planned as a subquery. Outer joins make the other side's columns nullable.
    /// </summary>
    private ClickHouseRelNode Join(JoinOperation join, ClickHouseRelNode input, QueryContext context, ClickHouseRelScopeId scope)
    {
        // A join that names only a source is treated as a query over that table.
        var query = join.Query ?? new QueryExpression(new TableSource(join.SourceName, join.Span), [], join.Span);
        var alias = join.Alias;
        // Alias steps are stripped so that a plain aliased table still counts as a direct scan.
        var rest = query with { Operations = query.Operations.Where(operation => operation is not AliasOperation).ToArray() };
        ClickHouseRelNode right;
        if (rest.Operations.Count == 0 && rest.Bindings is null && rest.Source is TableSource or ModuleSource)
        {
            right = Source(rest.Source, scope, alias);
        }
        else
        {
            // A subquery side needs an alias: the join's own, else the short source name for a
            // table or module, else a generated "_s" name.
            alias ??= query.Source is TableSource or ModuleSource && join.SourceName.Length > 0 ? ShortName(join.SourceName) : "_s" + _subqueryAliasCounter++;
            var inner = PlanQuery(rest);
            right = new ClickHouseRelSubqueryNode(NextId(), join.Span, Requalify(inner.Root.RowType, alias), scope, new SubquerySource(rest, alias, join.Span), inner, alias, OutputColumns(inner.Root.RowType));
        }

        ClickHouseRelColumn Nullable(ClickHouseRelColumn column) => column with { Nullability = ClickHouseRelNullability.Nullable };
        // Kind strings are compared exactly. RIGHT and FULL make the left columns nullable; LEFT
        // and FULL make the right columns nullable.
        var leftColumns = join.Kind is "RIGHT" or "FULL" ? input.RowType.Columns.Select(Nullable) : input.RowType.Columns;
        var rightColumns = join.Kind is "LEFT" or "FULL" ? right.RowType.Columns.Select(Nullable) : right.RowType.Columns;
        var row = new ClickHouseRelRowType(leftColumns.Concat(rightColumns).ToArray(), input.RowType.IsOpen || right.RowType.IsOpen);
        // ON resolves over the combined row only, with no node, so both sides' columns are visible
        // through their qualifiers.
        var on = Condition(join.On, context with { Node = null, Row = row });
        // A subquery side is described to the join node as a schemaless table named by its alias,
        // with its output columns.
        var (table, isCte) = right switch
        {
            ClickHouseRelTableScanNode scan => (scan.Table, scan.IsCte),
            _ => (new ClickHouseTable("", alias ?? join.SourceName, OutputColumns(right.RowType)), false),
        };
        return new ClickHouseRelJoinNode(NextId(), join.Span, row, scope, input, right, join.Kind, join.SourceName, alias ?? ShortName(table.Name), on, table, isCte, OutputColumns(right.RowType), join.Query);
    }

    /// <summary>Returning reads the target's row; returningWith also its old and new rows by their aliases.</summary>
    private IReadOnlyList<ClickHouseRelProjection> ReturningProjections(IReadOnlyList<Projection> projections, ClickHouseRelNode input, QueryContext context, string? oldAlias = null, string? newAlias = null)
    {
        // After a write, returning reads the target table's columns unqualified instead of the
        // query row.
        var target = input is ClickHouseRelDmlCommandNode dml ? context with { Row = Row(dml.TargetTable.Columns, null) } : context;
        if (input is ClickHouseRelDmlCommandNode aliased && oldAlias is not null && newAlias is not null)
        {
            // The old and new rows are the target's columns twice, qualified by each alias, placed
            // in the outer scope; any existing outer context is replaced.
            target = target with { Outer = new QueryContext(null, new ClickHouseRelRowType([.. Row(aliased.TargetTable.Columns, oldAlias).Columns, .. Row(aliased.TargetTable.Columns, newAlias).Columns])) };
        }

        return Projections(projections, target);
    }

    /// <summary>
    /// ClickHouse writes: INSERT INTO ... SELECT; updates are ALTER TABLE ... UPDATE mutations and
    /// deletes lightweight DELETE, both over the target table filtered by the query's where steps.
    /// MERGE does not exist.
    /// </summary>
    private ClickHouseRelNode Dml(QueryOperation operation, ClickHouseRelNode input, QueryContext context, ClickHouseRelScopeId scope)
    {
        var span = operation.Span;
        var targetName = operation switch
        {
            InsertOperation insert => insert.TargetName,
            UpdateOperation update => update.TargetName,
            MergeIntoOperation merge => merge.TargetName,
            _ => ((DeleteOperation)operation).TargetName ?? (SourceScan(input) as ClickHouseRelTableScanNode)?.Source.Name ?? "",
        };
        var target = targetName.Length == 0 ? null : FindTable(targetName, span);
        if (target is null)
        {
            Report(ClickHouseDiagnosticCodes.UnknownSource, $"Unknown {operation switch { InsertOperation => "insert", UpdateOperation => "update", MergeIntoOperation => "merge", _ => "delete" }} target '{targetName}'.", span);
            // The placeholder table has no columns, so targetContext below is open and later
            // column checks on it are skipped.
            target = new ClickHouseTable("", targetName, []);
        }

        var targetContext = new QueryContext(null, Row(target.Columns, ShortName(target.Name)) with { IsOpen = target.Columns.Count == 0 });
        var predicates = new List<ClickHouseRelScalar>();
        if (operation is UpdateOperation or DeleteOperation)
        {
            // A mutation reads only its target, so the query may only filter that table.
            for (var node = input; node is not ClickHouseRelTableScanNode and not ClickHouseRelSourceNode; node = ((ClickHouseRelFilterNode)node).Input)
            {
                if (node is not ClickHouseRelFilterNode filter || _nativeSteps.ContainsKey(node.Id.Value))
                {
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"A {_target.Name} update or delete changes its target table in place, so the query before it may only be that table and where steps.", span);
                    break;
                }

                predicates.InsertRange(0, filter.Predicates);
            }

            // The scanned table is compared to the target by name only.
            if (SourceScan(input) is ClickHouseRelTableScanNode scan && !NameEquals(scan.Table.Name, target.Name))
            {
                Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"A {_target.Name} update or delete reads only its target table '{target.Name}', not '{scan.Table.Name}'.", span);
            }
        }

        switch (operation)
        {
            case InsertOperation insert:
                // Insert columns are matched to target columns by name, not position, and only
                // when both rows are closed.
                foreach (var column in input.RowType.IsOpen || targetContext.Row.IsOpen ? [] : input.RowType.Columns)
                {
                    var targetColumn = target.FindColumn(column.Name);
                    if (targetColumn is null)
                    {
                        Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Insert target '{target.Name}' has no column '{column.Name}'.", span);
                    }
                    else if (!ClickHouseTypes.IsAssignable(Unwrap(column.Type), Unwrap(targetColumn.Type)))
                    {
                        Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{column.Name}' is {column.Type.DisplayName}, but target column {target.Name}.{targetColumn.Name} is {targetColumn.Type.DisplayName}.", span);
                    }
                }

                return new ClickHouseRelInsertNode(NextId(), span, input.RowType, scope, input, insert, target, input.RowType);
            case UpdateOperation update:
                if (update.Predicate is not null)
                {
                    // The update's own predicate is appended after the where-step predicates and
                    // resolves against the target row.
                    predicates.Add(Condition(update.Predicate, targetContext));
                }

                var assignments = update.Assignments.Select(assignment =>
                {
                    var value = Scalar(assignment.Value, targetContext);
                    var column = target.FindColumn(assignment.TargetName);
                    if (column is null && !targetContext.Row.IsOpen)
                    {
                        Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Update target '{target.Name}' has no column '{assignment.TargetName}'.", assignment.Span);
                    }
                    else if (column is not null && !ClickHouseTypes.IsAssignable(Unwrap(value.Type), Unwrap(column.Type)))
                    {
                        Report(ClickHouseDiagnosticCodes.TypeCheck, $"Cannot assign {value.Type.DisplayName} to {target.Name}.{column.Name}, which is {column.Type.DisplayName}.", assignment.Span);
                    }

                    return new ClickHouseRelAssignment(assignment.TargetName, value, assignment.Span);
                }).ToArray();
                return new ClickHouseRelUpdateNode(NextId(), span, input.RowType, scope, input, update, target, input.RowType) { Predicates = predicates, Assignments = assignments };
            case DeleteOperation delete:
                // Lightweight delete needs 23.3 or later. 22.8 fails, while 23.3 and 24.1 pass;
                // PostgreSQL always passes.
                var supported = _target.PostgreSql || _version.Major > LightweightDeleteVersion.Major || (_version.Major == LightweightDeleteVersion.Major && _version.Minor >= LightweightDeleteVersion.Minor);
                if (!supported)
                {
                    Report(ClickHouseDiagnosticCodes.VersionGate, $"DELETE FROM needs ClickHouse {LightweightDeleteVersion} or newer (lightweight deletes); the target is {_version}.", span);
                }

                // The node carries the version result, so rendering can tell whether the delete is
                // supported.
                return new ClickHouseRelDeleteNode(NextId(), span, input.RowType, scope, input, delete, target, input.RowType)
                {
                    Predicates = predicates,
                    RequiredClickHouseMajor = LightweightDeleteVersion.Major,
                    IsVersionSupported = supported,
                };
            default:
                var merge = (MergeIntoOperation)operation;
                if (!_target.PostgreSql)
                {
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no MERGE statement; insert the new rows and update the matched ones separately.", span);
                }

                // On ClickHouse the merge node is still built, after the report, with its ON
                // predicate but no assignments.
                return new ClickHouseRelMergeNode(NextId(), span, input.RowType, scope, input, merge, target, input.RowType)
                {
                    Predicates = [Condition(merge.On, targetContext with { Outer = context })],
                    Assignments = _target.PostgreSql ? MergeAssignments(merge, input, target, targetContext) : [],
                };
        }
    }

    /// <summary>
    /// PostgreSQL writes mergeInto as INSERT … ON CONFLICT … DO UPDATE, whose SET reads the proposed
    /// row as excluded: a matched update may use the inserted source columns and the target's own.
    /// </summary>
    private IReadOnlyList<ClickHouseRelAssignment> MergeAssignments(MergeIntoOperation merge, ClickHouseRelNode input, ClickHouseTable target, QueryContext targetContext)
    {
        // Without an explicit insert column list, every input column counts as inserted.
        var inserted = merge.InsertColumns.Count > 0 ? merge.InsertColumns : input.RowType.Columns.Select(column => column.Name).ToArray();
        // Inserted columns are read as excluded."col", the proposed row; columns not inserted
        // cannot be read this way.
        var excluded = new ClickHouseRelRowType(
            input.RowType.Columns.Where(column => inserted.Contains(column.Name, StringComparer.OrdinalIgnoreCase)).Select(column => column with { Sql = "excluded." + QuoteName(column.Name) }).ToArray(),
            input.RowType.IsOpen);
        // Names resolve first against the excluded row, then against the target row as the outer
        // scope.
        var context = new QueryContext(null, excluded, targetContext);
        return merge.MatchedAssignments.Select(assignment =>
        {
            var value = Scalar(assignment.Value, context);
            var column = target.FindColumn(assignment.TargetName);
            if (column is null && !targetContext.Row.IsOpen)
            {
                Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Merge target '{target.Name}' has no column '{assignment.TargetName}'.", assignment.Span);
            }
            else if (column is not null && !ClickHouseTypes.IsAssignable(Unwrap(value.Type), Unwrap(column.Type)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Cannot assign {value.Type.DisplayName} to {target.Name}.{column.Name}, which is {column.Type.DisplayName}.", assignment.Span);
            }

            return new ClickHouseRelAssignment(assignment.TargetName, value, assignment.Span);
        }).ToArray();
    }

    /// <summary>
    /// Filters created by ClickHouse steps are also filter nodes and are skipped here too.
    /// </summary>
    private static ClickHouseRelNode SourceScan(ClickHouseRelNode node)
    {
        while (node is ClickHouseRelFilterNode filter)
        {
            node = filter.Input;
        }

        return node;
    }

    private ClickHouseRelNode NativeStep(ExtensionMethodOperation step, ClickHouseRelNode input, QueryContext context, ClickHouseRelScopeId scope, List<ClickHouseRelScalar> filters)
    {
        var span = step.Span;
        // The id is taken first so the node can be registered in _nativeSteps under it.
        var id = NextId();
        IReadOnlyList<ClickHouseRelScalar> arguments;
        ClickHouseRelNode node;
        switch (step.Name)
        {
            case "prewhere":
                // Only the first argument is used, and it joins the query's predicates like a
                // where step.
                arguments = step.Arguments.Take(1).Select(argument => Condition(argument, context)).ToArray();
                filters.AddRange(arguments);
                node = new ClickHouseRelFilterNode(id, span, input.RowType, scope, input, arguments);
                break;
            case "arrayJoin" or "leftArrayJoin":
                var argument = step.Arguments.FirstOrDefault() ?? new MissingExpression(span);
                // "arr -> name" names the element column; without the arrow, the name is inferred
                // from the expression.
                var (expression, alias) = argument is BinaryExpression { Operator: "->", Right: IdentifierExpression name } arrow ? (arrow.Left, name.Name) : (argument, InferName(argument));
                var array = Scalar(expression, context);
                if (Unwrap(array.Type).Family is not (ClickHouseTypeFamily.Array or ClickHouseTypeFamily.Nested or ClickHouseTypeFamily.Unknown))
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"{step.Name} needs an Array, not {array.Type.DisplayName}.", expression.Span);
                }

                arguments = [array];
                var projection = new ClickHouseRelProjection(array, alias);
                // The element column replaces any input column with the same name and is appended
                // at the end. The row keeps the input's openness.
                var columns = input.RowType.Columns.Where(column => !NameEquals(column.Name, alias)).Append(NewColumn(alias, ElementType(array.Type))).ToArray();
                node = new ClickHouseRelProjectNode(id, span, input.RowType with { Columns = columns }, scope, input, arguments)
                {
                    ProjectKind = ClickHouseRelProjectKind.NativeArrayJoin,
                    Projections = [projection],
                };
                break;
            case "limitBy":
                // The first argument is the count and goes through Count's integer check; the rest
                // are the grouping expressions.
                arguments = step.Arguments.Select((argument, index) => index == 0 ? Count(argument, "limitBy") : Scalar(argument, context)).ToArray();
                if (arguments.Count < 2)
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, "limitBy needs a count and at least one expression: limitBy(n, column, ...).", span);
                }

                // The limit node holds only the count; a call with no arguments gets an unknown
                // "0" count after the report.
                node = new ClickHouseRelLimitNode(id, span, input.RowType, scope, input, arguments.FirstOrDefault() ?? new ClickHouseRelScalar(new MissingExpression(span), UnknownType, "0"));
                break;
            case "settings":
                // A binary expression with an identifier on the left becomes quoted name = value
                // SQL whatever its operator; any other argument is lowered as is. The filter has
                // no predicates, so rows pass unchanged.
                arguments = step.Arguments.Select(setting => setting is BinaryExpression { Left: IdentifierExpression name, Right: var value }
                    ? Scalar(value, EmptyContext) with { Sql = QuoteName(name.Name) + " = " + Scalar(value, EmptyContext).Sql }
                    : Scalar(setting, EmptyContext)).ToArray();
                node = new ClickHouseRelFilterNode(id, span, input.RowType, scope, input, []);
                break;
            case "sample":
                arguments = step.Arguments.Take(1).Select(argument => Scalar(argument, EmptyContext)).ToArray();
                // Only a single argument of a known, non-numeric type is rejected.
                if (arguments.Count == 1 && !IsNumeric(Unwrap(arguments[0].Type).Family) && Unwrap(arguments[0].Type).Family != ClickHouseTypeFamily.Unknown)
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"sample needs a ratio or a row count, not {arguments[0].Type.DisplayName}.", span);
                }

                node = new ClickHouseRelFilterNode(id, span, input.RowType, scope, input, []);
                break;
            default:
                // The other steps keep only identifier arguments, with their names as SQL text and
                // unquoted.
                arguments = step.Arguments.OfType<IdentifierExpression>().Select(format => new ClickHouseRelScalar(format, UnknownType, format.Name)).ToArray();
                node = new ClickHouseRelFilterNode(id, span, input.RowType, scope, input, []);
                break;
        }

        _nativeSteps[id.Value] = (step, arguments);
        return node;
    }

    /// <summary>"'$.a.b'" gives ", 'a', 'b'": the JSONExtract key arguments of a simple JSON path.</summary>
    private string JsonPathKeys(ClickHouseRelScalar path)
    {
        var text = path.Sql.Trim();
        // The path must be a quoted literal starting with $. Anything else is reported and gives
        // no keys, so JSONExtract reads the item itself.
        if (text.Length < 3 || text[0] != '\'' || text[^1] != '\'' || text[1] != '$')
        {
            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "A JSON path must be a literal such as '$.items' to be lowered for ClickHouse.", path.Syntax.Span);
            return "";
        }

        // Strips the quotes and $, drops "[*]" and splits on dots, skipping empty parts:
        // "'$.items[*].id'" gives ", 'items', 'id'".
        return string.Concat(text[2..^1].Replace("[*]", "").Split('.', StringSplitOptions.RemoveEmptyEntries).Select(key => ", '" + key + "'"));
    }
}
