/*
 * Turns parsed PostgreSQL statements back into a pipeline-style query text, one rendering per
 * statement, joined by blank lines. RenderStatement tries a fixed sequence of renderers. First
 * come text-pattern matchers that split the raw SQL at top-level keywords for recursive CTEs,
 * UNION ALL, UPDATE/DELETE/INSERT ... RETURNING, INSERT ... ON CONFLICT and MERGE. Then come
 * renderers driven by the parser's statement metadata, and last a base64 raw-SQL fallback. The
 * text matchers share scanners that track single quotes, double quotes and parenthesis depth, so
 * keywords, commas and '=' inside literals or nested groups are ignored. Every expression fragment
 * passes through NormalizeSqlExpression, which unquotes identifiers, strips relation qualifiers
 * and rewrites SQL operators and literals; every member except Render is static and no state is
 * kept between calls.
 */
using System.Text;

namespace Zendeto.PgNative;

internal sealed class PostgresReverser
{
    /// <summary>
    /// Each statement is rendered on its own, in input order; an empty statement list yields an
    /// empty string.
    /// </summary>
    public string Render(SqlDialectParseResult parsed)
    {
        return string.Join("\n\n", parsed.Statements.Select(RenderStatement));
    }

    /// <summary>
    /// The order of the checks decides which form wins when several could apply: the raw-text
    /// matchers run first, and a statement that no branch accepts ends as base64 raw SQL.
    /// </summary>
    private static string RenderStatement(SqlDialectParsedStatement statement)
    {
        var raw = statement.RawText;
        // The text matchers up to the MERGE one ignore the zendeto-namespace check and look at the
        // raw SQL alone; each returns false when its expected clause order is not found, and
        // control moves to the next.
        if (TryRenderRecursiveCte(raw, out var recursiveCte))
        {
            return recursiveCte;
        }

        // Splits at the first top-level UNION ALL; both halves must parse and render as select
        // pipelines, or the statement goes on to the later branches.
        if (TryRenderUnionAllPipeline(raw, out var unionPipeline))
        {
            return unionPipeline;
        }

        if (TryRenderUpdateReturning(raw, out var updateReturning))
        {
            return updateReturning;
        }

        if (TryRenderDeleteReturning(raw, out var deleteReturning))
        {
            return deleteReturning;
        }

        if (TryRenderInsertValuesReturning(raw, out var insertReturning))
        {
            return insertReturning;
        }

        // An INSERT ... SELECT ... ON CONFLICT ... DO UPDATE statement is rendered here as a
        // mergeInto block.
        if (TryRenderOnConflictMergeInto(raw, out var onConflictMerge))
        {
            return onConflictMerge;
        }

        if (TryRenderMergeReturning(raw, out var mergeReturning))
        {
            return mergeReturning;
        }

        // This DISTINCT ON shortcut renders projections by name only and drops star projections.
        // Statements whose SQL mentions the zendeto namespace skip it and take the generic paths
        // below, as do those with more than relation, projections, distinct-on and order.
        if (ShouldUseStructuredReverse(raw) && statement.Metadata.SelectDistinctOn.Count > 0 &&
            statement.Metadata.SelectDetails is null
                or { CommonTableExpressions.Count: 0, WherePredicate: null, GroupBy.Count: 0, Joins.Count: 0, Limit: null, Offset: null })
        {
            // Without a base relation the shortcut is abandoned and the statement continues to the
            // generic select pipeline below.
            var sourceKey = statement.Metadata.SelectBaseRelation;
            if (sourceKey is not null)
            {
                // Projection names are deduplicated ignoring case, so id and ID render once;
                // unnamed expressions are dropped here.
                var selectProjections = statement.Metadata.SelectProjections
                    .Where(p => !p.IsStar && !string.IsNullOrWhiteSpace(p.Name))
                    .Select(p => p.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Each DISTINCT ON item prefers its recorded name and falls back to its raw
                // expression text; blank results are dropped.
                var distinctOnClause = string.Join(", ", statement.Metadata.SelectDistinctOn
                    .Select(expr => expr.Name ?? expr.ExpressionText)
                    .Where(expr => !string.IsNullOrWhiteSpace(expr)));

                // If either list ends up empty, control falls through to the later branches rather
                // than emitting an empty select or distinctOn.
                if (selectProjections.Length > 0 && !string.IsNullOrWhiteSpace(distinctOnClause))
                {
                    // Order items without a name are dropped; an item named created_at with
                    // Descending set renders as created_at.desc.
                    var orderByClause = string.Join(", ", statement.Metadata.SelectOrderBy
                        .Select(item => item.Name is null ? "" : item.Name + "." + (item.Descending ? "desc" : "asc"))
                        .Where(item => !string.IsNullOrWhiteSpace(item)));

                    // Example: a relation key orders, projections id and total and DISTINCT ON
                    // customer give the lines orders, "  .select(id, total)" and "
                    // .distinctOn(customer)", with an orderBy line only when ordering names exist.
                    var parts = new List<string>
                    {
                        sourceKey.Key,
                        "  .select(" + string.Join(", ", selectProjections) + ")",
                        "  .distinctOn(" + distinctOnClause + ")"
                    };
                    if (!string.IsNullOrWhiteSpace(orderByClause))
                    {
                        parts.Add("  .orderBy(" + orderByClause + ")");
                    }

                    return string.Join("\n", parts);
                }
            }
        }

        // Plain SELECT and WITH statements take the metadata pipeline without the
        // zendeto-namespace check, unlike the view and the other metadata branches below.
        if (statement.NodeKind is "select_statement" or "with_statement" &&
            TryRenderSelectPipeline(statement.Metadata, out var renderedSelect))
        {
            return renderedSelect;
        }

        // A view reuses the select pipeline built from its metadata and wraps it in a view header
        // through RenderViewDefinition.
        if (ShouldUseStructuredReverse(raw) &&
            statement.NodeKind == "create_view_statement" &&
            statement.Metadata.DeclaredObject is { } reverseView &&
            TryRenderSelectPipeline(statement.Metadata, out var renderedView))
        {
            return RenderViewDefinition(reverseView.Key, renderedView);
        }

        // Reached when the select pipeline refused the statement, for example because it has no
        // FROM source; a single function-call projection is then rendered by
        // TryRenderScalarFunctionSelect.
        if (statement.NodeKind == "select_statement")
        {
            if (TryRenderScalarFunctionSelect(statement.Metadata, out var scalarFunctionSelect))
            {
                return scalarFunctionSelect;
            }
        }

        if (ShouldUseStructuredReverse(raw) &&
            statement.Metadata.JsonTable is { } jsonTable)
        {
            // The JSON table form is built straight from its five metadata fields and selects only
            // its one column.
            return $"jsonTable({jsonTable.Context}, {jsonTable.Path}, {jsonTable.ColumnName}, {jsonTable.ColumnType}, {jsonTable.ColumnPath})\n  .select({jsonTable.ColumnName})";
        }

        // Only the WITH ORDINALITY form is handled here, and its output always selects value and
        // ordinality.
        if (ShouldUseStructuredReverse(raw) &&
            statement.Metadata.RowsFrom is { WithOrdinality: true } rowsFromWithOrdinality)
        {
            var rowsFromFunctionCall = rowsFromWithOrdinality.FunctionCall;
            // The function arguments are joined as recorded, without passing through
            // NormalizeSqlExpression.
            return $"rowsFromWithOrdinality({rowsFromFunctionCall.Name.Key}({string.Join(", ", rowsFromFunctionCall.Arguments)}))\n  .select(value, ordinality)";
        }

        if (ShouldUseStructuredReverse(raw) &&
            statement.NodeKind == "update_statement" &&
            statement.Metadata.UpdateTarget is { } updateTarget &&
            statement.Metadata.ReturningWith is { } returningWith)
        {
            // Each returned column renders as alias.column -> output name and follows the old and
            // new aliases in the argument list.
            var returningProjections = returningWith.Projections.Select(item => $"{item.SourceAlias}.{item.SourceColumn} -> {item.OutputName}");
            return $"{updateTarget.Key}\n  .update {{ ... }}\n  .returningWith({string.Join(", ", new[] { returningWith.OldAlias, returningWith.NewAlias }.Concat(returningProjections))})";
        }

        if (ShouldUseStructuredReverse(raw) &&
            statement.NodeKind == "create_materialized_view_statement")
        {
            var materializedName = statement.Metadata.DeclaredObject?.Key ?? "";
            return $"materialized view {materializedName} =";
        }

        // The refresh and drop forms need only the declared object and are not gated by the
        // zendeto-namespace check.
        if (statement.NodeKind == "refresh_materialized_view_statement" &&
            statement.Metadata.DeclaredObject is { } refreshedMaterializedView)
        {
            return $"refresh materialized view {refreshedMaterializedView.Key}";
        }

        if (statement.NodeKind == "drop_materialized_view_statement" &&
            statement.Metadata.DeclaredObject is { } droppedMaterializedView)
        {
            return $"drop materialized view {droppedMaterializedView.Key}";
        }

        if (statement.NodeKind == "create_table_statement")
        {
            var tableName = statement.Metadata.DeclaredObject?.Key ?? "";
            // Columns render as name: type in declaration order; a table with no columns renders
            // []. For example, columns id int and name text give [id: int, name: text].
            var columns = statement.Metadata.TableColumns.Count == 0
                ? "[]"
                : $"[{string.Join(", ", statement.Metadata.TableColumns.Select(column => $"{column.Name}: {column.TypeName}"))}]";
            // A WITHOUT OVERLAPS key adds a second line, constraints { withoutOverlaps(key,
            // period) }, naming its key and period columns.
            return statement.Metadata.WithoutOverlaps is not { } withoutOverlaps ? $"table {tableName} {columns}"
                : $"table {tableName} {columns}\nconstraints {{ withoutOverlaps({withoutOverlaps.KeyColumn}, {withoutOverlaps.PeriodColumn}) }}";
        }

        // Only functions whose body fits the single-SELECT-expression shape are rendered here;
        // others continue to the call check and then to raw SQL.
        if (statement.NodeKind == "create_function_statement" &&
            TryRenderSqlFunction(statement, out var function))
        {
            return function;
        }

        if (statement.NodeKind == "call_statement" &&
            statement.Metadata.RoutineCall is { } call)
        {
            // The call's arguments go through NormalizeSqlExpression with no aliases stripped.
            return $"call {RenderRoutineCall(call)}";
        }

        // Fallback: the trimmed SQL is carried as base64 text.
        return RawSql(raw);
    }

    /// <summary>
    /// A LANGUAGE sql function whose body is one SELECT of an expression, as PgSqlRenderer writes a
    /// Zendeto function: "function s.f(a: type) = expression", its $n parameters named again.
    /// </summary>
    private static bool TryRenderSqlFunction(SqlDialectParsedStatement statement, out string rendered)
    {
        rendered = "";
        var metadata = statement.Metadata;
        var raw = statement.RawText;
        // The body is the text between the first and the last $$; a function with no $$ or only
        // one is rejected.
        var open = raw.IndexOf("$$", StringComparison.Ordinal);
        var close = raw.LastIndexOf("$$", StringComparison.Ordinal);
        // Rejected when the function declares return columns, when the body does not begin with
        // SELECT, or when it has a top-level FROM, since then it is a query rather than one
        // expression.
        if (metadata.DeclaredObject is not { } name || metadata.ReturnColumns.Count > 0 || open < 0 || close <= open ||
            !TryConsumeKeywordSequence(raw[(open + 2)..close].Trim().TrimEnd(';'), ["select"], out var expression) ||
            TrySplitTopLevelKeywordSequence(expression, ["from"], out _, out _))
        {
            return false;
        }

        var parameters = metadata.RoutineParameters;
        // Positional references are renamed: with parameters (a int, b int) the body "$1 + $2"
        // becomes "a + b", while a $n outside 1..Count, such as $3 here, is left as written.
        var body = System.Text.RegularExpressions.Regex.Replace(expression, @"\$(\d+)", match =>
            int.Parse(match.Groups[1].Value) is var index && index >= 1 && index <= parameters.Count ? parameters[index - 1].Name : match.Value);
        // Example: a declared name with key s.twice, parameter x int and body "select $1 * 2"
        // yield "function s.twice(x: int) = x * 2".
        rendered = $"function {name.Key}({string.Join(", ", parameters.Select(parameter => $"{parameter.Name}: {parameter.TypeName}"))}) = {NormalizeSqlExpression(body, [])}";
        return true;
    }

    /// <summary>
    /// Leading using lines of the pipeline are hoisted above the view header and followed by one
    /// blank line; the other lines are indented two spaces under "view name =". Example: using app,
    /// orders and "  .select(id)" become using app, a blank line, "view v =", "  orders" and "
    /// .select(id)".
    /// </summary>
    private static string RenderViewDefinition(string viewName, string pipeline)
    {
        var pipelineLines = pipeline.Split('\n').ToList();
        var usingLines = pipelineLines.TakeWhile(line => line.StartsWith("using ", StringComparison.Ordinal)).ToList();
        var body = pipelineLines.Skip(usingLines.Count).ToArray();
        // A pipeline made only of using lines has no body, so the raw-SQL marker for empty text is
        // returned instead.
        if (body.Length == 0)
        {
            return RawSql("");
        }

        var lines = new List<string>();
        lines.AddRange(usingLines);
        if (usingLines.Count > 0)
        {
            lines.Add("");
        }

        lines.Add($"view {viewName} =");
        lines.AddRange(body.Select(line => $"  {line}"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Matches "UPDATE target SET assignments [WHERE predicate] RETURNING items". Example: "update
    /// app.t set qty = qty + 1 where id = 5 returning id" renders app.t, "  .where(id == 5)", "
    /// .update {", "    into t", "    set(qty + 1 -&gt; qty)", "  }" and "  .returning(id)".
    /// </summary>
    private static bool TryRenderUpdateReturning(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!trimmed.StartsWith("update ", StringComparison.OrdinalIgnoreCase) ||
            !TrySplitTopLevelKeywordSequence(trimmed, new[] { "set" }, out var beforeSet, out var afterSet) ||
            !TrySplitTopLevelKeywordSequence(afterSet, new[] { "returning" }, out var setClause, out var returningClause))
        {
            return false;
        }

        // beforeSet starts with "update ", so slicing from index 6 leaves the target with a
        // leading space that NormalizeSqlName trims.
        var target = NormalizeSqlName(beforeSet[6..]);
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        string? whereClause = null;
        var assignmentsClause = setClause;
        // WHERE is searched for only inside the text between SET and RETURNING, so an update
        // without WHERE keeps that whole text as assignments.
        if (TrySplitTopLevelKeywordSequence(setClause, new[] { "where" }, out var assignments, out var predicate))
        {
            assignmentsClause = assignments;
            whereClause = predicate;
        }

        // Any assignment without a top-level '=' empties the list, and the statement is rejected.
        var assignmentItems = RenderUpdateAssignments(assignmentsClause);
        if (assignmentItems.Count == 0)
        {
            return false;
        }

        var lines = new List<string>
        {
            target
        };

        if (!string.IsNullOrWhiteSpace(whereClause))
        {
            lines.Add("  .where(" + NormalizeSqlExpression(whereClause, Array.Empty<string>()) + ")");
        }

        lines.Add("  .update {");
        // The into line uses the unqualified table name, while the first line keeps the full
        // target.
        lines.Add("    into " + ReverseShortRelationName(target));
        lines.Add("    set(" + string.Join(", ", assignmentItems) + ")");
        lines.Add("  }");
        lines.Add("  ." + RenderReturningStep(returningClause));

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Requires the clauses in exactly this order: MERGE INTO target USING source ON condition WHEN
    /// MATCHED THEN UPDATE SET ... WHEN NOT MATCHED THEN INSERT (cols) VALUES (vals) RETURNING
    /// items. Any other arrangement, such as a DELETE action or no RETURNING, returns false.
    /// </summary>
    private static bool TryRenderMergeReturning(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!TryConsumeKeywordSequence(trimmed, new[] { "merge", "into" }, out var remainder) ||
            !TrySplitTopLevelKeywordSequence(remainder, new[] { "using" }, out var targetClause, out var usingAndRest) ||
            !TrySplitTopLevelKeywordSequence(usingAndRest, new[] { "on" }, out var sourceClause, out var onAndRest) ||
            !TrySplitTopLevelKeywordSequence(onAndRest, new[] { "when", "matched", "then", "update", "set" }, out var mergeCondition, out var matchedAndRest) ||
            !TrySplitTopLevelKeywordSequence(matchedAndRest, new[] { "when", "not", "matched", "then", "insert" }, out var matchedAssignments, out var insertAndRest) ||
            !TrySplitTopLevelKeywordSequence(insertAndRest, new[] { "returning" }, out var insertClause, out var returningClause) ||
            !TryParseRelationReference(targetClause, out var target) ||
            !TryParseRelationReference(sourceClause, out var source) ||
            !TryParseColumnsValuesClause(insertClause, out var insertColumns, out var insertValues))
        {
            return false;
        }

        // An absent alias defaults to the unqualified relation name, so "merge into app.stock"
        // without an alias uses stock.
        var targetName = NormalizeSqlName(target.Name);
        var sourceName = NormalizeSqlName(source.Name);
        var targetReverseName = ReverseShortRelationName(targetName);
        var sourceReverseName = ReverseShortRelationName(sourceName);
        var targetAlias = target.Alias is null ? targetReverseName : NormalizeSqlName(target.Alias);
        var sourceAlias = source.Alias is null ? sourceReverseName : NormalizeSqlName(source.Alias);
        // The insert values are normalized only to check that their count matches the column list;
        // whenNotMatchedInsert lists just the column names.
        var insertColumnItems = SplitTopLevel(insertColumns, ',').Select(NormalizeSqlName).Select(ReverseShortRelationName).ToArray();
        var insertValueItems = SplitTopLevel(insertValues, ',').Select(value => NormalizeSqlExpression(value, Array.Empty<string>())).ToArray();
        if (insertColumnItems.Length == 0 || insertColumnItems.Length != insertValueItems.Length)
        {
            return false;
        }

        var mergeConditionItem = NormalizeSqlExpression(mergeCondition, Array.Empty<string>());
        // Target-qualified references switch from the SQL alias to the short target name. For
        // example, "t.id = s.id" with target "app.stock t" becomes "stock.id == s.id".
        mergeConditionItem = ReplaceQualifiedAlias(mergeConditionItem, targetAlias, targetReverseName);
        mergeConditionItem = ReplaceQualifiedAlias(mergeConditionItem, sourceAlias, sourceAlias);
        var updateAssignments = RenderMergeAssignments(matchedAssignments, sourceAlias);
        if (updateAssignments.Count == 0)
        {
            return false;
        }

        var returning = RenderMergeReturningProjections(returningClause, targetAlias);

        var lines = new List<string>();
        // When source and target share a non-empty schema, a using line is emitted and the source
        // is written by its short name; otherwise the source name is written in full.
        if (!string.IsNullOrWhiteSpace(SqlSchemaQualifier(sourceName)) &&
            string.Equals(SqlSchemaQualifier(sourceName), SqlSchemaQualifier(targetName), StringComparison.OrdinalIgnoreCase))
        {
            lines.Add("using " + SqlSchemaQualifier(sourceName));
            lines.Add(sourceReverseName);
        }
        else
        {
            lines.Add(sourceName);
        }

        // The .as(alias) suffix goes on the source line only when the alias differs from the short
        // source name, compared ignoring case.
        if (!string.Equals(sourceAlias, sourceReverseName, StringComparison.OrdinalIgnoreCase))
        {
            lines[^1] += ".as(" + sourceAlias + ")";
        }

        lines.Add("  .mergeInto(" + targetReverseName + ") {");
        lines.Add("    on(" + mergeConditionItem + ")");
        lines.Add("    whenMatchedUpdate(" + string.Join(", ", updateAssignments) + ")");
        lines.Add("    whenNotMatchedInsert(" + string.Join(", ", insertColumnItems) + ")");
        lines.Add("  }");
        lines.Add("  .returning(" + string.Join(", ", returning) + ")");

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Turns each "col = expr" into "expr -&gt; col", with col cut to its last name segment; a pair
    /// without a top-level '=' makes the whole result empty, which the caller treats as rejection.
    /// </summary>
    private static IReadOnlyList<string> RenderMergeAssignments(string assignmentsClause, string sourceAlias)
    {
        var assignments = new List<string>();
        foreach (var assignment in SplitTopLevel(assignmentsClause, ','))
        {
            if (!TrySplitTopLevelCharacter(assignment, '=', out var column, out var value))
            {
                return Array.Empty<string>();
            }

            assignments.Add(NormalizeSqlExpression(value, Array.Empty<string>()) + " -> " + ReverseShortRelationName(NormalizeSqlName(column)));
        }

        return assignments
            .Select(assignment => ReplaceQualifiedAlias(assignment, sourceAlias, sourceAlias))
            .ToArray();
    }

    /// <summary>
    /// Strips the target alias qualifier from each RETURNING item and trims leftover dots, so with
    /// alias t the item t.qty renders as qty; items left empty are dropped.
    /// </summary>
    private static IReadOnlyList<string> RenderMergeReturningProjections(string returningClause, string targetAlias)
    {
        return SplitTopLevel(returningClause, ',')
            .Select(item => NormalizeSqlExpression(item, Array.Empty<string>()))
            .Select(item => ReplaceQualifiedAlias(item, targetAlias, "").Trim('.'))
            .Where(item => item.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Rewrites "alias." prefixes outside single-quoted literals, ignoring case. An empty
    /// replacement removes the qualifier, any other becomes "replacement.", and a blank alias
    /// leaves the expression untouched.
    /// </summary>
    private static string ReplaceQualifiedAlias(string expression, string alias, string replacement)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            return expression;
        }

        var prefix = string.IsNullOrWhiteSpace(replacement) ? "" : replacement + ".";
        return ReplaceOutsideSingleQuotes(expression, alias + ".", prefix);
    }

    /// <summary>
    /// Handles a single VALUES row only. Example: "insert into app.t (a, b) values (1, 'x')
    /// returning id" renders using app, "{ a: 1, b: 'x' }", "  .insert(t)" and "  .returning(id)".
    /// </summary>
    private static bool TryRenderInsertValuesReturning(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!TryConsumeKeywordSequence(trimmed, new[] { "insert", "into" }, out var remainder) ||
            !TrySplitTopLevelKeywordSequence(remainder, new[] { "returning" }, out var insertClause, out var returningClause) ||
            !TryParseTargetColumnsValues(insertClause, out var target, out var columns, out var values))
        {
            return false;
        }

        var targetName = NormalizeSqlName(target);
        var columnItems = SplitTopLevel(columns, ',').Select(NormalizeSqlName).ToArray();
        var valueItems = SplitTopLevel(values, ',').Select(value => NormalizeSqlExpression(value, Array.Empty<string>())).ToArray();
        // At least one column is required, and the column and value counts must match.
        if (string.IsNullOrWhiteSpace(targetName) || columnItems.Length == 0 || columnItems.Length != valueItems.Length)
        {
            return false;
        }

        var pairs = columnItems
            .Zip(valueItems, (column, value) => ReverseShortRelationName(column) + ": " + value)
            .ToArray();
        var reverseTargetName = ReverseShortRelationName(targetName);

        var lines = new List<string>();
        // A schema qualifier becomes a using line; an unqualified target emits none.
        if (!string.IsNullOrWhiteSpace(SqlSchemaQualifier(targetName)))
        {
            lines.Add("using " + SqlSchemaQualifier(targetName));
        }

        lines.Add("{ " + string.Join(", ", pairs) + " }");
        lines.Add("  .insert(" + reverseTargetName + ")");
        lines.Add("  ." + RenderReturningStep(returningClause));

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Matches "INSERT INTO target (cols) SELECT items FROM source [alias] ON CONFLICT (col) DO
    /// UPDATE SET ...", and the FROM part must be a bare relation reference. Example: "insert into
    /// app.t (id, qty) select id, qty from app.s on conflict (id) do update set qty = excluded.qty"
    /// gives using app, s, "  .mergeInto(t) {", "    on(t.id == s.id)", "
    /// whenMatchedUpdate(s.qty -&gt; qty)", "    whenNotMatchedInsert(id, qty)" and "  }".
    /// </summary>
    private static bool TryRenderOnConflictMergeInto(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!TryConsumeKeywordSequence(trimmed, new[] { "insert", "into" }, out var remainder) ||
            !TrySplitTopLevelKeywordSequence(remainder, new[] { "select" }, out var insertClause, out var selectAndRest) ||
            !TrySplitTopLevelKeywordSequence(selectAndRest, new[] { "from" }, out var selectClause, out var fromAndRest) ||
            !TrySplitTopLevelKeywordSequence(fromAndRest, new[] { "on", "conflict" }, out var sourceClause, out var conflictClause) ||
            !TryParseTargetAndParenthesizedColumns(insertClause, out var targetClause, out var targetColumns) ||
            !TryParseRelationReference(sourceClause, out var source) ||
            !TryParseOnConflictUpdate(conflictClause, out var conflictColumns, out var assignments))
        {
            return false;
        }

        var targetName = NormalizeSqlName(targetClause);
        var sourceName = NormalizeSqlName(source.Name);
        // Without an explicit alias the source is referred to by its short name.
        var sourceAlias = source.Alias is null ? ReverseShortRelationName(sourceName) : NormalizeSqlName(source.Alias);
        var targetColumnItems = SplitTopLevel(targetColumns, ',').Select(NormalizeSqlName).ToArray();
        var selectItems = SplitTopLevel(selectClause, ',').Select(NormalizeSqlName).ToArray();
        var conflictItems = SplitTopLevel(conflictColumns, ',').Select(NormalizeSqlName).ToArray();
        // The SELECT items only have to match the target column count, and exactly one conflict
        // column is accepted, since it alone forms the on() condition.
        if (targetColumnItems.Length == 0 || targetColumnItems.Length != selectItems.Length || conflictItems.Length != 1)
        {
            return false;
        }

        var reverseTargetName = ReverseShortRelationName(targetName);
        var reverseSourceName = ReverseShortRelationName(sourceName);
        var aliasName = string.IsNullOrWhiteSpace(sourceAlias) ? reverseSourceName : sourceAlias;
        var assignmentItems = RenderOnConflictAssignments(assignments, aliasName);
        if (assignmentItems.Count == 0)
        {
            return false;
        }

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(SqlSchemaQualifier(sourceName)) &&
            string.Equals(SqlSchemaQualifier(sourceName), SqlSchemaQualifier(targetName), StringComparison.OrdinalIgnoreCase))
        {
            lines.Add("using " + SqlSchemaQualifier(sourceName));
            lines.Add(reverseSourceName);
        }
        else
        {
            lines.Add(sourceName);
        }

        if (!string.Equals(sourceAlias, reverseSourceName, StringComparison.OrdinalIgnoreCase))
        {
            lines[^1] += ".as(" + sourceAlias + ")";
        }

        lines.Add("  .mergeInto(" + reverseTargetName + ") {");
        lines.Add($"    on({reverseTargetName}.{conflictItems[0]} == {aliasName}.{conflictItems[0]})");
        lines.Add("    whenMatchedUpdate(" + string.Join(", ", assignmentItems) + ")");
        lines.Add("    whenNotMatchedInsert(" + string.Join(", ", targetColumnItems.Select(ReverseShortRelationName)) + ")");
        lines.Add("  }");

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Same shape as the update assignments: each "col = expr" becomes "expr -&gt; col", and a pair
    /// without a top-level '=' empties the result.
    /// </summary>
    private static IReadOnlyList<string> RenderOnConflictAssignments(string assignmentsClause, string sourceName)
    {
        var assignments = new List<string>();
        foreach (var assignment in SplitTopLevel(assignmentsClause, ','))
        {
            if (!TrySplitTopLevelCharacter(assignment, '=', out var column, out var value))
            {
                return Array.Empty<string>();
            }

            var columnItem = ReverseShortRelationName(NormalizeSqlName(column));
            var valueItem = NormalizeSqlExpression(value, Array.Empty<string>());
            const string excludedPrefix = "excluded.";
            // ON CONFLICT's "excluded." pseudo-row stands for the incoming row. Each reference to
            // it is rewritten to the source alias, so "excluded.qty" becomes "src.qty". The match
            // ignores case.
            valueItem = ReplaceOutsideSingleQuotes(valueItem, excludedPrefix, sourceName + ".");

            assignments.Add(valueItem + " -> " + columnItem);
        }

        return assignments;
    }

    /// <summary>
    /// Accepts only "DELETE FROM target WHERE predicate RETURNING items"; a DELETE without WHERE or
    /// without RETURNING falls through. Example: "delete from t where id = 3 returning id" renders
    /// t, "  .where(id == 3)", "  .delete" and "  .returning(id)".
    /// </summary>
    private static bool TryRenderDeleteReturning(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!trimmed.StartsWith("delete from ", StringComparison.OrdinalIgnoreCase) ||
            !TrySplitTopLevelKeywordSequence(trimmed, new[] { "where" }, out var beforeWhere, out var afterWhere) ||
            !TrySplitTopLevelKeywordSequence(afterWhere, new[] { "returning" }, out var predicate, out var returningClause))
        {
            return false;
        }

        // The text before WHERE, minus the "delete from" prefix, is taken as the target.
        var target = NormalizeSqlName(beforeWhere["delete from".Length..]);
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        rendered = string.Join("\n", new[]
        {
            target,
            "  .where(" + NormalizeSqlExpression(predicate, Array.Empty<string>()) + ")",
            "  .delete",
            "  ." + RenderReturningStep(returningClause)
        });

        return true;
    }

    /// <summary>
    /// A blank column after normalization, like a missing '=', rejects the whole SET list by
    /// returning an empty array.
    /// </summary>
    private static IReadOnlyList<string> RenderUpdateAssignments(string setClause)
    {
        var assignments = new List<string>();
        foreach (var assignment in SplitTopLevel(setClause, ','))
        {
            if (!TrySplitTopLevelCharacter(assignment, '=', out var column, out var value))
            {
                return Array.Empty<string>();
            }

            var columnName = ReverseShortRelationName(NormalizeSqlName(column));
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return Array.Empty<string>();
            }

            assignments.Add(NormalizeSqlExpression(value, Array.Empty<string>()) + " -> " + columnName);
        }

        return assignments;
    }

    /// <summary>
    /// "WITH (OLD AS o, NEW AS n) items" renders as returningWith(o, n, items...); any other clause
    /// renders as returning(items...).
    /// </summary>
    private static string RenderReturningStep(string returningClause)
    {
        var trimmed = returningClause.Trim();
        if (TryParseReturningWith(trimmed, out var oldAlias, out var newAlias, out var returningItems))
        {
            var renderedOldNew = new[] { NormalizeSqlName(oldAlias), NormalizeSqlName(newAlias), }
                .Concat(RenderReturningProjections(returningItems));
            return "returningWith(" + string.Join(", ", renderedOldNew) + ")";
        }

        return "returning(" + string.Join(", ", RenderReturningProjections(trimmed)) + ")";
    }

    /// <summary>
    /// Splits at top-level commas, so the comma in coalesce(a, b) stays inside one item; empty
    /// renderings are dropped.
    /// </summary>
    private static IReadOnlyList<string> RenderReturningProjections(string clause)
    {
        return SplitTopLevel(clause, ',')
            .Select(RenderReturningProjection)
            .Where(item => item.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Only a top-level AS counts as an alias, so "cast(x as int)" is not split, while "total * 2
    /// as doubled" becomes "total * 2 -&gt; doubled".
    /// </summary>
    private static string RenderReturningProjection(string item)
    {
        if (TrySplitTopLevelKeywordSequence(item, new[] { "as" }, out var expression, out var alias))
        {
            return NormalizeSqlExpression(expression, Array.Empty<string>()) + " -> " + NormalizeSqlName(alias);
        }

        return NormalizeSqlExpression(item, Array.Empty<string>());
    }

    /// <summary>
    /// Runs the full expression normalization with nothing stripped, so quoted parts lose their
    /// double quotes: "Order"."Id" becomes Order.Id.
    /// </summary>
    private static string NormalizeSqlName(string name)
    {
        return NormalizeSqlExpression(name.Trim(), Array.Empty<string>()).Trim();
    }

    /// <summary>
    /// Keeps the last dot-separated segment, so db.app.orders gives orders; text with no segments,
    /// such as only dots, is returned as given.
    /// </summary>
    private static string ReverseShortRelationName(string name)
    {
        return name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault()
            ?? name;
    }

    /// <summary>
    /// Returns the segment before the last one: db.app.orders gives app, and an unqualified name
    /// gives empty text.
    /// </summary>
    private static string SqlSchemaQualifier(string name)
    {
        var parts = name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length < 2 ? "" : parts[^2];
    }

    /// <summary>
    /// Renders "left UNION ALL right [ORDER BY ...]" as the left pipeline followed by an indented "
    /// .unionAll(" ... "  )" block. A trailing ORDER BY is lifted to apply to the whole union. Only
    /// the first top-level UNION ALL splits, and UNION without ALL is not matched.
    /// </summary>
    private static bool TryRenderUnionAllPipeline(string sql, out string rendered)
    {
        rendered = "";
        if (!TrySplitTopLevelKeywordSequence(sql, new[] { "union", "all" }, out var left, out var right))
        {
            return false;
        }

        var rightSql = right;
        IReadOnlyList<SqlDialectOrderItem> orderBy = Array.Empty<SqlDialectOrderItem>();
        // The right half is parsed with its ORDER BY to read the ordering items, then rendered
        // without it; if that parse fails, the ordering list is empty.
        if (TrySplitTopLevelKeywordSequence(right, new[] { "order", "by" }, out var rightWithoutOrder, out _))
        {
            orderBy = ParseSingleStatement(right)?.Metadata.SelectOrderBy ?? Array.Empty<SqlDialectOrderItem>();
            rightSql = rightWithoutOrder;
        }

        var leftStatement = ParseSingleStatement(left);
        var rightStatement = ParseSingleStatement(rightSql);
        if (leftStatement is null ||
            rightStatement is null ||
            !TryRenderSelectPipeline(leftStatement.Metadata, out var leftPipeline) ||
            !TryRenderSelectPipeline(rightStatement.Metadata, out var rightPipeline))
        {
            return false;
        }

        var lines = leftPipeline.Split('\n').ToList();
        lines.Add("  .unionAll(");
        lines.AddRange(rightPipeline.Split('\n').Select(line => "    " + line));
        lines.Add("  )");

        if (orderBy.Count > 0)
        {
            // An ordering item with expression text name and Descending set renders as name.desc.
            var orderItems = orderBy.Select(ordering => NormalizeSqlExpression(ordering.ExpressionText, Array.Empty<string>()) + "." + (ordering.Descending ? "desc" : "asc")).ToArray();
            lines.Add("  .orderBy(" + string.Join(", ", orderItems) + ")");
        }

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Handles "WITH RECURSIVE name [(cols)] AS (anchor UNION ALL recursive) SELECT ..." with a
    /// single CTE. The anchor, the recursive part and the outer query must each parse as a single
    /// select pipeline, and the column list is skipped rather than rendered.
    /// </summary>
    private static bool TryRenderRecursiveCte(string sql, out string rendered)
    {
        rendered = "";
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!TryConsumeKeywordSequence(trimmed, new[] { "with", "recursive" }, out var remainder) ||
            !TryParseRecursiveCteHeader(remainder, out var name, out var body, out var outerSql) ||
            !TrySplitTopLevelKeywordSequence(body, new[] { "union", "all" }, out var anchor, out var recursive) ||
            !TryRenderSingleSelectPipeline(anchor, out var basePipeline) ||
            !TryRenderSingleSelectPipeline(recursive, out var recursivePipeline) ||
            !TryRenderSingleSelectPipeline(outerSql, out var outerPipeline))
        {
            return false;
        }

        var normalizedName = NormalizeSqlName(name);
        // Layout: "with {", "  name =", the anchor indented four spaces, "      .unionAll(", the
        // recursive part indented eight, "      )", "}", then the outer pipeline without indent.
        var lines = new List<string>
        {
            "with {",
            "  " + normalizedName + " ="
        };
        lines.AddRange(basePipeline.Split('\n').Select(line => "    " + line));
        lines.Add("      .unionAll(");
        lines.AddRange(recursivePipeline.Split('\n').Select(line => "        " + line));
        lines.Add("      )");
        lines.Add("}");
        lines.AddRange(outerPipeline.Split('\n'));

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// False when the text does not parse to exactly one error-free statement, or when that
    /// statement lacks the select metadata the pipeline needs.
    /// </summary>
    private static bool TryRenderSingleSelectPipeline(string sql, out string rendered)
    {
        rendered = "";
        var statement = ParseSingleStatement(sql);
        return statement is not null && TryRenderSelectPipeline(statement.Metadata, out rendered);
    }

    /// <summary>
    /// A new parser is created per call, and trailing semicolons are removed first. The result is
    /// null on parse errors or when the text holds zero or several statements.
    /// </summary>
    private static SqlDialectParsedStatement? ParseSingleStatement(string sql)
    {
        var parser = new PostgreSqlTreeSitterSqlParser();
        var parsed = parser.Parse(sql.Trim().TrimEnd(';').Trim());
        return parsed.HasErrors || parsed.Statements.Count != 1 ? null : parsed.Statements[0];
    }

    /// <summary>
    /// The keywords must start the text in order, with optional whitespace between them and word
    /// boundaries around each; the trimmed remainder is returned. For example, [insert, into] on
    /// "insert into t (a) ..." yields "t (a) ...", while "inserted into" fails, and so does a match
    /// with nothing after it.
    /// </summary>
    private static bool TryConsumeKeywordSequence(string sql, IReadOnlyList<string> keywords, out string after)
    {
        after = "";
        var cursor = 0;
        foreach (var keyword in keywords)
        {
            cursor = SkipSqlWhitespace(sql, cursor);
            if (!TryMatchKeywordAt(sql, cursor, keyword, out var end))
            {
                return false;
            }

            cursor = end;
        }

        after = sql[cursor..].TrimStart();
        return after.Length > 0;
    }

    /// <summary>
    /// Case-insensitive match at a fixed index that also needs word boundaries on both sides, so as
    /// does not match inside cast or asc.
    /// </summary>
    private static bool TryMatchKeywordAt(string sql, int index, string keyword, out int end)
    {
        end = index;
        if (index < 0 || index + keyword.Length > sql.Length)
        {
            return false;
        }

        if (!sql.AsSpan(index, keyword.Length).Equals(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if ((index > 0 && IsSqlIdentifierPart(sql[index - 1])) ||
            (index + keyword.Length < sql.Length && IsSqlIdentifierPart(sql[index + keyword.Length])))
        {
            return false;
        }

        end = index + keyword.Length;
        return true;
    }

    /// <summary>
    /// A relation name with its optional alias, as read by TryParseRelationReference.
    /// </summary>
    private readonly record struct SqlRelationReference(string Name, string? Alias);

    /// <summary>
    /// Accepts exactly three shapes: name, name alias, and name AS alias. Any other token count,
    /// such as a trailing WHERE clause, fails.
    /// </summary>
    private static bool TryParseRelationReference(string text, out SqlRelationReference reference)
    {
        reference = default;
        var parts = SplitTopLevelWhitespace(text);
        if (parts.Count == 1)
        {
            reference = new SqlRelationReference(parts[0], null);
            return true;
        }

        if (parts.Count == 2)
        {
            reference = new SqlRelationReference(parts[0], parts[1]);
            return true;
        }

        if (parts.Count == 3 && parts[1].Equals("as", StringComparison.OrdinalIgnoreCase))
        {
            reference = new SqlRelationReference(parts[0], parts[2]);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits on whitespace outside quotes and parentheses, so quoted text and parenthesized groups
    /// stay inside their token. For example, app.t "My Alias" gives two parts, and "f(a, b) x"
    /// gives "f(a, b)" and "x".
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevelWhitespace(string text)
    {
        var parts = new List<string>();
        var start = -1;
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            // A quote opens a token if none is open, and a doubled quote inside the same kind of
            // quote is read as an escape, not as the closing quote.
            if (ch == '\'' && !inDoubleQuote)
            {
                if (start < 0)
                {
                    start = index;
                }

                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (start < 0)
                {
                    start = index;
                }

                if (inDoubleQuote && index + 1 < text.Length && text[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inDoubleQuote = !inDoubleQuote;
                }

                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                // Depth is clamped at zero so that a stray ')' does not change how later
                // whitespace is treated.
                depth = Math.Max(0, depth - 1);
            }

            if (depth == 0 && char.IsWhiteSpace(ch))
            {
                if (start >= 0)
                {
                    parts.Add(text[start..index].Trim());
                    start = -1;
                }

                continue;
            }

            if (start < 0)
            {
                start = index;
            }
        }

        if (start >= 0)
        {
            parts.Add(text[start..].Trim());
        }

        return parts.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Parses "target (cols) VALUES (vals)" with nothing allowed after the values group, which
    /// limits it to one row; on failure every out value is reset to empty.
    /// </summary>
    private static bool TryParseTargetColumnsValues(
        string text,
        out string target,
        out string columns,
        out string values)
    {
        values = "";
        if (!TryParseTargetAndParenthesizedColumns(text, out target, out columns, out var remainder) ||
            !TryConsumeKeywordSequence(remainder, new[] { "values" }, out var valuesAndRest) ||
            !TryReadParenthesizedAt(valuesAndRest, SkipSqlWhitespace(valuesAndRest, 0), out values, out var afterValues) ||
            (afterValues < valuesAndRest.Length && valuesAndRest[afterValues..].Trim().Length > 0))
        {
            target = "";
            columns = "";
            values = "";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Like TryParseTargetColumnsValues but without a target: the text must begin with the column
    /// group, as in MERGE's "(a, b) VALUES (x, y)".
    /// </summary>
    private static bool TryParseColumnsValuesClause(string text, out string columns, out string values)
    {
        columns = "";
        values = "";
        var afterWhitespace = SkipSqlWhitespace(text, 0);
        if (!TryReadParenthesizedAt(text, afterWhitespace, out columns, out var columnsEnd) ||
            !TryConsumeKeywordSequence(text[columnsEnd..], new[] { "values" }, out var valuesAndRest) ||
            !TryReadParenthesizedAt(valuesAndRest, SkipSqlWhitespace(valuesAndRest, 0), out values, out var valuesEnd) ||
            (valuesEnd < valuesAndRest.Length && valuesAndRest[valuesEnd..].Trim().Length > 0))
        {
            columns = "";
            values = "";
            return false;
        }

        return true;
    }

    private static bool TryParseTargetAndParenthesizedColumns(string text, out string target, out string columns)
    {
        return TryParseTargetAndParenthesizedColumns(text, out target, out columns, out _);
    }

    /// <summary>
    /// The first top-level '(' splits target from column list. It may not be at index 0, so a
    /// target is required, and both parts must be non-empty. Text after the closing ')' is returned
    /// trimmed for the caller.
    /// </summary>
    private static bool TryParseTargetAndParenthesizedColumns(
        string text,
        out string target,
        out string columns,
        out string afterColumns)
    {
        target = "";
        columns = "";
        afterColumns = "";
        var openIndex = IndexOfTopLevelCharacter(text, '(');
        if (openIndex <= 0 || !TryReadParenthesizedAt(text, openIndex, out columns, out var closeEnd))
        {
            return false;
        }

        target = text[..openIndex].Trim();
        afterColumns = text[closeEnd..].Trim();
        return target.Length > 0 && columns.Length > 0;
    }

    /// <summary>
    /// Expects "(cols) DO UPDATE SET assignments" right after ON CONFLICT; DO NOTHING, or a
    /// conflict target without parentheses such as ON CONSTRAINT, fails.
    /// </summary>
    private static bool TryParseOnConflictUpdate(string text, out string conflictColumns, out string assignments)
    {
        conflictColumns = "";
        assignments = "";
        var afterWhitespace = SkipSqlWhitespace(text, 0);
        if (!TryReadParenthesizedAt(text, afterWhitespace, out conflictColumns, out var afterConflictColumns) ||
            !TryConsumeKeywordSequence(text[afterConflictColumns..], new[] { "do", "update", "set" }, out assignments))
        {
            conflictColumns = "";
            assignments = "";
            return false;
        }

        return conflictColumns.Length > 0 && assignments.Length > 0;
    }

    /// <summary>
    /// Parses "WITH (OLD AS o, NEW AS n) items". OLD must come first and NEW second, each with an
    /// alias, and items must be non-empty; otherwise the caller treats the clause as an ordinary
    /// RETURNING list.
    /// </summary>
    private static bool TryParseReturningWith(string clause, out string oldAlias, out string newAlias, out string returningItems)
    {
        oldAlias = "";
        newAlias = "";
        returningItems = "";
        if (!TryConsumeKeywordSequence(clause, new[] { "with" }, out var withAndRest))
        {
            return false;
        }

        var withOpen = SkipSqlWhitespace(withAndRest, 0);
        if (!TryReadParenthesizedAt(withAndRest, withOpen, out var aliasesBody, out var withEnd))
        {
            return false;
        }

        var parts = SplitTopLevel(aliasesBody, ',');
        if (parts.Count != 2 ||
            !TrySplitTopLevelKeywordSequence(parts[0], new[] { "as" }, out var oldName, out oldAlias) ||
            !TrySplitTopLevelKeywordSequence(parts[1], new[] { "as" }, out var newName, out newAlias) ||
            !oldName.Equals("old", StringComparison.OrdinalIgnoreCase) ||
            !newName.Equals("new", StringComparison.OrdinalIgnoreCase))
        {
            oldAlias = "";
            newAlias = "";
            return false;
        }

        returningItems = withAndRest[withEnd..].Trim();
        return oldAlias.Length > 0 && newAlias.Length > 0 && returningItems.Length > 0;
    }

    /// <summary>
    /// Reads the name, an optional column list, AS and the parenthesized body, then requires the
    /// rest to start with "select ". A second CTE after a comma makes the rest start with ',' and
    /// so fails.
    /// </summary>
    private static bool TryParseRecursiveCteHeader(
        string text,
        out string name,
        out string body,
        out string outerSql)
    {
        name = "";
        body = "";
        outerSql = "";

        var index = SkipSqlWhitespace(text, 0);
        if (!TryReadSqlNameToken(text, index, out name, out index))
        {
            return false;
        }

        index = SkipSqlWhitespace(text, index);
        if (index < text.Length && text[index] == '(')
        {
            if (!TryReadParenthesizedAt(text, index, out _, out index))
            {
                name = "";
                return false;
            }

            index = SkipSqlWhitespace(text, index);
        }

        if (!TryMatchKeywordAt(text, index, "as", out index))
        {
            name = "";
            return false;
        }

        index = SkipSqlWhitespace(text, index);
        if (!TryReadParenthesizedAt(text, index, out body, out index))
        {
            name = "";
            body = "";
            return false;
        }

        outerSql = text[index..].Trim();
        return outerSql.StartsWith("select ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads either a double-quoted identifier, keeping its quotes and treating a doubled quote as
    /// an escape, or a bare identifier that starts with a non-digit identifier character. An
    /// unterminated quoted name fails.
    /// </summary>
    private static bool TryReadSqlNameToken(string text, int start, out string value, out int after)
    {
        value = "";
        after = start;
        if (start >= text.Length)
        {
            return false;
        }

        if (text[start] == '"')
        {
            var index = start + 1;
            while (index < text.Length)
            {
                if (text[index] == '"')
                {
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        index += 2;
                        continue;
                    }

                    value = text[start..(index + 1)];
                    after = index + 1;
                    return true;
                }

                index++;
            }

            return false;
        }

        if (!IsSqlIdentifierPart(text[start]) || char.IsDigit(text[start]))
        {
            return false;
        }

        var cursor = start + 1;
        while (cursor < text.Length && IsSqlIdentifierPart(text[cursor]))
        {
            cursor++;
        }

        value = text[start..cursor];
        after = cursor;
        return true;
    }

    /// <summary>
    /// Given the index of an opening '(', finds its matching ')' while ignoring parentheses inside
    /// single- or double-quoted text. It returns the trimmed inner text and the index just past the
    /// ')': at index 0 of "(a, f(b)) rest" the body is "a, f(b)" and after is 9. Unbalanced input
    /// returns false.
    /// </summary>
    private static bool TryReadParenthesizedAt(string text, int openIndex, out string body, out int after)
    {
        body = "";
        after = openIndex;
        if (openIndex < 0 || openIndex >= text.Length || text[openIndex] != '(')
        {
            return false;
        }

        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = openIndex; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\'' && !inDoubleQuote)
            {
                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < text.Length && text[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inDoubleQuote = !inDoubleQuote;
                }

                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
                continue;
            }

            if (ch == ')')
            {
                depth--;
                if (depth == 0)
                {
                    body = text[(openIndex + 1)..index].Trim();
                    after = index + 1;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True only when the text is a name of identifier characters and dots followed by one argument
    /// group that ends the text, so count(*) and app.f(x) pass while "f(x) + 1" does not.
    /// </summary>
    private static bool LooksLikeFunctionCall(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var openIndex = IndexOfTopLevelCharacter(trimmed, '(');
        return openIndex > 0 &&
               TryReadParenthesizedAt(trimmed, openIndex, out _, out var end) &&
               end == trimmed.Length &&
               trimmed[..openIndex].Trim().All(character => IsSqlIdentifierPart(character) || character == '.');
    }

    /// <summary>
    /// The whole text must be one parenthesized group whose content starts with WHERE, as in
    /// "(where x &gt; 0)"; the predicate after WHERE is returned.
    /// </summary>
    private static bool TryParseFilterWhereClause(string text, out string predicate)
    {
        predicate = "";
        var filter = text.Trim();
        if (!TryReadParenthesizedAt(filter, 0, out var filterBody, out var filterEnd) ||
            filterEnd != filter.Length ||
            !TryConsumeKeywordSequence(filterBody, new[] { "where" }, out predicate))
        {
            predicate = "";
            return false;
        }

        return predicate.Length > 0;
    }

    private static int SkipSqlWhitespace(string text, int start)
    {
        var index = start;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Splits at the first top-level occurrence of the keyword sequence and trims both sides. If
    /// that occurrence leaves either side empty the call fails, and later occurrences are not
    /// tried.
    /// </summary>
    private static bool TrySplitTopLevelKeywordSequence(
        string sql,
        IReadOnlyList<string> keywords,
        out string before,
        out string after)
    {
        before = "";
        after = "";
        if (keywords.Count == 0 || !TryFindTopLevelKeywordSequence(sql, keywords, out var startIndex, out var endIndex))
        {
            return false;
        }

        before = sql[..startIndex].Trim();
        after = sql[endIndex..].Trim();
        return before.Length > 0 && after.Length > 0;
    }

    /// <summary>
    /// Tracks quotes and parenthesis depth and tries the keyword sequence only at depth zero
    /// outside quotes, so "exists (select 1 from x)" has no top-level FROM.
    /// </summary>
    private static bool TryFindTopLevelKeywordSequence(
        string sql,
        IReadOnlyList<string> keywords,
        out int start,
        out int end)
    {
        start = -1;
        end = -1;
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < sql.Length; index++)
        {
            var ch = sql[index];
            if (ch == '\'' && !inDoubleQuote)
            {
                if (inSingleQuote && index + 1 < sql.Length && sql[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < sql.Length && sql[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inDoubleQuote = !inDoubleQuote;
                }

                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
                continue;
            }

            if (ch == ')')
            {
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (depth == 0 && TryMatchKeywordSequenceAt(sql, index, keywords, out var keywordEnd))
            {
                start = index;
                end = keywordEnd;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each keyword is matched case-insensitively with word boundaries, and consecutive keywords
    /// need at least one whitespace character between them. So "union all" and "UNION\n  ALL"
    /// match, but "union(all" does not.
    /// </summary>
    private static bool TryMatchKeywordSequenceAt(
        string sql,
        int start,
        IReadOnlyList<string> keywords,
        out int end)
    {
        end = start;
        var index = start;
        for (var keywordIndex = 0; keywordIndex < keywords.Count; keywordIndex++)
        {
            while (keywordIndex > 0 && index < sql.Length && char.IsWhiteSpace(sql[index]))
            {
                index++;
            }

            var keyword = keywords[keywordIndex];
            if (index + keyword.Length > sql.Length ||
                !sql.AsSpan(index, keyword.Length).Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if ((index > 0 && IsSqlIdentifierPart(sql[index - 1])) ||
                (index + keyword.Length < sql.Length && IsSqlIdentifierPart(sql[index + keyword.Length])))
            {
                return false;
            }

            index += keyword.Length;
            if (keywordIndex + 1 < keywords.Count && (index >= sql.Length || !char.IsWhiteSpace(sql[index])))
            {
                return false;
            }
        }

        end = index;
        return true;
    }

    /// <summary>
    /// Empty items are dropped, so "a,,b" and "a, b," both give [a, b]; separators inside quotes or
    /// parentheses do not split.
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevel(string sql, char separator)
    {
        var items = new List<string>();
        var start = 0;
        foreach (var index in TopLevelCharacterIndexes(sql, separator))
        {
            items.Add(sql[start..index].Trim());
            start = index + 1;
        }

        items.Add(sql[start..].Trim());
        return items.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Splits at the first top-level occurrence only, so "a = b = c" gives "a" and "b = c"; both
    /// sides must be non-empty.
    /// </summary>
    private static bool TrySplitTopLevelCharacter(string sql, char separator, out string before, out string after)
    {
        before = "";
        after = "";
        // The lazy scan stops at the first index, and -1 stands for no match.
        var index = TopLevelCharacterIndexes(sql, separator).FirstOrDefault(-1);
        if (index < 0)
        {
            return false;
        }

        before = sql[..index].Trim();
        after = sql[(index + 1)..].Trim();
        return before.Length > 0 && after.Length > 0;
    }

    /// <summary>
    /// Lazily yields each index of the separator at depth zero outside single- and double-quoted
    /// text; '(' and ')' are never yielded, because the depth handling skips them first.
    /// </summary>
    private static IEnumerable<int> TopLevelCharacterIndexes(string sql, char separator)
    {
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < sql.Length; index++)
        {
            var ch = sql[index];
            if (ch == '\'' && !inDoubleQuote)
            {
                if (inSingleQuote && index + 1 < sql.Length && sql[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < sql.Length && sql[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inDoubleQuote = !inDoubleQuote;
                }

                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            if (ch == '(')
            {
                depth++;
                continue;
            }

            if (ch == ')')
            {
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (depth == 0 && ch == separator)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// Unlike TopLevelCharacterIndexes, the match is tested before the depth update, so a search
    /// for '(' finds the first opening parenthesis at depth zero, such as index 5 in app.f(x).
    /// </summary>
    private static int IndexOfTopLevelCharacter(string sql, char value)
    {
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < sql.Length; index++)
        {
            var ch = sql[index];
            if (ch == '\'' && !inDoubleQuote)
            {
                if (inSingleQuote && index + 1 < sql.Length && sql[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < sql.Length && sql[index + 1] == '"')
                {
                    index++;
                }
                else
                {
                    inDoubleQuote = !inDoubleQuote;
                }

                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            if (depth == 0 && ch == value)
            {
                return index;
            }

            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth = Math.Max(0, depth - 1);
            }
        }

        return -1;
    }

    private static bool ShouldUseStructuredReverse(string sql)
    {
        // SQL that mentions a zendeto-qualified name skips the metadata-driven renderers guarded by
        // this check.
        return !ContainsZendetoNamespaceReference(sql);
    }

    /// <summary>
    /// Needs select details, at least one projection, and either a base relation or a function
    /// source; otherwise it returns false without rendering.
    /// </summary>
    private static bool TryRenderSelectPipeline(SqlDialectStatementMetadata metadata, out string rendered)
    {
        rendered = "";
        if (metadata.SelectDetails is null ||
            (metadata.SelectBaseRelation is null && metadata.SelectDetails.FunctionSource is null) ||
            metadata.SelectProjections.Count == 0)
        {
            return false;
        }

        rendered = RenderSelectPipeline(metadata);
        return true;
    }

    /// <summary>
    /// CTEs render first inside "with { ... }", each as "name =" followed by its own pipeline,
    /// which is rendered recursively and indented four spaces. A function source then adds a using
    /// line for its schema, before the core steps.
    /// </summary>
    private static string RenderSelectPipeline(SqlDialectStatementMetadata metadata)
    {
        var details = metadata.SelectDetails!;
        var cteClauses = new List<string>();
        if (details.CommonTableExpressions.Count > 0)
        {
            cteClauses.Add("with {");
            foreach (var cte in details.CommonTableExpressions)
            {
                cteClauses.Add("  " + cte.Name + " =");
                cteClauses.AddRange(RenderSelectPipeline(cte.Query).Split('\n').Select(line => "    " + line));
            }

            cteClauses.Add("}");
        }

        if (details.FunctionSource is { } functionSource)
        {
            var usingClause = RoutineCallQualifier(functionSource);
            if (!string.IsNullOrWhiteSpace(usingClause))
            {
                cteClauses.Add("using " + usingClause);
            }
        }

        cteClauses.AddRange(RenderSelectCore(metadata));
        return string.Join("\n", cteClauses);
    }

    /// <summary>
    /// Emits steps in a fixed order whatever the SQL clause order: source, JSON table apply, ROWS
    /// FROM applies, lateral subquery applies, joins, where, group or select, distinctOn, orderBy,
    /// limit, offset.
    /// </summary>
    private static IReadOnlyList<string> RenderSelectCore(SqlDialectStatementMetadata metadata)
    {
        var details = metadata.SelectDetails!;
        // The source is the base relation key, else the function call under its short name, else
        // empty text.
        var queryExpression = metadata.SelectBaseRelation?.Key ?? (details.FunctionSource is { } reverseCall ? RenderRoutineCallAsQuerySource(reverseCall) : "");
        // The base alias is attached only when joins or applies exist; in the no-join case
        // SelectAliasesToStrip removes that alias from expressions instead.
        if (metadata.SelectBaseRelation is not null && !string.IsNullOrWhiteSpace(details.BaseAlias))
        {
            if (details.Joins.Count > 0 ||
                details.RowsFromJoins?.Count > 0 ||
                details.LateralSubqueryJoins?.Count > 0)
            {
                queryExpression = queryExpression + ".as(" + details.BaseAlias + ")";
            }
        }

        var aliasesToStrip = SelectAliasesToStrip(metadata).ToArray();
        var steps = new List<string> { queryExpression };
        // The JSON table apply is added only when an alias for it was recorded.
        if (metadata.JsonTable is { } jsonTable &&
            !string.IsNullOrWhiteSpace(details.JsonTableAlias))
        {
            var context = NormalizeSqlExpression(jsonTable.Context, aliasesToStrip);
            var column = $"{jsonTable.ColumnName} -> {JsonTableDescriptorAccessor(jsonTable)}";
            steps.Add("  .crossApply(");
            steps.Add($"    jsonTable({context}, [{column}]).as({details.JsonTableAlias})");
            steps.Add("  )");
        }

        foreach (var join in details.RowsFromJoins ?? [])
        {
            steps.AddRange(RenderRowsFromApplyStep(join, aliasesToStrip));
        }

        foreach (var join in details.LateralSubqueryJoins ?? [])
        {
            steps.AddRange(RenderLateralSubqueryApplyStep(join));
        }

        foreach (var join in details.Joins)
        {
            steps.Add(RenderJoinStep(join, aliasesToStrip));
        }

        if (!string.IsNullOrWhiteSpace(details.WherePredicate))
        {
            steps.Add("  .where(" + NormalizeSqlExpression(details.WherePredicate, aliasesToStrip) + ")");
        }

        // With GROUP BY the projections go into the group block; without it, a select step lists
        // the non-star projections. A star-only select over a function source renders select(*),
        // while a star-only select over a relation adds no step, leaving only the source line.
        if (details.GroupBy.Count > 0)
        {
            steps.AddRange(RenderGroupStep(metadata, aliasesToStrip));
        }
        else if (metadata.SelectProjections.Any(projection => !projection.IsStar))
        {
            steps.AddRange(RenderSelectStep(metadata.SelectProjections, aliasesToStrip));
        }
        else if (details.FunctionSource is not null)
        {
            if (metadata.SelectProjections.Any(projection => projection.IsStar))
            {
                steps.Add("  .select(*)");
            }
        }

        if (metadata.SelectDistinctOn.Count > 0)
        {
            var distinctOnItems = metadata.SelectDistinctOn
                .Select(expression => NormalizeSqlExpression(expression.ExpressionText, aliasesToStrip))
                .Where(expression => !string.IsNullOrWhiteSpace(expression))
                .ToArray();
            if (distinctOnItems.Length > 0)
            {
                steps.Add("  .distinctOn(" + string.Join(", ", distinctOnItems) + ")");
            }
        }

        if (metadata.SelectOrderBy.Count > 0)
        {
            var orderItems = metadata.SelectOrderBy.Select(ordering =>
                NormalizeSqlExpression(ordering.ExpressionText, aliasesToStrip) + "." + (ordering.Descending ? "desc" : "asc")).ToArray();
            steps.Add("  .orderBy(" + string.Join(", ", orderItems) + ")");
        }

        if (!string.IsNullOrWhiteSpace(details.Limit))
        {
            steps.Add("  .limit(" + NormalizeSqlExpression(details.Limit, aliasesToStrip) + ")");
        }

        if (!string.IsNullOrWhiteSpace(details.Offset))
        {
            steps.Add("  .offset(" + NormalizeSqlExpression(details.Offset, aliasesToStrip) + ")");
        }

        return steps;
    }

    /// <summary>
    /// Kinds other than LEFT, RIGHT, FULL and CROSS, compared case-sensitively, render as
    /// innerJoin. CROSS omits the on part; the others render "source on predicate", e.g. "
    /// .leftJoin(customers.as(c) on c.id == o.customer_id)".
    /// </summary>
    private static string RenderJoinStep(SqlDialectJoin join, IReadOnlyList<string> aliasesToStrip)
    {
        var method = join.Kind switch
        {
            "LEFT" => "leftJoin",
            "RIGHT" => "rightJoin",
            "FULL" => "fullJoin",
            "CROSS" => "crossJoin",
            _ => "innerJoin",
        };

        var source = join.Source.Key;
        if (!string.IsNullOrWhiteSpace(join.Alias))
        {
            source = source + ".as(" + join.Alias + ")";
        }

        return join.Kind == "CROSS"
            ? $"  .{method}({source})"
            : $"  .{method}({source} on {NormalizeSqlExpression(join.Predicate, aliasesToStrip)})";
    }

    /// <summary>
    /// The alias comes from the join, then from its source, and defaults to rf when neither has
    /// one.
    /// </summary>
    private static IReadOnlyList<string> RenderRowsFromApplyStep(SqlDialectRowsFromJoin join, IReadOnlyList<string> aliasesToStrip)
    {
        var alias = join.Alias ?? join.Source.Alias ?? "rf";
        return
        [
            "  .crossApply(",
            $"    rowsFromWithOrdinality({RenderRoutineCall(join.Source.FunctionCall, aliasesToStrip)}).as({alias})",
            "  )"
        ];
    }

    /// <summary>
    /// The subquery pipeline is nested in "(" ... ").as(alias)" inside a crossApply and indented
    /// six spaces.
    /// </summary>
    private static IReadOnlyList<string> RenderLateralSubqueryApplyStep(SqlDialectLateralSubqueryJoin join)
    {
        var lines = new List<string>
        {
            "  .crossApply(",
            "    ("
        };
        lines.AddRange(RenderSelectPipeline(join.Query).Split('\n').Select(line => "      " + line));
        lines.Add("    ).as(" + join.Alias + ")");
        lines.Add("  )");
        return lines;
    }

    /// <summary>
    /// Projections whose normalized expression equals a GROUP BY expression, ignoring case, are
    /// left out of aggregate, since by() already yields them. Example: "select dept, count(*) as n
    /// from emp group by dept" gives by(dept) and aggregate(count(*) -&gt; n), because count(*)
    /// would otherwise be named count.
    /// </summary>
    private static IReadOnlyList<string> RenderGroupStep(SqlDialectStatementMetadata metadata, IReadOnlyList<string> aliasesToStrip)
    {
        var details = metadata.SelectDetails!;
        var groupByExpressions = details.GroupBy.Select(expression => NormalizeSqlExpression(expression, aliasesToStrip)).ToArray();
        var groupBySet = groupByExpressions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var aggregateItems = metadata.SelectProjections
            .Where(projection => !projection.IsStar)
            .Select(projection => new { Projection = projection, Expression = NormalizeSqlExpression(projection.ValueText, aliasesToStrip) })
            .Where(item => !groupBySet.Contains(item.Expression))
            .Select(item => RenderProjection(item.Projection, aliasesToStrip))
            .ToArray();

        var lines = new List<string>
        {
            "  .group {",
            "    by(" + string.Join(", ", groupByExpressions) + ")"
        };

        // aggregate is omitted when every projection is a grouping key; having follows when a
        // predicate exists.
        if (aggregateItems.Length > 0)
        {
            lines.Add("    aggregate(");
            for (var index = 0; index < aggregateItems.Length; index++)
            {
                var suffix = index == aggregateItems.Length - 1 ? "" : ",";
                lines.Add("      " + aggregateItems[index] + suffix);
            }

            lines.Add("    )");
        }

        if (!string.IsNullOrWhiteSpace(details.HavingPredicate))
        {
            lines.Add("    having(" + NormalizeSqlExpression(details.HavingPredicate, aliasesToStrip) + ")");
        }

        lines.Add("  }");
        return lines;
    }

    /// <summary>
    /// A single item stays on one line; several go one per line with commas after all but the last.
    /// The caller reaches this only when at least one non-star projection exists.
    /// </summary>
    private static IReadOnlyList<string> RenderSelectStep(IReadOnlyList<SqlDialectSelectProjection> projections, IReadOnlyList<string> aliasesToStrip)
    {
        var items = projections
            .Where(projection => !projection.IsStar)
            .Select(projection => RenderProjection(projection, aliasesToStrip))
            .ToArray();

        if (items.Length == 1)
        {
            return ["  .select(" + items[0] + ")"];
        }

        var lines = new List<string>
        {
            "  .select("
        };
        for (var index = 0; index < items.Length; index++)
        {
            var suffix = index == items.Length - 1 ? "" : ",";
            lines.Add("    " + items[index] + suffix);
        }

        lines.Add("  )");
        return lines;
    }

    /// <summary>
    /// Handles "SELECT f(args) [AS name]" with no base relation and exactly one projection that is
    /// a call. For a call with schema app, name now_utc and alias ts, it yields using app,
    /// "now_utc()" and "  .select(now_utc -&gt; ts)".
    /// </summary>
    private static bool TryRenderScalarFunctionSelect(SqlDialectStatementMetadata metadata, out string rendered)
    {
        rendered = "";
        if (metadata.SelectBaseRelation is not null || metadata.SelectProjections.Count != 1)
        {
            return false;
        }

        var projection = metadata.SelectProjections[0];
        if (projection.Invocation is not { } invocation)
        {
            return false;
        }

        var call = invocation.Call;
        var functionName = call.Name.Name;
        var selectItem = string.IsNullOrWhiteSpace(projection.Name) || projection.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase)
            ? functionName
            : functionName + " -> " + projection.Name;

        var lines = new List<string>();
        var usingClause = RoutineCallQualifier(call);
        if (!string.IsNullOrWhiteSpace(usingClause))
        {
            lines.Add("using " + usingClause);
        }

        lines.Add(RenderRoutineCallAsQuerySource(call) + "\n  .select(" + selectItem + ")");
        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Writes Name.Key with normalized arguments, while RenderRoutineCallAsQuerySource writes
    /// Name.Name, and its callers emit the schema as a separate using line.
    /// </summary>
    private static string RenderRoutineCall(SqlDialectRoutineCall call, IReadOnlyList<string>? aliasesToStrip = null)
    {
        return call.Name.Key + "(" + string.Join(", ", call.Arguments.Select(argument => NormalizeSqlExpression(argument, aliasesToStrip ?? Array.Empty<string>()))) + ")";
    }

    private static string RenderRoutineCallAsQuerySource(SqlDialectRoutineCall call)
    {
        return call.Name.Name + "(" + string.Join(", ", call.Arguments.Select(argument => NormalizeSqlExpression(argument, Array.Empty<string>()))) + ")";
    }

    private static string RoutineCallQualifier(SqlDialectRoutineCall call)
    {
        return call.Name.Schema;
    }

    /// <summary>
    /// An explicit name is kept as "-&gt; name" only when it differs from the name
    /// InferZendetoProjectionName gives the expression. So "o.total AS total" renders without the
    /// alias, while "price * qty AS amount" renders "price * qty -&gt; amount".
    /// </summary>
    private static string RenderProjection(SqlDialectSelectProjection projection, IReadOnlyList<string> aliasesToStrip)
    {
        var normalizedValue = NormalizeSqlExpression(projection.ValueText, aliasesToStrip);
        var inferredName = InferZendetoProjectionName(normalizedValue);
        if (string.IsNullOrWhiteSpace(projection.Name) || projection.Name.Equals(inferredName, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedValue;
        }

        return normalizedValue + " -> " + projection.Name;
    }

    private static IEnumerable<string> SelectAliasesToStrip(SqlDialectStatementMetadata metadata)
    {
        // The base alias is stripped only when there are no joins or applies, because with them
        // the qualifier is needed to tell the sides apart.
        if (!string.IsNullOrWhiteSpace(metadata.SelectDetails?.BaseAlias) &&
            metadata.SelectDetails is { Joins.Count: 0, RowsFromJoins: null or [], LateralSubqueryJoins: null or [] })
        {
            yield return metadata.SelectDetails.BaseAlias;
        }

        // Whenever there is a base relation, its key and its plain name are candidates to strip,
        // even when joins are present.
        if (metadata.SelectBaseRelation is not null)
        {
            yield return metadata.SelectBaseRelation.Key;
            yield return metadata.SelectBaseRelation.Name;
        }
    }

    /// <summary>
    /// Column types map, ignoring case, to asInt for the integer names listed, asBool for the
    /// boolean names, and asText for anything else, such as numeric or varchar(20). The quoted
    /// column path is unwrapped, so path '$.id' with type int gives $.id.asInt.
    /// </summary>
    private static string JsonTableDescriptorAccessor(SqlDialectJsonTableSource jsonTable)
    {
        var path = StripSqlStringLiteral(jsonTable.ColumnPath);
        var accessor = jsonTable.ColumnType.Trim().ToUpperInvariant() switch
        {
            "INTEGER" or "INT" or "INT4" or "INT8" or "INT2" or "BIGINT" or "SMALLINT" => "asInt",
            "BOOLEAN" or "BOOL" => "asBool",
            _ => "asText"
        };

        return path + "." + accessor;
    }

    /// <summary>
    /// Identifiers are unquoted before aliases are stripped, so "o".total can lose its o. prefix.
    /// Aliases are stripped longest first: with aliases app.orders and orders, app.orders.id
    /// becomes id, where the shorter one first would leave app.id.
    /// </summary>
    private static string NormalizeSqlExpression(string expression, IReadOnlyList<string> aliasesToStrip)
    {
        var normalized = expression.Trim();
        normalized = UnquoteSqlIdentifiers(normalized);
        foreach (var alias in aliasesToStrip.Where(alias => !string.IsNullOrWhiteSpace(alias)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(alias => alias.Length))
        {
            normalized = ReplaceOutsideSingleQuotes(normalized, alias + ".", "");
        }

        // The ->> rewrite runs before '=' is normalized. The first ->> takes the name or call
        // before it and the literal or name after it, so "a->>'k' = 'x'" compares jsonText(a, 'k').
        normalized = NormalizeJsonTextAccessor(normalized);
        // Literal keywords are uppercased only as whole words outside string literals, so is_null
        // and nullable are left alone.
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "true", "TRUE");
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "false", "FALSE");
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "null", "NULL");
        normalized = NormalizeSqlEqualityOperators(normalized);
        normalized = NormalizeSqlAggregateFilterSyntax(normalized);
        return normalized.Trim();
    }

    /// <summary>
    /// "count(*) filter (where x &gt; 0)" becomes "count(*).filter(x &gt; 0)". This runs after the
    /// '=' rewrite, so a predicate such as x = 1 arrives as x == 1. Only the first top-level FILTER
    /// is considered, and the text before it must be a single call.
    /// </summary>
    private static string NormalizeSqlAggregateFilterSyntax(string expression)
    {
        if (!TrySplitTopLevelKeywordSequence(expression, ["filter"], out var function, out var filterClause) ||
            !LooksLikeFunctionCall(function) ||
            !TryParseFilterWhereClause(filterClause, out var predicate))
        {
            return expression;
        }

        return function.Trim() + ".filter(" + predicate.Trim() + ")";
    }

    /// <summary>
    /// Rewrites only the first "-&gt;&gt;" outside literals; the text around the rewritten operands
    /// is kept as is.
    /// </summary>
    private static string NormalizeJsonTextAccessor(string expression)
    {
        var index = IndexOfOutsideSingleQuotes(expression, "->>");
        if (index < 0)
        {
            return expression;
        }

        var start = expression[..index].TrimEnd().Length;
        var depth = 0;
        // Moving left, ')' raises the depth and '(' lowers it, so a call such as f(x) before "->>"
        // is consumed whole, giving the operand f(x).data in "f(x).data->>'id'".
        while (start > 0 && (depth > 0 || IsSqlIdentifierPart(expression[start - 1]) || expression[start - 1] is '.' or ')'))
        {
            start--;
            depth += expression[start] == ')' ? 1 : expression[start] == '(' ? -1 : 0;
        }

        var end = SkipSqlWhitespace(expression, index + "->>".Length);
        var inQuote = false;
        // inQuote flips on each quote, so spaces inside a quoted key are kept within the right
        // operand.
        while (end < expression.Length && (inQuote || IsSqlIdentifierPart(expression[end]) || expression[end] == '\''))
        {
            inQuote ^= expression[end] == '\'';
            end++;
        }

        var left = expression[start..index].Trim();
        var right = expression[(index + "->>".Length)..end].Trim();
        // If either operand is empty, as with "->>" at the start of the text, the expression is
        // returned unchanged.
        if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right))
        {
            return $"{expression[..start]}jsonText({left}, {right}){expression[end..]}";
        }

        return expression;
    }

    /// <summary>
    /// Outside literals "&lt;&gt;" becomes "!=" and a lone '=' becomes "=="; an '=' next to '!',
    /// '&lt;', '&gt;' or another '=' is kept. So "a &gt;= 1" and "a == 1" stay, "a = 1" becomes "a
    /// == 1", and a second pass changes nothing.
    /// </summary>
    private static string NormalizeSqlEqualityOperators(string expression)
    {
        var builder = new StringBuilder(expression.Length);
        var inSingleQuote = false;
        for (var index = 0; index < expression.Length; index++)
        {
            var ch = expression[index];
            if (ch == '\'')
            {
                builder.Append(ch);
                if (inSingleQuote && index + 1 < expression.Length && expression[index + 1] == '\'')
                {
                    builder.Append(expression[index + 1]);
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (!inSingleQuote && ch == '<' && index + 1 < expression.Length && expression[index + 1] == '>')
            {
                builder.Append("!=");
                index++;
                continue;
            }

            if (!inSingleQuote && ch == '=')
            {
                var previous = index > 0 ? expression[index - 1] : '\0';
                var next = index + 1 < expression.Length ? expression[index + 1] : '\0';
                if (previous is not '!' and not '<' and not '=' and not '>' && next != '=')
                {
                    builder.Append("==");
                    continue;
                }
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Drops the double quotes around identifiers outside string literals and turns a doubled quote
    /// inside into one. For example, "a""b" becomes a"b, and an unterminated quoted identifier
    /// copies the rest of the text without its quote.
    /// </summary>
    private static string UnquoteSqlIdentifiers(string expression)
    {
        var builder = new StringBuilder(expression.Length);
        var inSingleQuote = false;
        for (var index = 0; index < expression.Length; index++)
        {
            var ch = expression[index];
            if (ch == '\'')
            {
                builder.Append(ch);
                if (inSingleQuote && index + 1 < expression.Length && expression[index + 1] == '\'')
                {
                    builder.Append(expression[index + 1]);
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (!inSingleQuote && ch == '"')
            {
                index++;
                while (index < expression.Length)
                {
                    if (expression[index] == '"')
                    {
                        if (index + 1 < expression.Length && expression[index + 1] == '"')
                        {
                            builder.Append('"');
                            index += 2;
                            continue;
                        }

                        break;
                    }

                    builder.Append(expression[index]);
                    index++;
                }

                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Case-insensitive whole-word replacement: both neighbours must be non-identifier characters
    /// or the text edge.
    /// </summary>
    private static string ReplaceWordOutsideSingleQuotes(string text, string word, string replacement)
    {
        var builder = new StringBuilder(text.Length);
        var inSingleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\'')
            {
                builder.Append(ch);
                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    builder.Append(text[index + 1]);
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (!inSingleQuote &&
                index + word.Length <= text.Length &&
                text.AsSpan(index, word.Length).Equals(word, StringComparison.OrdinalIgnoreCase) &&
                (index == 0 || !IsSqlIdentifierPart(text[index - 1])) &&
                (index + word.Length == text.Length || !IsSqlIdentifierPart(text[index + word.Length])))
            {
                builder.Append(replacement);
                index += word.Length - 1;
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Case-insensitive replacement that checks only the left boundary, which suits prefixes ending
    /// in '.'. With "o." the text "o.id + foo.id" changes only the first, because in foo. the o
    /// follows an identifier character.
    /// </summary>
    private static string ReplaceOutsideSingleQuotes(string text, string oldValue, string newValue)
    {
        var builder = new StringBuilder(text.Length);
        var inSingleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\'')
            {
                builder.Append(ch);
                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    builder.Append(text[index + 1]);
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (!inSingleQuote &&
                index + oldValue.Length <= text.Length &&
                text.AsSpan(index, oldValue.Length).Equals(oldValue, StringComparison.OrdinalIgnoreCase) &&
                (index == 0 || !IsSqlIdentifierPart(text[index - 1])))
            {
                builder.Append(newValue);
                index += oldValue.Length - 1;
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Case-sensitive search for the first occurrence outside single-quoted literals; -1 when there
    /// is none.
    /// </summary>
    private static int IndexOfOutsideSingleQuotes(string text, string value)
    {
        var inSingleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\'')
            {
                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inSingleQuote = !inSingleQuote;
                }

                continue;
            }

            if (!inSingleQuote &&
                index + value.Length <= text.Length &&
                text.AsSpan(index, value.Length).Equals(value, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// 'it''s' becomes it's; text not wrapped in single quotes is returned trimmed.
    /// </summary>
    private static string StripSqlStringLiteral(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '\'' || trimmed[^1] != '\'')
        {
            return trimmed;
        }

        return trimmed[1..^1].Replace("''", "'");
    }

    /// <summary>
    /// Default output name of an expression: the text after its last dot, else the text before its
    /// first '(', else the whole text. So o.total gives total and count(*) gives count.
    /// </summary>
    private static string InferZendetoProjectionName(string expression)
    {
        var trimmed = expression.Trim();
        var lastDot = trimmed.LastIndexOf('.');
        if (lastDot >= 0 && lastDot + 1 < trimmed.Length)
        {
            return trimmed[(lastDot + 1)..];
        }

        var openParen = trimmed.IndexOf('(');
        return openParen > 0 ? trimmed[..openParen] : trimmed;
    }

    /// <summary>
    /// Matches "zendeto." in any letter case when it starts the text or follows a non-identifier
    /// character, so myzendeto.x does not count. Quotes are not tracked, so an occurrence inside a
    /// string literal also counts.
    /// </summary>
    private static bool ContainsZendetoNamespaceReference(string sql)
    {
        const string needle = "zendeto.";
        for (var index = sql.IndexOf(needle, StringComparison.OrdinalIgnoreCase); index >= 0; index = sql.IndexOf(needle, index + needle.Length, StringComparison.OrdinalIgnoreCase))
        {
            if (index == 0 || !IsSqlIdentifierPart(sql[index - 1]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters, and '$' is included so that positional
    /// parameters such as $1 read as one token.
    /// </summary>
    private static bool IsSqlIdentifierPart(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_' || value == '$';
    }

    /// <summary>
    /// Trims the SQL and strips trailing semicolons, then encodes it as UTF-8 base64 behind the
    /// "rawSql64 " marker, so the text travels without escaping.
    /// </summary>
    private static string RawSql(string sql)
    {
        return "rawSql64 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sql.Trim().TrimEnd(';').Trim()));
    }
}
