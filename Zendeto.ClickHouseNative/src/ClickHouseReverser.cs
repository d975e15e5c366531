/*
 * Turns ClickHouse SQL back into an indented pipeline text: a source line followed by steps such
 * as .where, .select, .group, .orderBy and .limit. Render sends each parsed statement through
 * RenderStatement, which tries renderers in a fixed order and takes the first that succeeds:
 * recursive CTE, union all, a distinct-on shortcut, the metadata-driven select pipeline, views,
 * scalar function selects, jsonTable and rows-from shortcuts, table statements and routine calls,
 * then a base64 raw-SQL line. TryRenderClickHouseNativeSelect is a separate entry point that works
 * on raw select text alone, cutting clauses off its end. Both paths share scanners that find
 * keywords, commas and whitespace only outside quotes and parentheses. Every expression passes
 * through NormalizeSqlExpression before output, and no state is kept between calls.
 */
using System.Text;
using System.Text.Json;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// The type has no fields, and every method except Render is static, so one instance can be reused
/// freely.
/// </summary>
internal sealed class ClickHouseReverser
{
    /// <summary>
    /// Statements are rendered one at a time and joined with a blank line, so an empty statement
    /// list gives an empty string, and a statement that falls back to raw SQL does not change how
    /// the others render.
    /// </summary>
    public string Render(SqlDialectParseResult parsed)
    {
        return string.Join("\n\n", parsed.Statements.Select(RenderStatement));
    }

    /// <summary>
    /// Works on the raw text without the parser. The text is cut at the first top-level "from", and
    /// clauses are then removed from the end of the source part, last SQL clause first, so each cut
    /// leaves the earlier clauses in tail. It returns false, with rendered empty, when the text is
    /// not a select with a from, the projection list is blank, a top-level group by is present, or
    /// what remains of the source is not a single relation with an optional alias.
    /// </summary>
    public static bool TryRenderClickHouseNativeSelect(string sql, out string rendered)
    {
        rendered = "";
        // Trailing semicolons and surrounding whitespace are removed first, so "select a from t;"
        // is handled. The prefix test then needs "select" followed by a literal space.
        var trimmed = sql.Trim().TrimEnd(';').Trim();
        if (!trimmed.StartsWith("select ", StringComparison.OrdinalIgnoreCase)
            || !TrySplitTopLevelKeywordSequence(trimmed, new[] { "from" }, out var selectList, out var sourceList))
        {
            return false;
        }

        // selectList holds everything before the from, starting with the select keyword. Slicing
        // off those six characters leaves the projection list, e.g. "a, b" from "select a, b".
        var projections = selectList["select".Length..].Trim();
        if (string.IsNullOrWhiteSpace(projections))
        {
            return false;
        }

        var tail = sourceList.Trim();
        // These takes must stay in this order. Each one cuts at the first top-level match of its
        // keywords and keeps the text before it, so a later SQL clause must be removed before an
        // earlier one. For "t where x = 1 order by x limit 5 format JSON", format gets "JSON",
        // limit gets "5", order by gets "x" and where gets "x = 1", leaving tail as "t". An absent
        // clause yields null and leaves tail unchanged.
        var format = TakeTrailingClause(ref tail, new[] { "format" });
        var settings = TakeTrailingClause(ref tail, new[] { "settings" });
        var limit = TakeTrailingClause(ref tail, new[] { "limit" });
        var orderBy = TakeTrailingClause(ref tail, new[] { "order", "by" });
        // Grouping is not one of these clauses, so a grouped select falls back to the caller.
        if (TrySplitTopLevelKeywordSequence(tail, new[] { "group", "by" }, out _, out _))
        {
            return false;
        }

        // prewhere comes before where in SQL, so where is removed first. Array joins and sample
        // sit between the relation and prewhere, and sample comes before array join, so they are
        // taken after both, in that reverse order.
        var predicate = TakeTrailingClause(ref tail, new[] { "where" });
        var prewhere = TakeTrailingClause(ref tail, new[] { "prewhere" });
        var arrayJoins = TakeArrayJoinClauses(ref tail);
        var sample = TakeSampleClause(ref tail);
        // Only "t", "t a" and "t as a" pass. A join or any extra word leaves a shape the relation
        // reader rejects, and the native path ends.
        if (!TryParseRelationReference(tail, out var source))
        {
            return false;
        }

        // For "db.events e", shortSourceName is "events" and the schema computed below is "db",
        // which becomes a "using db" header followed by a blank line.
        var shortSourceName = ReverseShortRelationName(NormalizeSqlName(source.Name));
        // Both the alias and the short name are stripped from expressions, so "e.id" and
        // "events.id" both render as "id". NormalizeSqlExpression orders aliases by length, so the
        // order they are added in does not matter.
        var aliasesToStrip = new List<string>();
        if (!string.IsNullOrWhiteSpace(source.Alias))
        {
            aliasesToStrip.Add(NormalizeSqlName(source.Alias));
        }

        aliasesToStrip.Add(shortSourceName);

        var lines = new List<string>();
        var schema = SqlSchemaQualifier(NormalizeSqlName(source.Name));
        if (!string.IsNullOrWhiteSpace(schema))
        {
            lines.Add("using " + schema);
            lines.Add("");
        }

        // The first pipeline line is the bare relation name. Every step after it is indented two
        // spaces and starts with a dot.
        lines.Add(shortSourceName);
        if (!string.IsNullOrWhiteSpace(sample))
        {
            lines.Add("  .sample(" + NormalizeSqlExpression(sample, aliasesToStrip) + ")");
        }

        // Each entry is already rendered, e.g. "arrayJoin(tags -> tag)", and they arrive in source
        // order.
        foreach (var arrayJoin in arrayJoins)
        {
            lines.Add("  ." + arrayJoin);
        }

        if (!string.IsNullOrWhiteSpace(prewhere))
        {
            lines.Add("  .prewhere(" + NormalizeSqlExpression(prewhere, aliasesToStrip) + ")");
        }

        // A where clause of the form "x in (select ...)" becomes an inner-join step instead of a
        // .where step. The out value is non-null exactly when the method returns true, so the two
        // checks below agree.
        var renderedInSubquery = TryParseSimpleInSubqueryPredicate(predicate, aliasesToStrip, out var inSubqueryPredicate);
        if (inSubqueryPredicate is not null)
        {
            lines.AddRange(RenderSimpleInSubqueryJoinStep(inSubqueryPredicate));
        }

        if (!string.IsNullOrWhiteSpace(predicate) && !renderedInSubquery)
        {
            lines.Add("  .where(" + NormalizeSqlExpression(predicate, aliasesToStrip) + ")");
        }

        lines.AddRange(RenderSelectProjectionStep(projections, aliasesToStrip));
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            // Each term is split on top-level whitespace. A trailing "nulls first" or "nulls last"
            // is dropped, then "desc" or "asc" becomes a suffix, and a term without one gets
            // ".asc". E.g. "ts DESC NULLS LAST, id" renders as "ts.desc, id.asc".
            var orderings = SplitTopLevel(orderBy, ',')
                .Select(expression =>
                {
                    var parts = SplitTopLevelWhitespace(expression);
                    if (parts.Count >= 2
                        && parts[^2].Equals("nulls", StringComparison.OrdinalIgnoreCase)
                        && (parts[^1].Equals("first", StringComparison.OrdinalIgnoreCase)
                            || parts[^1].Equals("last", StringComparison.OrdinalIgnoreCase)))
                    {
                        parts = parts.Take(parts.Count - 2).ToArray();
                    }

                    // Count must exceed one, so a term that is only the word desc is kept as an
                    // expression and rendered "desc.asc".
                    if (parts.Count > 1 && parts[^1].Equals("desc", StringComparison.OrdinalIgnoreCase))
                    {
                        var expressionText = string.Join(" ", parts.Take(parts.Count - 1));
                        return NormalizeSqlExpression(expressionText, aliasesToStrip) + ".desc";
                    }

                    if (parts.Count > 1 && parts[^1].Equals("asc", StringComparison.OrdinalIgnoreCase))
                    {
                        var expressionText = string.Join(" ", parts.Take(parts.Count - 1));
                        return NormalizeSqlExpression(expressionText, aliasesToStrip) + ".asc";
                    }

                    return NormalizeSqlExpression(string.Join(" ", parts), aliasesToStrip) + ".asc";
                })
                .Where(item => item.Length > 0)
                .ToArray();
            if (orderings.Length > 0)
            {
                lines.Add("  .orderBy(" + string.Join(", ", orderings) + ")");
            }
        }

        if (!string.IsNullOrWhiteSpace(limit))
        {
            // "limit 3 by user_id" splits at "by" into the count "3" and the key list "user_id",
            // giving ".limitBy(3, user_id)". A plain "limit 10" gives ".limit(10)".
            if (TrySplitTopLevelKeywordSequence(limit, new[] { "by" }, out var limitValue, out var limitByList))
            {
                var keys = SplitTopLevel(limitByList, ',')
                    .Select(key => NormalizeSqlExpression(key, aliasesToStrip))
                    .ToArray();
                lines.Add($"  .limitBy({NormalizeSqlExpression(limitValue, aliasesToStrip)}, {string.Join(", ", keys)})");
            }
            else
            {
                lines.Add("  .limit(" + NormalizeSqlExpression(limit, aliasesToStrip) + ")");
            }
        }

        if (!string.IsNullOrWhiteSpace(settings))
        {
            // Settings are split on top-level commas. "max_threads = 4, use_uncompressed_cache =
            // 0" becomes ".settings(max_threads = 4, use_uncompressed_cache = 0)": the name and
            // value are normalized apart and the "=" is written back, so it never becomes "==".
            var assignments = SplitTopLevel(settings, ',')
                .Select(RenderSettingAssignment)
                .Where(item => item.Length > 0)
                .ToArray();
            if (assignments.Length > 0)
            {
                lines.Add("  .settings(" + string.Join(", ", assignments) + ")");
            }
        }

        if (!string.IsNullOrWhiteSpace(format))
        {
            // The format name goes through name normalization, so a quoted name loses its quotes.
            lines.Add("  .format(" + NormalizeSqlName(format) + ")");
        }

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// On a match, sql is narrowed to the trimmed text before the keywords and the trimmed text
    /// after them is returned. With no match, or with nothing on either side of it, sql is left as
    /// it was and null comes back.
    /// </summary>
    private static string? TakeTrailingClause(ref string sql, IReadOnlyList<string> keywords)
    {
        if (!TrySplitTopLevelKeywordSequence(sql, keywords, out var before, out var after))
        {
            return null;
        }

        sql = before.Trim();
        return after.Trim();
    }

    /// <summary>
    /// Same contract as TakeTrailingClause for the single keyword "sample": the sample expression
    /// is returned and sql keeps the relation before it.
    /// </summary>
    private static string? TakeSampleClause(ref string sql)
    {
        if (!TrySplitTopLevelKeywordSequence(sql, new[] { "sample" }, out var before, out var after))
        {
            return null;
        }

        sql = before.Trim();
        return after.Trim();
    }

    /// <summary>
    /// Removes every top-level array join from the end of sql and returns them rendered, in source
    /// order; the left form is searched first, each time at its last occurrence. For "t array join
    /// a left array join b array join c", the first loop finds "left array join" with argument "b
    /// array join c". The recursive call peels "arrayJoin(c)" from that argument, and
    /// "leftArrayJoin(b)" is put in front of it. The second loop then takes "arrayJoin(a)", giving
    /// arrayJoin(a), leftArrayJoin(b), arrayJoin(c) and leaving sql as "t".
    /// </summary>
    private static IReadOnlyList<string> TakeArrayJoinClauses(ref string sql)
    {
        var clauses = new List<string>();
        while (TrySplitLastTopLevelKeywordSequence(sql, new[] { "left", "array", "join" }, out var before, out var after))
        {
            // Clauses are peeled from the end, so inserting at index 0 keeps them in source order;
            // plain array joins after the last left one are peeled from its argument first.
            clauses.InsertRange(0, TakeArrayJoinClauses(ref after));
            // after was narrowed by the recursive call to the text between this keyword group and
            // the next plain array join, so only that argument is rendered here.
            clauses.Insert(0, "leftArrayJoin(" + RenderArrayJoinExpression(after) + ")");
            sql = before.Trim();
        }

        // Once no left form remains, a plain "array join" match can no longer be the tail of "left
        // array join", so this loop sees only plain ones.
        while (TrySplitLastTopLevelKeywordSequence(sql, new[] { "array", "join" }, out var before, out var after))
        {
            clauses.Insert(0, "arrayJoin(" + RenderArrayJoinExpression(after) + ")");
            sql = before.Trim();
        }

        return clauses;
    }

    /// <summary>
    /// "tags as tag" renders as "tags -&gt; tag". No relation aliases are stripped here, so a
    /// qualified column keeps its prefix.
    /// </summary>
    private static string RenderArrayJoinExpression(string clause)
    {
        if (TrySplitTopLevelKeywordSequence(clause, new[] { "as" }, out var expression, out var alias))
        {
            return NormalizeSqlExpression(expression, Array.Empty<string>()) + " -> " + NormalizeSqlName(alias);
        }

        return NormalizeSqlExpression(clause, Array.Empty<string>());
    }

    /// <summary>
    /// Uses the same quote and depth tracking as TryFindTopLevelKeywordSequence, but the scan keeps
    /// going and records the last top-level match instead of the first. It returns false when there
    /// is no match or when either side of it is empty, e.g. for text that starts with the keywords.
    /// </summary>
    private static bool TrySplitLastTopLevelKeywordSequence(
        string sql,
        IReadOnlyList<string> keywords,
        out string before,
        out string after)
    {
        before = "";
        after = "";
        var match = -1;
        var matchEnd = -1;
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < sql.Length; index++)
        {
            var ch = sql[index];
            // A quote flips the quoted state. An escaped '' flips it twice, which leaves the state
            // as it was.
            if (ch == '\'' && !inDoubleQuote)
            {
                inSingleQuote = !inSingleQuote;
                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                inDoubleQuote = !inDoubleQuote;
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
                // Clamping keeps a stray closing parenthesis from driving depth negative and
                // hiding later top-level matches.
                depth = Math.Max(0, depth - 1);
                continue;
            }

            // Keyword matching checks identifier boundaries, so "my_array join" does not match
            // "array join", because "_" comes right before "array".
            if (depth == 0 && TryMatchKeywordSequenceAt(sql, index, keywords, out var end))
            {
                match = index;
                matchEnd = end;
            }
        }

        if (match < 0)
        {
            return false;
        }

        before = sql[..match].Trim();
        after = sql[matchEnd..].Trim();
        return before.Length > 0 && after.Length > 0;
    }

    /// <summary>
    /// Used only by the raw-text path. Projections split on top-level commas go into one
    /// ".select(...)" line, and a blank list produces no step at all.
    /// </summary>
    private static IReadOnlyList<string> RenderSelectProjectionStep(
        string projections,
        IReadOnlyList<string> aliasesToStrip)
    {
        var rendered = SplitTopLevel(projections, ',')
            .Select(projection => RenderSimpleProjection(projection, aliasesToStrip))
            .Where(item => item.Length > 0)
            .ToArray();
        return rendered.Length == 0
            ? Array.Empty<string>()
            : new[] { "  .select(" + string.Join(", ", rendered) + ")" };
    }

    /// <summary>
    /// Splits at the first top-level "as", so "cast(x as Int32) as y" skips the parenthesized "as"
    /// and renders "cast(x as Int32) -&gt; y".
    /// </summary>
    private static string RenderSimpleProjection(string projection, IReadOnlyList<string> aliasesToStrip)
    {
        if (TrySplitTopLevelKeywordSequence(projection, new[] { "as" }, out var expression, out var alias))
        {
            return NormalizeSqlExpression(expression, aliasesToStrip) + " -> " + NormalizeSqlName(alias);
        }

        return NormalizeSqlExpression(projection, aliasesToStrip);
    }

    /// <summary>
    /// Splits at the first top-level "=". Text without one is rendered as a plain expression, and
    /// values are normalized with no aliases.
    /// </summary>
    private static string RenderSettingAssignment(string setting)
    {
        if (!TrySplitTopLevelCharacter(setting, '=', out var name, out var value))
        {
            return NormalizeSqlExpression(setting, Array.Empty<string>());
        }

        return NormalizeSqlName(name) + " = " + NormalizeSqlExpression(value, Array.Empty<string>());
    }

    /// <summary>
    /// Branch order sets priority, and the first renderer that succeeds wins. The recursive-CTE and
    /// union-all renderers work on raw text and parse their parts again, so they run before the
    /// statement's own metadata is consulted.
    /// </summary>
    private static string RenderStatement(SqlDialectParsedStatement statement)
    {
        var sql = statement.RawText;
        if (TryRenderRecursiveCte(sql, out var recursive))
        {
            return recursive;
        }

        if (TryRenderUnionAllPipeline(sql, out var unionPipeline))
        {
            return unionPipeline;
        }

        // Structured reverse is skipped when the SQL references the zendeto namespace, so such
        // statements go to later branches or raw SQL. This branch renders only the relation,
        // projections, distinct-on and order, so a select with more takes the select pipeline.
        if (ShouldUseStructuredReverse(sql)
            && statement.Metadata.SelectDistinctOn.Count > 0
            && statement.Metadata.SelectDetails is null
                or { CommonTableExpressions.Count: 0, WherePredicate: null, GroupBy.Count: 0, Joins.Count: 0, Limit: null, Offset: null }
            && statement.Metadata.SelectBaseRelation is { } distinctOnRelation)
        {
            // The distinct-on shortcut uses only projection names. Star projections and unnamed
            // ones are dropped, and duplicates are removed case-insensitively, so "select a, A, b"
            // lists "a, b".
            var projectionColumns = statement.Metadata.SelectProjections
                .Where(projection => !projection.IsStar && !string.IsNullOrWhiteSpace(projection.Name))
                .Select(projection => projection.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A distinct-on item uses its Name when it has one and otherwise its expression text.
            // Blank entries are skipped.
            var distinctColumns = string.Join(", ", statement.Metadata.SelectDistinctOn
                .Select(expression => expression.Name ?? expression.ExpressionText)
                .Where(expression => !string.IsNullOrWhiteSpace(expression)));
            // With no named projection or no distinct-on text, the shortcut is abandoned and later
            // branches get the statement.
            if (projectionColumns.Length > 0 && !string.IsNullOrWhiteSpace(distinctColumns))
            {
                // Order items without a Name are dropped from this form. A named item "ts" with
                // descending order becomes "ts.desc".
                var orderColumns = string.Join(", ", statement.Metadata.SelectOrderBy
                    .Select(item => item.Name is { } name ? name + "." + (item.Descending ? "desc" : "asc") : "")
                    .Where(item => !string.IsNullOrWhiteSpace(item)));
                var lines = new List<string>
                {
                    distinctOnRelation.Key,
                    "  .select(" + string.Join(", ", projectionColumns) + ")",
                    "  .distinctOn(" + distinctColumns + ")"
                };
                if (!string.IsNullOrWhiteSpace(orderColumns))
                {
                    lines.Add("  .orderBy(" + orderColumns + ")");
                }

                return string.Join("\n", lines);
            }
        }

        // The general path. TryRenderSelectPipeline declines unless the statement has select
        // details, a base relation or function source, and at least one projection.
        if ((statement.NodeKind is "select_statement" or "with_statement")
            && TryRenderSelectPipeline(statement.Metadata, out var rendered))
        {
            return rendered;
        }

        if (ShouldUseStructuredReverse(sql)
            && statement.NodeKind == "create_view_statement"
            && statement.Metadata.DeclaredObject is { } view
            && TryRenderSelectPipeline(statement.Metadata, out var viewRendered))
        {
            // The view body is the rendered select pipeline, re-indented under a "view name ="
            // header.
            return RenderViewDefinition(view.Key, viewRendered);
        }

        // Reached only when the select pipeline declined, e.g. for a select with no from whose
        // single projection is a function call.
        if (statement.NodeKind == "select_statement"
            && TryRenderScalarFunctionSelect(statement.Metadata, out var scalarFunctionRendered))
        {
            return scalarFunctionRendered;
        }

        if (ShouldUseStructuredReverse(sql)
            && statement.Metadata.JsonTable is { } jsonTable)
        {
            // The jsonTable fields are inserted exactly as the metadata holds them, with no
            // normalization.
            return $"jsonTable({jsonTable.Context}, {jsonTable.Path}, {jsonTable.ColumnName}, {jsonTable.ColumnType}, {jsonTable.ColumnPath})\n  .select({jsonTable.ColumnName})";
        }

        if (ShouldUseStructuredReverse(sql)
            && statement.Metadata.RowsFrom is { WithOrdinality: true } rowsFrom)
        {
            var rowsFromCall = rowsFrom.FunctionCall;
            // Arguments are joined as given, and the selected columns in this form are "value,
            // ordinality".
            return $"rowsFromWithOrdinality({rowsFromCall.Name.Key}({string.Join(", ", rowsFromCall.Arguments)}))\n  .select(value, ordinality)";
        }

        if (ShouldUseStructuredReverse(sql)
            && statement.NodeKind == "create_materialized_view_statement")
        {
            var materializedView = statement.Metadata.DeclaredObject?.Key ?? "";
            return "materialized view " + materializedView + " =";
        }

        // Refresh and drop are rendered whatever namespace the SQL references, since they skip the
        // ShouldUseStructuredReverse check.
        if (statement.NodeKind == "refresh_materialized_view_statement"
            && statement.Metadata.DeclaredObject is { } refreshed)
        {
            return "refresh materialized view " + refreshed.Key;
        }

        if (statement.NodeKind == "drop_materialized_view_statement"
            && statement.Metadata.DeclaredObject is { } dropped)
        {
            return "drop materialized view " + dropped.Key;
        }

        if (statement.NodeKind == "create_table_statement")
        {
            var name = statement.Metadata.DeclaredObject?.Key ?? "";
            // Columns render as "[id: UInt64, name: String]", and a table with no columns as "[]".
            var columns = statement.Metadata.TableColumns.Count == 0
                ? "[]"
                : "[" + string.Join(", ", statement.Metadata.TableColumns.Select(column => column.Name + ": " + column.TypeName)) + "]";
            // A without-overlaps constraint adds a second line naming the key and period columns.
            return statement.Metadata.WithoutOverlaps is not { } withoutOverlaps ? $"table {name} {columns}"
                : $"table {name} {columns}\nconstraints {{ withoutOverlaps({withoutOverlaps.KeyColumn}, {withoutOverlaps.PeriodColumn}) }}";
        }

        if (statement.NodeKind == "call_statement" && statement.Metadata.RoutineCall is { } call)
        {
            return "call " + RenderRoutineCall(call);
        }

        // Anything no branch handled is kept verbatim, base64-encoded.
        return RawSql(sql);
    }

    /// <summary>
    /// Moves the leading "using" lines of a pipeline above the view header and indents the rest by
    /// two spaces. With view v, the lines "using db", "", "events", "  .select(x)" become "using
    /// db", "", "view v =", "  events", "    .select(x)". The blank separator after the using lines
    /// is skipped when reading the body and written back once.
    /// </summary>
    private static string RenderViewDefinition(string viewName, string pipeline)
    {
        var lines = pipeline.Split('\n').ToList();
        var usingLines = lines.TakeWhile(line => line.StartsWith("using ", StringComparison.Ordinal)).ToList();
        var body = lines.Skip(usingLines.Count).SkipWhile(line => line.Length == 0).ToArray();
        if (body.Length == 0)
        {
            return RawSql("");
        }

        var rendered = new List<string>();
        rendered.AddRange(usingLines);
        if (usingLines.Count > 0)
        {
            rendered.Add("");
        }

        rendered.Add("view " + viewName + " =");
        rendered.AddRange(body.Select(line => "  " + line));
        return string.Join("\n", rendered);
    }

    /// <summary>
    /// Names go through the full expression normalization with no aliases, which mostly strips
    /// quoting: a double-quoted or backquoted name comes out bare.
    /// </summary>
    private static string NormalizeSqlName(string name)
    {
        return NormalizeSqlExpression(name.Trim(), Array.Empty<string>()).Trim();
    }

    /// <summary>
    /// Keeps the last dot-separated segment, so "db.events" becomes "events". A name with no
    /// segments left after splitting comes back unchanged.
    /// </summary>
    private static string ReverseShortRelationName(string name)
    {
        return name
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(name);
    }

    /// <summary>
    /// Returns the second-to-last segment, so "db.events" gives "db" and "a.b.c" gives "b". A
    /// single segment gives an empty string, which callers treat as no using header.
    /// </summary>
    private static string SqlSchemaQualifier(string name)
    {
        var parts = name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2
            ? parts[^2]
            : "";
    }

    /// <summary>
    /// Splits at the first top-level "union all". Both sides must parse as exactly one statement
    /// and render as select pipelines, or false is returned. An order by on the right side is read
    /// by parsing the whole right text. It is then cut off that branch and rendered once after the
    /// unionAll block, so it orders the combined result.
    /// </summary>
    private static bool TryRenderUnionAllPipeline(string sql, out string rendered)
    {
        rendered = "";
        if (!TrySplitTopLevelKeywordSequence(sql, new[] { "union", "all" }, out var left, out var right))
        {
            return false;
        }

        var unionRight = right;
        IReadOnlyList<SqlDialectOrderItem> orderItems = Array.Empty<SqlDialectOrderItem>();
        if (TrySplitTopLevelKeywordSequence(right, new[] { "order", "by" }, out var selectPart, out var orderPart))
        {
            orderItems = ParseSingleStatement(right)?.Metadata.SelectOrderBy ?? Array.Empty<SqlDialectOrderItem>();
            unionRight = selectPart;
        }

        var leftStatement = ParseSingleStatement(left);
        var rightStatement = ParseSingleStatement(unionRight);
        if (leftStatement is null
            || rightStatement is null
            || !TryRenderSelectPipeline(leftStatement.Metadata, out var leftPipeline)
            || !TryRenderSelectPipeline(rightStatement.Metadata, out var rightPipeline))
        {
            return false;
        }

        // The right pipeline is nested inside ".unionAll(" with four spaces of indentation and
        // closed on its own line.
        var lines = leftPipeline.Split('\n').ToList();
        lines.Add("  .unionAll(");
        lines.AddRange(rightPipeline.Split('\n').Select(line => "    " + line));
        lines.Add("  )");
        if (orderItems.Count > 0)
        {
            var orderings = orderItems
                .Select(ordering => NormalizeSqlExpression(ordering.ExpressionText, Array.Empty<string>())
                    + "."
                    + (ordering.Descending ? "desc" : "asc"))
                .ToArray();
            lines.Add("  .orderBy(" + string.Join(", ", orderings) + ")");
        }

        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Handles "with recursive name [(cols)] as (anchor union all step) select ...". The header
    /// gives the name, body and outer select, and the body splits at its first top-level "union
    /// all". The anchor, step and outer query must each render as a select pipeline, or false is
    /// returned. The result is a with block holding "name =", with the anchor at four spaces and
    /// the step inside ".unionAll(" at eight, followed by the outer pipeline unindented.
    /// </summary>
    private static bool TryRenderRecursiveCte(string sql, out string rendered)
    {
        rendered = "";
        var normalized = sql.Trim().TrimEnd(';').Trim();
        if (!TryConsumeKeywordSequence(normalized, new[] { "with", "recursive" }, out var afterWith)
            || !TryParseRecursiveCteHeader(afterWith, out var cteName, out var cteBody, out var outerSql))
        {
            return false;
        }

        if (!TrySplitTopLevelKeywordSequence(cteBody, new[] { "union", "all" }, out var anchorSql, out var recursiveSql)
            || !TryRenderSingleSelectPipeline(anchorSql, out var anchor)
            || !TryRenderSingleSelectPipeline(recursiveSql, out var recursive)
            || !TryRenderSingleSelectPipeline(outerSql, out var outer))
        {
            return false;
        }

        var alias = NormalizeSqlName(cteName);
        var lines = new List<string>
        {
            "with {",
            "  " + alias + " ="
        };
        lines.AddRange(anchor.Split('\n').Select(line => "    " + line));
        lines.Add("      .unionAll(");
        lines.AddRange(recursive.Split('\n').Select(line => "        " + line));
        lines.Add("      )");
        lines.Add("}");
        lines.AddRange(outer.Split('\n'));
        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Parses one statement and renders its metadata. A parse failure or more than one statement
    /// returns false with an empty result.
    /// </summary>
    private static bool TryRenderSingleSelectPipeline(string sql, out string rendered)
    {
        rendered = "";
        var statement = ParseSingleStatement(sql);
        return statement is not null && TryRenderSelectPipeline(statement.Metadata, out rendered);
    }

    /// <summary>
    /// A fresh parser is created for each call. Trailing semicolons are removed first, and null is
    /// returned on parse errors or unless exactly one statement results.
    /// </summary>
    private static SqlDialectParsedStatement? ParseSingleStatement(string sql)
    {
        var parsed = new ClickHouseTreeSitterSqlParser().Parse(sql.Trim().TrimEnd(';').Trim());
        return parsed.HasErrors || parsed.Statements.Count != 1 ? null : parsed.Statements[0];
    }

    /// <summary>
    /// Matches the keywords at the start of sql, allowing whitespace before each, and returns the
    /// rest without leading whitespace. "WITH  RECURSIVE r as ..." yields "r as ...". It is false
    /// when a keyword is missing or nothing follows.
    /// </summary>
    private static bool TryConsumeKeywordSequence(
        string sql,
        IReadOnlyList<string> keywords,
        out string after)
    {
        after = "";
        var index = 0;
        foreach (var keyword in keywords)
        {
            index = SkipSqlWhitespace(sql, index);
            if (!TryMatchKeywordAt(sql, index, keyword, out var end))
            {
                return false;
            }

            index = end;
        }

        after = sql[index..].TrimStart();
        return after.Length > 0;
    }

    /// <summary>
    /// Case-insensitive match with word boundaries on both sides, so "as" matches neither the start
    /// of "ascii" nor the end of "has". end is the index just past the keyword.
    /// </summary>
    private static bool TryMatchKeywordAt(string sql, int index, string keyword, out int end)
    {
        end = index;
        if (index < 0
            || index + keyword.Length > sql.Length
            || !sql.AsSpan(index, keyword.Length).Equals(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase)
            || (index > 0 && IsSqlIdentifierPart(sql[index - 1]))
            || (index + keyword.Length < sql.Length && IsSqlIdentifierPart(sql[index + keyword.Length])))
        {
            return false;
        }

        end = index + keyword.Length;
        return true;
    }

    /// <summary>
    /// Name is the relation text as written, including any schema prefix. Alias is null when none
    /// was given.
    /// </summary>
    private readonly record struct SqlRelationReference(string Name, string? Alias);

    /// <summary>
    /// Accepts one, two, or three whitespace-separated parts, the three-part form only with "as" in
    /// the middle. "db.t" gives no alias, while "db.t x" and "db.t AS x" both give alias "x". Empty
    /// text has no parts and fails.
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
    /// Splits on whitespace only at parenthesis depth zero and outside quotes. "count(a, b) desc"
    /// gives "count(a, b)" and "desc", and "'a b' x" gives "'a b'" and "x". A quote or parenthesis
    /// starts a part like any other character.
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevelWhitespace(string text)
    {
        var parts = new List<string>();
        var partStart = -1;
        var depth = 0;
        var inSingleQuote = false;
        var inDoubleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '\'' && !inDoubleQuote)
            {
                if (partStart < 0)
                {
                    partStart = index;
                }

                // A doubled quote inside a literal is an escaped quote. Skipping its second
                // character keeps the scanner inside the literal.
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
                if (partStart < 0)
                {
                    partStart = index;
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
                depth = Math.Max(0, depth - 1);
            }

            // Depth is updated before this test, so whitespace just after "(" already counts as
            // inside the group and does not split.
            if (depth == 0 && char.IsWhiteSpace(ch))
            {
                if (partStart >= 0)
                {
                    parts.Add(text[partStart..index].Trim());
                    partStart = -1;
                }
                continue;
            }

            if (partStart < 0)
            {
                partStart = index;
            }
        }

        if (partStart >= 0)
        {
            parts.Add(text[partStart..].Trim());
        }

        return parts.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Reads "name [(columns)] as (body) rest" from the text after "with recursive". The column
    /// list is skipped, the body is returned without its outer parentheses, and rest must start
    /// with "select " for success. A failure while reading the column list, the as keyword or the
    /// body resets the values read so far.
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
    /// Reads one name at start. A double-quoted name is returned with its quotes; "" inside it is
    /// an escaped quote, and an unclosed quote fails. Otherwise the name is a run of identifier
    /// characters that does not start with a digit. after points just past the token.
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

        var tokenEnd = start + 1;
        while (tokenEnd < text.Length && IsSqlIdentifierPart(text[tokenEnd]))
        {
            tokenEnd++;
        }

        value = text[start..tokenEnd];
        after = tokenEnd;
        return true;
    }

    /// <summary>
    /// From the "(" at openIndex, finds its matching ")" while ignoring parentheses inside quotes,
    /// and returns the trimmed inner text. For "(a, (b)) x" at index 0, body is "a, (b)" and after
    /// is 8. Unbalanced text returns false.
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
            }
            else if (ch == ')')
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
    /// True only when the whole text is "name(...)". "sum(x)" and "db.f(a, b)" qualify, while
    /// "sum(x) + 1", "(x)" and "a + f(x)" do not; the last fails because its name part holds a
    /// space and "+".
    /// </summary>
    private static bool LooksLikeFunctionCall(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var openIndex = IndexOfTopLevelCharacter(trimmed, '(');
        if (openIndex <= 0
            || !TryReadParenthesizedAt(trimmed, openIndex, out _, out var after)
            || after != trimmed.Length)
        {
            return false;
        }

        var name = trimmed[..openIndex].Trim();
        return name.All(character => IsSqlIdentifierPart(character) || character == '.');
    }

    /// <summary>
    /// Accepts exactly "(where predicate)" with nothing after the closing parenthesis and returns
    /// the predicate, so "(where x &gt; 0)" gives "x &gt; 0".
    /// </summary>
    private static bool TryParseFilterWhereClause(string text, out string predicate)
    {
        predicate = "";
        var trimmed = text.Trim();
        if (!TryReadParenthesizedAt(trimmed, 0, out var filterBody, out var after)
            || after != trimmed.Length
            || !TryConsumeKeywordSequence(filterBody, new[] { "where" }, out predicate))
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
    /// Cuts at the first top-level match of the keyword sequence and trims both sides. It is false
    /// when no keywords are given, none match, or either side is empty. "a as b" with "as" gives
    /// "a" and "b".
    /// </summary>
    private static bool TrySplitTopLevelKeywordSequence(
        string sql,
        IReadOnlyList<string> keywords,
        out string before,
        out string after)
    {
        before = "";
        after = "";
        if (keywords.Count == 0 || !TryFindTopLevelKeywordSequence(sql, keywords, out var start, out var end))
        {
            return false;
        }

        before = sql[..start].Trim();
        after = sql[end..].Trim();
        return before.Length > 0 && after.Length > 0;
    }

    /// <summary>
    /// Scans left to right, tracking quotes and parenthesis depth, and reports the start and end of
    /// the first keyword sequence found at depth zero. Keywords inside literals or parentheses are
    /// ignored, so in "select (select 1 from t) from u" the second "from" is found.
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
                inSingleQuote = !inSingleQuote;
                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                inDoubleQuote = !inDoubleQuote;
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

            if (depth == 0
                && TryMatchKeywordSequenceAt(sql, index, keywords, out var sequenceEnd))
            {
                start = index;
                end = sequenceEnd;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first keyword must begin exactly at start. Each later one may follow any amount of
    /// whitespace, but at least one whitespace character is needed between keywords, so "order
    /// by" and "order\nby" match while "orderby" does not.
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
            if (index + keyword.Length > sql.Length
                || !sql.AsSpan(index, keyword.Length).Equals(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase)
                || (index > 0 && IsSqlIdentifierPart(sql[index - 1]))
                || (index + keyword.Length < sql.Length && IsSqlIdentifierPart(sql[index + keyword.Length])))
            {
                return false;
            }

            index += keyword.Length;
            // A keyword that is not the last must be followed by at least one whitespace character
            // before the next keyword is tried.
            if (keywordIndex + 1 < keywords.Count && (index >= sql.Length || !char.IsWhiteSpace(sql[index])))
            {
                return false;
            }
        }

        end = index;
        return true;
    }

    /// <summary>
    /// Splits on top-level separators and drops empty parts. "a, f(b, c), 'x,y'" gives three parts,
    /// and "a,,b" gives "a" and "b".
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevel(string sql, char separator)
    {
        var parts = new List<string>();
        var start = 0;
        foreach (var index in TopLevelCharacterIndexes(sql, separator))
        {
            parts.Add(sql[start..index].Trim());
            start = index + 1;
        }

        parts.Add(sql[start..].Trim());
        return parts.Where(part => part.Length > 0).ToArray();
    }

    /// <summary>
    /// Cuts at the first top-level separator only, so "a = b = c" gives "a" and "b = c". It is
    /// false when there is no separator or a side is empty.
    /// </summary>
    private static bool TrySplitTopLevelCharacter(
        string sql,
        char separator,
        out string before,
        out string after)
    {
        before = "";
        after = "";
        // FirstOrDefault stops the lazy iterator at the first index, so the rest of the text is
        // never scanned.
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
    /// Lazily yields each separator index found outside quotes and parentheses.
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
                    continue;
                }

                inSingleQuote = !inSingleQuote;
                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < sql.Length && sql[index + 1] == '"')
                {
                    index++;
                    continue;
                }

                inDoubleQuote = !inDoubleQuote;
                continue;
            }

            if (inSingleQuote || inDoubleQuote)
            {
                continue;
            }

            // Parentheses are handled before the separator test, so "(" and ")" themselves are
            // never yielded even if passed as the separator.
            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0 && ch == separator)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// Returns the first index of value outside quotes at depth zero, or -1. The test comes before
    /// the depth update, so a search for "(" finds the first opening parenthesis, e.g. index 1 in
    /// "f(g(x))".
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
                    continue;
                }

                inSingleQuote = !inSingleQuote;
                continue;
            }

            if (ch == '"' && !inSingleQuote)
            {
                if (inDoubleQuote && index + 1 < sql.Length && sql[index + 1] == '"')
                {
                    index++;
                    continue;
                }

                inDoubleQuote = !inDoubleQuote;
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

    /// <summary>
    /// Structured forms are used only when the SQL contains no standalone "zendeto." reference.
    /// </summary>
    private static bool ShouldUseStructuredReverse(string sql)
    {
        return !ContainsZendetoNamespaceReference(sql);
    }

    /// <summary>
    /// Declines unless select details exist, there is a base relation or a function source, and
    /// there is at least one projection. Rendering at this top level includes the using header.
    /// </summary>
    private static bool TryRenderSelectPipeline(
        SqlDialectStatementMetadata metadata,
        out string rendered)
    {
        rendered = "";
        if (metadata.SelectDetails is null
            || (metadata.SelectBaseRelation is null && metadata.SelectDetails.FunctionSource is null)
            || metadata.SelectProjections.Count == 0)
        {
            return false;
        }

        rendered = RenderSelectPipeline(metadata, includeUsingHeader: true);
        return true;
    }

    /// <summary>
    /// Nested pipelines for CTEs, joins, lateral subqueries and in-subquery joins are rendered
    /// without the using header, so only the outermost level states the schema. Each CTE appears as
    /// "name =" inside a with block, with its pipeline indented four spaces.
    /// </summary>
    private static string RenderSelectPipeline(SqlDialectStatementMetadata metadata, bool includeUsingHeader = false)
    {
        var details = metadata.SelectDetails!;
        var lines = new List<string>();
        if (includeUsingHeader)
        {
            var schema = SelectPipelineSchema(metadata);
            if (!string.IsNullOrWhiteSpace(schema))
            {
                lines.Add($"using {schema}");
                lines.Add("");
            }
        }

        if (details.CommonTableExpressions.Count > 0)
        {
            lines.Add("with {");
            foreach (var cte in details.CommonTableExpressions)
            {
                lines.Add($"  {cte.Name} =");
                lines.AddRange(RenderSelectPipeline(cte.Query).Split('\n').Select(line => "    " + line));
            }

            lines.Add("}");
        }

        if (details.FunctionSource is { } functionSource)
        {
            // A function source whose name has a schema adds its own using line, placed after any
            // with block and with no blank line after it.
            var qualifier = RoutineCallQualifier(functionSource);
            if (!string.IsNullOrWhiteSpace(qualifier))
            {
                lines.Add("using " + qualifier);
            }
        }

        lines.AddRange(RenderSelectCore(metadata));
        return string.Join("\n", lines);
    }

    private static IReadOnlyList<string> RenderSelectCore(SqlDialectStatementMetadata metadata)
    {
        var details = metadata.SelectDetails!;
        // Sources from several schemas get no using header, so they keep their schema.
        var qualifiedNames = SelectPipelineSchema(metadata) is null;
        // With one shared schema the relation's Name is used, otherwise its Key. With no base
        // relation the function source is rendered as a call, and with neither the source line is
        // empty.
        var baseSource = (qualifiedNames ? metadata.SelectBaseRelation?.Key : metadata.SelectBaseRelation?.Name)
            ?? (details.FunctionSource is { } functionSource ? RenderRoutineCallAsQuerySource(functionSource) : "");
        // The base alias is written only when the base is combined with joins or applies. That is
        // the same condition under which aliases are kept in expressions, so the kept prefixes
        // still resolve.
        if (metadata.SelectBaseRelation is not null
            && !string.IsNullOrWhiteSpace(details.BaseAlias)
            && (details.Joins.Count > 0
                || (details.RowsFromJoins?.Count ?? 0) > 0
                || (details.LateralSubqueryJoins?.Count ?? 0) > 0))
        {
            baseSource += $".as({details.BaseAlias})";
        }

        // Without any join, the base alias, Key and Name are stripped from every expression, so
        // "e.id" becomes "id". With joins nothing is stripped.
        var aliasesToStrip = ShouldPreserveSelectAliases(metadata)
            ? Array.Empty<string>()
            : SelectAliasesToStrip(metadata).ToArray();
        // Steps follow a fixed order: json table apply, rows-from applies, lateral applies, joins,
        // the in-subquery join, where, group or select, distinct on, order by, limit, offset.
        var lines = new List<string> { baseSource };
        var renderedInSubquery = TryParseSimpleInSubqueryPredicate(
            details.WherePredicate,
            aliasesToStrip,
            out var inSubqueryPredicate);
        // The json table apply is emitted only when the select also names a json table alias. The
        // column's path and type become an accessor through JsonTableDescriptorAccessor.
        if (metadata.JsonTable is { } jsonTable
            && !string.IsNullOrWhiteSpace(details.JsonTableAlias))
        {
            var context = NormalizeSqlExpression(jsonTable.Context, aliasesToStrip);
            lines.Add("  .crossApply(");
            lines.Add($"    jsonTable({context}, [{jsonTable.ColumnName} -> {JsonTableDescriptorAccessor(jsonTable)}]).as({details.JsonTableAlias})");
            lines.Add("  )");
        }

        foreach (var rowsFromJoin in details.RowsFromJoins ?? Array.Empty<SqlDialectRowsFromJoin>())
        {
            lines.AddRange(RenderRowsFromApplyStep(rowsFromJoin, aliasesToStrip));
        }

        foreach (var lateralJoin in details.LateralSubqueryJoins ?? Array.Empty<SqlDialectLateralSubqueryJoin>())
        {
            lines.AddRange(RenderLateralSubqueryApplyStep(lateralJoin));
        }

        foreach (var join in details.Joins)
        {
            lines.AddRange(RenderJoinStep(join, aliasesToStrip, qualifiedNames));
        }

        if (inSubqueryPredicate is not null)
        {
            lines.AddRange(RenderSimpleInSubqueryJoinStep(inSubqueryPredicate));
        }

        if (!string.IsNullOrWhiteSpace(details.WherePredicate) && !renderedInSubquery)
        {
            lines.Add("  .where(" + NormalizeSqlExpression(details.WherePredicate, aliasesToStrip) + ")");
        }

        // A grouped query renders its projections inside the group step. Otherwise non-star
        // projections give a select step, and star-only projections give ".select(*)" only for a
        // function source, so "select * from t" renders just the relation.
        if (details.GroupBy.Count > 0)
        {
            lines.AddRange(RenderGroupStep(metadata, aliasesToStrip));
        }
        else if (metadata.SelectProjections.Any(projection => !projection.IsStar))
        {
            lines.AddRange(RenderSelectStep(metadata.SelectProjections, aliasesToStrip));
        }
        else if (details.FunctionSource is not null && metadata.SelectProjections.Any(projection => projection.IsStar))
        {
            lines.Add("  .select(*)");
        }

        if (metadata.SelectDistinctOn.Count > 0)
        {
            var expressions = metadata.SelectDistinctOn
                .Select(expression => NormalizeSqlExpression(expression.ExpressionText, aliasesToStrip))
                .Where(expression => !string.IsNullOrWhiteSpace(expression))
                .ToArray();
            if (expressions.Length > 0)
            {
                lines.Add("  .distinctOn(" + string.Join(", ", expressions) + ")");
            }
        }

        if (metadata.SelectOrderBy.Count > 0)
        {
            var orderings = metadata.SelectOrderBy
                .Select(ordering =>
                    NormalizeSqlExpression(ordering.ExpressionText, aliasesToStrip)
                    + "."
                    + (ordering.Descending ? "desc" : "asc"))
                .ToArray();
            lines.Add("  .orderBy(" + string.Join(", ", orderings) + ")");
        }

        // Limit and offset are separate steps, each normalized like any other expression.
        if (!string.IsNullOrWhiteSpace(details.Limit))
        {
            lines.Add("  .limit(" + NormalizeSqlExpression(details.Limit, aliasesToStrip) + ")");
        }

        if (!string.IsNullOrWhiteSpace(details.Offset))
        {
            lines.Add("  .offset(" + NormalizeSqlExpression(details.Offset, aliasesToStrip) + ")");
        }

        return lines;
    }

    /// <summary>
    /// True when any join, rows-from join or lateral join exists, in which case no aliases are
    /// stripped.
    /// </summary>
    private static bool ShouldPreserveSelectAliases(SqlDialectStatementMetadata metadata)
    {
        var details = metadata.SelectDetails;
        return details is not null
            && (details.Joins.Count > 0
                || (details.RowsFromJoins?.Count ?? 0) > 0
                || (details.LateralSubqueryJoins?.Count ?? 0) > 0);
    }

    /// <summary>
    /// LeftExpression is the outer value being tested and RightExpression the subquery's single
    /// projected value. RightAlias is the name that value takes in the join, and Query holds the
    /// subquery's metadata.
    /// </summary>
    private sealed record SimpleInSubqueryPredicate(
        string LeftExpression,
        string RightExpression,
        string RightAlias,
        SqlDialectStatementMetadata Query);

    /// <summary>
    /// Recognizes "expr in (select col from t [where ...])". The right side must be one
    /// parenthesized select with nothing after it. The subquery must project exactly one non-star
    /// value from a base relation, with no distinct on, order, CTE, grouping, having, join, limit
    /// or offset. For "user_id in (select id from admins)", left is "user_id", right is "id" and
    /// the alias is "_in_id".
    /// </summary>
    private static bool TryParseSimpleInSubqueryPredicate(
        string? predicate,
        IReadOnlyList<string> aliasesToStrip,
        out SimpleInSubqueryPredicate? parsed)
    {
        parsed = null;
        // A NOT IN, or an IN under OR, is no inner join, so its left side must hold neither word.
        if (string.IsNullOrWhiteSpace(predicate)
            || !TrySplitTopLevelKeywordSequence(predicate, new[] { "in" }, out var leftText, out var rightText)
            || TryFindTopLevelKeywordSequence(leftText, new[] { "not" }, out _, out _)
            || TryFindTopLevelKeywordSequence(leftText, new[] { "or" }, out _, out _))
        {
            return false;
        }

        var right = rightText.Trim();
        if (!TryReadParenthesizedAt(right, 0, out var subquerySql, out var subqueryEnd)
            || subqueryEnd != right.Length
            || !subquerySql.TrimStart().StartsWith("select ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The subquery text is parsed on its own and must yield exactly one statement without
        // errors.
        var parsedSubquery = new ClickHouseTreeSitterSqlParser().Parse(subquerySql);
        if (parsedSubquery.HasErrors || parsedSubquery.Statements.Count != 1)
        {
            return false;
        }

        var query = parsedSubquery.Statements[0].Metadata;
        if (query.SelectDetails is null
            || query.SelectBaseRelation is null
            || query.SelectProjections.Count != 1
            || query.SelectProjections[0].IsStar
            || query.SelectDistinctOn.Count > 0
            || query.SelectOrderBy.Count > 0
            || query.SelectDetails.CommonTableExpressions.Count > 0
            || query.SelectDetails.GroupBy.Count > 0
            || !string.IsNullOrWhiteSpace(query.SelectDetails.HavingPredicate)
            || query.SelectDetails.Joins.Count > 0
            || (query.SelectDetails.RowsFromJoins?.Count ?? 0) > 0
            || (query.SelectDetails.LateralSubqueryJoins?.Count ?? 0) > 0
            || !string.IsNullOrWhiteSpace(query.SelectDetails.Limit)
            || !string.IsNullOrWhiteSpace(query.SelectDetails.Offset))
        {
            return false;
        }

        // The outer query's aliases are stripped from the subquery value as well as from the left
        // side.
        var rightExpression = NormalizeSqlExpression(query.SelectProjections[0].ValueText, aliasesToStrip);
        var rightAlias = UniqueInSubqueryAlias(rightExpression);
        parsed = new SimpleInSubqueryPredicate(
            NormalizeSqlExpression(leftText, aliasesToStrip),
            rightExpression,
            rightAlias,
            query);
        return true;
    }

    /// <summary>
    /// Renders the subquery with its projection renamed to the join alias and adds ".distinct", so
    /// each outer row matches at most once, as with IN. It then joins on equality. For "user_id in
    /// (select id from admins)" the step opens with ".innerJoin(", nests the subquery pipeline
    /// ending in ".select(id -&gt; _in_id)" and ".distinct", and closes with "on(user_id ==
    /// _in_id)".
    /// </summary>
    private static IReadOnlyList<string> RenderSimpleInSubqueryJoinStep(SimpleInSubqueryPredicate predicate)
    {
        // The with expressions make copies, so the parsed subquery metadata itself is left
        // unchanged.
        var projection = predicate.Query.SelectProjections[0] with
        {
            ValueText = predicate.RightExpression,
            Name = predicate.RightAlias
        };
        var subqueryLines = RenderSelectPipeline(predicate.Query with
        {
            SelectProjections = new[] { projection }
        }).Split('\n');
        var lines = subqueryLines.Select(line => "    " + line).ToList();
        lines.Add("    .distinct");

        var joinLines = new List<string> { "  .innerJoin(" };
        joinLines.AddRange(lines);
        joinLines.Add($"    on({predicate.LeftExpression} == {predicate.RightAlias})");
        joinLines.Add("  )");
        return joinLines;
    }

    /// <summary>
    /// Builds "_in_" plus the inferred name, with each non-identifier character turned into "_".
    /// "u.id" gives "_in_id" and "lower(email)" gives "_in_lower". An empty inferred name gives
    /// "_in_value".
    /// </summary>
    private static string UniqueInSubqueryAlias(string expression)
    {
        var inferred = InferZendetoProjectionName(expression);
        var builder = new System.Text.StringBuilder("_in_");
        foreach (var ch in inferred)
        {
            builder.Append(IsSqlIdentifierPart(ch) ? ch : '_');
        }

        return builder.Length > "_in_".Length ? builder.ToString() : "_in_value";
    }

    /// <summary>
    /// Maps the join kind to a step name, and any kind not listed becomes innerJoin. A subquery
    /// join nests its pipeline and an "on(...)" line inside the step. A relation join is one line
    /// of the form ".leftJoin(source.as(o) on predicate)", with "=" in the predicate turned into
    /// "==". Cross joins omit the condition.
    /// </summary>
    private static IReadOnlyList<string> RenderJoinStep(
        SqlDialectJoin join,
        IReadOnlyList<string> aliasesToStrip,
        bool qualifiedNames)
    {
        var method = join.Kind switch
        {
            "LEFT" => "leftJoin",
            "RIGHT" => "rightJoin",
            "FULL" => "fullJoin",
            "CROSS" => "crossJoin",
            _ => "innerJoin"
        };
        if (join.Query is not null)
        {
            var lines = new List<string> { $"  .{method}(" };
            lines.AddRange(RenderSelectPipeline(join.Query).Split('\n').Select(line => "    " + line));
            if (join.Kind != "CROSS")
            {
                lines.Add("    on(" + NormalizeSqlExpression(join.Predicate, aliasesToStrip) + ")");
            }

            lines.Add("  )");
            return lines;
        }

        var source = (qualifiedNames ? join.Source?.Key : join.Source?.Name) ?? "";
        if (!string.IsNullOrWhiteSpace(join.Alias))
        {
            source += $".as({join.Alias})";
        }

        return join.Kind == "CROSS"
            ? new[] { $"  .{method}({source})" }
            : new[] { $"  .{method}({source} on {NormalizeSqlExpression(join.Predicate, aliasesToStrip)})" };
    }

    /// <summary>
    /// The alias falls back from the join's own alias to the source's alias and then to "rf". The
    /// call's arguments are normalized with the given aliases.
    /// </summary>
    private static IReadOnlyList<string> RenderRowsFromApplyStep(
        SqlDialectRowsFromJoin join,
        IReadOnlyList<string> aliasesToStrip)
    {
        var alias = join.Alias ?? join.Source.Alias ?? "rf";
        var call = RenderRoutineCall(join.Source.FunctionCall, aliasesToStrip);
        return new[]
        {
            "  .crossApply(",
            $"    rowsFromWithOrdinality({call}).as({alias})",
            "  )"
        };
    }

    /// <summary>
    /// The lateral subquery's pipeline is wrapped in parentheses with six spaces of indentation and
    /// named with ".as(alias)". Its expressions are normalized from its own metadata, not from the
    /// outer aliases.
    /// </summary>
    private static IReadOnlyList<string> RenderLateralSubqueryApplyStep(SqlDialectLateralSubqueryJoin join)
    {
        var lines = new List<string> { "  .crossApply(", "    (" };
        lines.AddRange(RenderSelectPipeline(join.Query).Split('\n').Select(line => "      " + line));
        lines.Add("    ).as(" + join.Alias + ")");
        lines.Add("  )");
        return lines;
    }

    /// <summary>
    /// Group keys are normalized the same way as projections. Any projection whose normalized value
    /// equals a key is left out of aggregate. For "select city, count() as n from t group by city"
    /// the step holds "by(city)" and an aggregate list with "count() -&gt; n".
    /// </summary>
    private static IReadOnlyList<string> RenderGroupStep(
        SqlDialectStatementMetadata metadata,
        IReadOnlyList<string> aliasesToStrip)
    {
        var details = metadata.SelectDetails!;
        var groupByColumns = details.GroupBy
            .Select(expression => NormalizeSqlExpression(expression, aliasesToStrip))
            .ToArray();
        // The set is case-insensitive, so "City" in the keys and "city" in a projection count as
        // the same column.
        var groupBySet = groupByColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var aggregateColumns = metadata.SelectProjections
            .Where(projection => !projection.IsStar)
            .Select(projection => new
            {
                Expression = NormalizeSqlExpression(projection.ValueText, aliasesToStrip),
                Projection = projection
            })
            .Where(item => !groupBySet.Contains(item.Expression))
            .Select(item => RenderProjection(item.Projection, aliasesToStrip))
            .ToArray();

        var lines = new List<string>
        {
            "  .group {",
            "    by(" + string.Join(", ", groupByColumns) + ")"
        };
        if (aggregateColumns.Length > 0)
        {
            lines.Add("    aggregate(");
            for (var index = 0; index < aggregateColumns.Length; index++)
            {
                var suffix = index == aggregateColumns.Length - 1 ? "" : ",";
                lines.Add("      " + aggregateColumns[index] + suffix);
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
    /// Star projections are skipped. One projection fits on the ".select(...)" line; more are
    /// listed one per line, with commas after all but the last.
    /// </summary>
    private static IReadOnlyList<string> RenderSelectStep(
        IReadOnlyList<SqlDialectSelectProjection> projections,
        IReadOnlyList<string> aliasesToStrip)
    {
        var rendered = projections
            .Where(projection => !projection.IsStar)
            .Select(projection => RenderProjection(projection, aliasesToStrip))
            .ToArray();
        if (rendered.Length == 1)
        {
            return new[] { "  .select(" + rendered[0] + ")" };
        }

        var lines = new List<string> { "  .select(" };
        for (var index = 0; index < rendered.Length; index++)
        {
            var suffix = index == rendered.Length - 1 ? "" : ",";
            lines.Add("    " + rendered[index] + suffix);
        }

        lines.Add("  )");
        return lines;
    }

    /// <summary>
    /// Handles a select with no from whose single projection is a routine call. When the call's
    /// name has a schema, a using line comes first. The selected name is the function's name, with
    /// "-&gt; alias" added when a different alias is given, so "select f(1) as r" selects "f -&gt;
    /// r".
    /// </summary>
    private static bool TryRenderScalarFunctionSelect(
        SqlDialectStatementMetadata metadata,
        out string rendered)
    {
        rendered = "";
        if (metadata.SelectBaseRelation is not null || metadata.SelectProjections.Count != 1)
        {
            return false;
        }

        var projection = metadata.SelectProjections[0];
        if (projection.Invocation is not { Call: var call })
        {
            return false;
        }

        var functionName = call.Name.Name;
        var selectedName = string.IsNullOrWhiteSpace(projection.Name)
            || projection.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase)
            ? functionName
            : functionName + " -> " + projection.Name;

        var lines = new List<string>();
        var qualifier = RoutineCallQualifier(call);
        if (!string.IsNullOrWhiteSpace(qualifier))
        {
            lines.Add("using " + qualifier);
        }

        lines.Add(RenderRoutineCallAsQuerySource(call) + "\n  .select(" + selectedName + ")");
        rendered = string.Join("\n", lines);
        return true;
    }

    /// <summary>
    /// Uses the call name's Key, with arguments normalized under the given aliases, or under none
    /// when none are given.
    /// </summary>
    private static string RenderRoutineCall(
        SqlDialectRoutineCall call,
        IReadOnlyList<string>? aliasesToStrip = null)
    {
        var arguments = string.Join(", ", call.Arguments.Select(argument => NormalizeSqlExpression(argument, aliasesToStrip ?? Array.Empty<string>())));
        return call.Name.Key + "(" + arguments + ")";
    }

    /// <summary>
    /// Uses the bare Name, since RoutineCallQualifier's schema is written as a separate using line.
    /// Arguments are normalized with no aliases.
    /// </summary>
    private static string RenderRoutineCallAsQuerySource(SqlDialectRoutineCall call)
    {
        var arguments = string.Join(", ", call.Arguments.Select(argument => NormalizeSqlExpression(argument, Array.Empty<string>())));
        return call.Name.Name + "(" + arguments + ")";
    }

    private static string? RoutineCallQualifier(SqlDialectRoutineCall call)
    {
        return call.Name.Schema;
    }

    /// <summary>
    /// The alias is written only when it differs from the name inferred from the value. "o.total as
    /// total" renders "total" once the prefix is stripped, while "sum(x) as s" renders "sum(x)
    /// -&gt; s".
    /// </summary>
    private static string RenderProjection(
        SqlDialectSelectProjection projection,
        IReadOnlyList<string> aliasesToStrip)
    {
        var value = NormalizeSqlExpression(projection.ValueText, aliasesToStrip);
        var inferredName = InferZendetoProjectionName(value);
        if (!string.IsNullOrWhiteSpace(projection.Name)
            && !projection.Name.Equals(inferredName, StringComparison.OrdinalIgnoreCase))
        {
            return value + " -> " + projection.Name;
        }

        return value;
    }

    /// <summary>
    /// Yields the base alias, every join, lateral and rows-from alias, then the base relation's Key
    /// and Name. Blank and duplicate entries are removed later by NormalizeSqlExpression.
    /// </summary>
    private static IEnumerable<string> SelectAliasesToStrip(SqlDialectStatementMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.SelectDetails?.BaseAlias))
        {
            yield return metadata.SelectDetails.BaseAlias!;
        }

        foreach (var join in metadata.SelectDetails?.Joins ?? Array.Empty<SqlDialectJoin>())
        {
            if (!string.IsNullOrWhiteSpace(join.Alias))
            {
                yield return join.Alias!;
            }
        }

        foreach (var join in metadata.SelectDetails?.LateralSubqueryJoins ?? Array.Empty<SqlDialectLateralSubqueryJoin>())
        {
            if (!string.IsNullOrWhiteSpace(join.Alias))
            {
                yield return join.Alias;
            }
        }

        foreach (var join in metadata.SelectDetails?.RowsFromJoins ?? Array.Empty<SqlDialectRowsFromJoin>())
        {
            if (!string.IsNullOrWhiteSpace(join.Alias))
            {
                yield return join.Alias!;
            }
        }

        if (metadata.SelectBaseRelation is not null)
        {
            yield return metadata.SelectBaseRelation.Key;
            yield return metadata.SelectBaseRelation.Name;
        }
    }

    /// <summary>
    /// Collects schemas recursively from the base relation, CTEs, joins and lateral subqueries.
    /// Exactly one distinct schema, compared case-insensitively, is returned; none or several give
    /// null.
    /// </summary>
    private static string? SelectPipelineSchema(SqlDialectStatementMetadata metadata)
    {
        var schemas = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectSelectPipelineSchemas(metadata, schemas);
        return schemas.Count == 1 ? schemas.First() : null;
    }

    private static void CollectSelectPipelineSchemas(
        SqlDialectStatementMetadata metadata,
        ISet<string> schemas)
    {
        if (!string.IsNullOrWhiteSpace(metadata.SelectBaseRelation?.Schema))
        {
            schemas.Add(metadata.SelectBaseRelation.Schema!);
        }

        var details = metadata.SelectDetails;
        if (details is null)
        {
            return;
        }

        foreach (var cte in details.CommonTableExpressions)
        {
            CollectSelectPipelineSchemas(cte.Query, schemas);
        }

        foreach (var join in details.Joins)
        {
            if (!string.IsNullOrWhiteSpace(join.Source?.Schema))
            {
                schemas.Add(join.Source!.Schema!);
            }

            if (join.Query is not null)
            {
                CollectSelectPipelineSchemas(join.Query, schemas);
            }
        }

        foreach (var lateralJoin in details.LateralSubqueryJoins ?? Array.Empty<SqlDialectLateralSubqueryJoin>())
        {
            CollectSelectPipelineSchemas(lateralJoin.Query, schemas);
        }
    }

    /// <summary>
    /// Unquotes the path literal and picks an accessor by column type: integer types give asInt,
    /// boolean types give asBool, and any other type gives asText. So path '$.id' with type INT
    /// renders "$.id.asInt".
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
    /// The passes run in a fixed order. Identifiers are unquoted first so that quoted prefixes can
    /// be stripped. Aliases go longest first: with aliases "db.t" and "t", "db.t.x" becomes "x",
    /// whereas running the "t." pass first would leave "db.x". Literals and keywords are then
    /// recased, "count( )" and "=" are rewritten, and aggregate filters and windows come last.
    /// </summary>
    private static string NormalizeSqlExpression(
        string expression,
        IReadOnlyList<string> aliasesToStrip)
    {
        var normalized = UnquoteSqlIdentifiers(expression.Trim());
        foreach (var alias in aliasesToStrip
                     .Where(alias => !string.IsNullOrWhiteSpace(alias))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(alias => alias.Length))
        {
            // An alias followed by a dot is removed only where no identifier character comes
            // before it, so "s." is kept in "users.id".
            normalized = ReplaceOutsideSingleQuotes(normalized, alias + ".", "");
        }

        normalized = NormalizeJsonTextAccessor(normalized);
        // SQL booleans and null become uppercase words outside string literals, e.g. "true"
        // becomes "TRUE".
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "true", "TRUE");
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "false", "FALSE");
        normalized = ReplaceWordOutsideSingleQuotes(normalized, "null", "NULL");
        normalized = NormalizeZeroArgumentCountCall(normalized);
        normalized = NormalizeSqlEqualityOperators(normalized);
        normalized = NormalizeZendetoExpressionKeywords(normalized);
        normalized = NormalizeSqlAggregateFilterSyntax(normalized);
        normalized = NormalizeSqlWindowExpression(normalized, aliasesToStrip);
        return normalized.Trim();
    }

    /// <summary>
    /// Rewrites "count ( )" in any letter case to "count()" outside literals. "count(*)" and
    /// "count(x)" stay as they are.
    /// </summary>
    private static string NormalizeZeroArgumentCountCall(string expression)
    {
        var builder = new System.Text.StringBuilder(expression.Length);
        var index = 0;
        var inSingleQuote = false;
        while (index < expression.Length)
        {
            var ch = expression[index];
            if (ch == '\'')
            {
                builder.Append(ch);
                if (inSingleQuote && index + 1 < expression.Length && expression[index + 1] == '\'')
                {
                    builder.Append(expression[index + 1]);
                    index += 2;
                    continue;
                }

                inSingleQuote = !inSingleQuote;
                index++;
                continue;
            }

            if (!inSingleQuote && IsSqlWordAt(expression, "count", index) && TryReadEmptyParenthesizedCall(expression, index + "count".Length, out var after))
            {
                builder.Append("count()");
                index = after;
                continue;
            }

            builder.Append(ch);
            index++;
        }

        return builder.ToString();
    }

    private static bool TryReadEmptyParenthesizedCall(string expression, int start, out int after)
    {
        after = start;
        var index = SkipSqlWhitespace(expression, start);
        if (index >= expression.Length || expression[index] != '(')
        {
            return false;
        }

        index++;
        index = SkipSqlWhitespace(expression, index);
        if (index >= expression.Length || expression[index] != ')')
        {
            return false;
        }

        after = index + 1;
        return true;
    }

    /// <summary>
    /// Case-insensitive whole-word test at index, so "count" matches inside neither "account" nor
    /// "counter".
    /// </summary>
    private static bool IsSqlWordAt(string text, string word, int index)
    {
        return index >= 0
            && index + word.Length <= text.Length
            && text.AsSpan(index, word.Length).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase)
            && (index == 0 || !IsSqlIdentifierPart(text[index - 1]))
            && (index + word.Length == text.Length || !IsSqlIdentifierPart(text[index + word.Length]));
    }

    /// <summary>
    /// Replacing each word with itself lowercases it, so "CASE WHEN a AND b THEN 1 END" becomes
    /// "case when a and b then 1 end". Text inside single quotes is untouched.
    /// </summary>
    private static string NormalizeZendetoExpressionKeywords(string expression)
    {
        var text = expression;
        foreach (var keyword in new[] { "case", "when", "then", "else", "end", "and", "or", "not" })
        {
            text = ReplaceWordOutsideSingleQuotes(text, keyword, keyword);
        }

        return text;
    }

    /// <summary>
    /// Rewrites "f(args) over (partition by ... order by ...)" into a call followed by ".over { ...
    /// }". "ROW_NUMBER() OVER (PARTITION BY g ORDER BY ts DESC)" becomes "row_number().over {
    /// partitionBy(g) orderBy(ts.desc) }". The text is returned unchanged when the left side is not
    /// a single call, anything follows the window parentheses, or neither clause is found.
    /// </summary>
    private static string NormalizeSqlWindowExpression(
        string expression,
        IReadOnlyList<string> aliasesToStrip)
    {
        if (!TrySplitTopLevelKeywordSequence(expression, new[] { "over" }, out var left, out var over)
            || !LooksLikeFunctionCall(left))
        {
            return expression;
        }

        var windowSpec = over.Trim();
        if (!TryReadParenthesizedAt(windowSpec, 0, out var windowBody, out var after)
            || after != windowSpec.Length)
        {
            return expression;
        }

        var clauses = new List<string>();
        if (TryExtractWindowClause(windowBody, new[] { "partition", "by" }, new[] { "order", "by" }, out var partitionBy))
        {
            var partitions = SplitTopLevel(partitionBy, ',')
                .Select(partition => NormalizeSqlExpression(partition, aliasesToStrip))
                .Where(partition => !string.IsNullOrWhiteSpace(partition))
                .ToArray();
            if (partitions.Length > 0)
            {
                clauses.Add("partitionBy(" + string.Join(", ", partitions) + ")");
            }
        }

        if (TryExtractWindowClause(windowBody, new[] { "order", "by" }, Array.Empty<string>(), out var orderBy))
        {
            var orderings = SplitTopLevel(orderBy, ',')
                .Select(ordering => RenderWindowOrdering(ordering, aliasesToStrip))
                .Where(ordering => !string.IsNullOrWhiteSpace(ordering))
                .ToArray();
            if (orderings.Length > 0)
            {
                clauses.Add("orderBy(" + string.Join(", ", orderings) + ")");
            }
        }

        return clauses.Count == 0
            ? expression
            : NormalizeSqlWindowFunctionCall(left, aliasesToStrip) + ".over { " + string.Join(" ", clauses) + " }";
    }

    /// <summary>
    /// The clause runs from just after its keywords to the start of the next clause's keywords, or
    /// to the end of the body when no next clause is given or found. The next clause is searched in
    /// the sliced text, so its position is offset by after.
    /// </summary>
    private static bool TryExtractWindowClause(
        string windowBody,
        IReadOnlyList<string> clauseKeywords,
        IReadOnlyList<string> nextClauseKeywords,
        out string clause)
    {
        clause = "";
        if (!TryFindTopLevelKeywordSequence(windowBody, clauseKeywords, out _, out var after))
        {
            return false;
        }

        var end = windowBody.Length;
        if (nextClauseKeywords.Count > 0
            && TryFindTopLevelKeywordSequence(windowBody[after..], nextClauseKeywords, out var nextStart, out _))
        {
            end = after + nextStart;
        }

        clause = windowBody[after..end].Trim();
        return clause.Length > 0;
    }

    /// <summary>
    /// Lowercases the function name and normalizes each argument again: "ROW_NUMBER()" gives
    /// "row_number()" and "LAG(x, 1)" gives "lag(x, 1)". Text that is not a single call is returned
    /// trimmed.
    /// </summary>
    private static string NormalizeSqlWindowFunctionCall(
        string functionCall,
        IReadOnlyList<string> aliasesToStrip)
    {
        var trimmed = functionCall.Trim();
        var openIndex = IndexOfTopLevelCharacter(trimmed, '(');
        if (openIndex <= 0
            || !TryReadParenthesizedAt(trimmed, openIndex, out var arguments, out var after)
            || after != trimmed.Length)
        {
            return trimmed;
        }

        var name = NormalizeSqlName(trimmed[..openIndex]).ToLowerInvariant();
        var normalizedArguments = SplitTopLevel(arguments, ',')
            .Select(argument => NormalizeSqlExpression(argument, aliasesToStrip))
            .ToArray();
        return name + "(" + string.Join(", ", normalizedArguments) + ")";
    }

    /// <summary>
    /// Follows the same rules as the order terms of the raw-text path: a nulls clause is dropped,
    /// an asc or desc word becomes the suffix, and ".asc" is the default. An empty value yields an
    /// empty string, so the caller drops it.
    /// </summary>
    private static string RenderWindowOrdering(string expression, IReadOnlyList<string> aliasesToStrip)
    {
        var parts = SplitTopLevelWhitespace(expression);
        if (parts.Count >= 2
            && parts[^2].Equals("nulls", StringComparison.OrdinalIgnoreCase)
            && (parts[^1].Equals("first", StringComparison.OrdinalIgnoreCase)
                || parts[^1].Equals("last", StringComparison.OrdinalIgnoreCase)))
        {
            parts = parts.Take(parts.Count - 2).ToArray();
        }

        var direction = "asc";
        if (parts.Count > 1)
        {
            if (parts[^1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                || parts[^1].Equals("asc", StringComparison.OrdinalIgnoreCase))
            {
                direction = parts[^1].Equals("desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                parts = parts.Take(parts.Count - 1).ToArray();
            }
        }

        var value = NormalizeSqlExpression(string.Join(" ", parts), aliasesToStrip);
        return string.IsNullOrWhiteSpace(value) ? "" : value + "." + direction;
    }

    /// <summary>
    /// "count() filter (where x &gt; 0)" becomes "count().filter(x &gt; 0)". The predicate is not
    /// normalized again, since the whole expression already went through the earlier passes.
    /// </summary>
    private static string NormalizeSqlAggregateFilterSyntax(string expression)
    {
        if (!TrySplitTopLevelKeywordSequence(expression, new[] { "filter" }, out var left, out var right)
            || !LooksLikeFunctionCall(left)
            || !TryParseFilterWhereClause(right, out var predicate))
        {
            return expression;
        }

        return left.Trim() + ".filter(" + predicate.Trim() + ")";
    }

    private static string NormalizeJsonTextAccessor(string expression)
    {
        // Only the first "->>" is rewritten, with the name or call just before it and the literal
        // or name just after it as arguments, so "a->>'k' = 'x'" compares jsonText(a, 'k').
        var index = IndexOfOutsideSingleQuotes(expression, "->>");
        if (index < 0)
        {
            return expression;
        }

        // start walks left from the operator over identifier characters, dots and whole
        // parenthesized groups, with depth counting ")" minus "(". So "f(x)->>'k'" takes "f(x)"
        // and "a.data->>'k'" takes "a.data".
        var start = expression[..index].TrimEnd().Length;
        var depth = 0;
        while (start > 0 && (depth > 0 || IsSqlIdentifierPart(expression[start - 1]) || expression[start - 1] is '.' or ')'))
        {
            start--;
            depth += expression[start] == ')' ? 1 : expression[start] == '(' ? -1 : 0;
        }

        var end = SkipSqlWhitespace(expression, index + "->>".Length);
        var inQuote = false;
        // end walks right over identifier characters and one single-quoted literal, quotes
        // included, so for "'name' = 'x'" it stops after the first literal.
        while (end < expression.Length && (inQuote || IsSqlIdentifierPart(expression[end]) || expression[end] == '\''))
        {
            inQuote ^= expression[end] == '\'';
            end++;
        }

        var left = expression[start..index].Trim();
        var right = expression[(index + "->>".Length)..end].Trim();
        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
            ? $"{expression[..start]}jsonText({left}, {right}){expression[end..]}"
            : expression;
    }

    /// <summary>
    /// "&lt;&gt;" becomes "!=" and a lone "=" becomes "==". An "=" that is part of "!=", "&lt;=",
    /// "&gt;=" or "==" stays as it is. "a=1 and b&lt;&gt;2" gives "a==1 and b!=2", and
    /// single-quoted text is copied unchanged.
    /// </summary>
    private static string NormalizeSqlEqualityOperators(string expression)
    {
        var builder = new System.Text.StringBuilder(expression.Length);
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
                    continue;
                }

                inSingleQuote = !inSingleQuote;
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
    /// Removes double-quote and backquote identifier quoting and keeps a doubled quote character as
    /// one, while single-quoted literals are copied unchanged. "\"Order\"\"s\"" gives Order"s, and
    /// an unclosed quote takes in the rest of the text.
    /// </summary>
    private static string UnquoteSqlIdentifiers(string expression)
    {
        var builder = new System.Text.StringBuilder(expression.Length);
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

            if (!inSingleQuote && (ch == '"' || ch == '`'))
            {
                var quote = ch;
                index++;
                while (index < expression.Length)
                {
                    if (expression[index] == quote)
                    {
                        if (index + 1 < expression.Length && expression[index + 1] == quote)
                        {
                            builder.Append(quote);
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
    /// Case-insensitive whole-word replacement outside single quotes, so "null" is replaced but
    /// "nullable" and "'null'" are not.
    /// </summary>
    private static string ReplaceWordOutsideSingleQuotes(string text, string word, string replacement)
    {
        var builder = new System.Text.StringBuilder(text.Length);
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

            if (!inSingleQuote && index + word.Length <= text.Length
                && text.AsSpan(index, word.Length).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && (index == 0 || !IsSqlIdentifierPart(text[index - 1]))
                && (index + word.Length == text.Length || !IsSqlIdentifierPart(text[index + word.Length])))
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
    /// Case-insensitive, and only the left boundary is checked. Callers pass an alias ending in a
    /// dot, which already ends the match.
    /// </summary>
    private static string ReplaceOutsideSingleQuotes(string text, string oldValue, string newValue)
    {
        var builder = new System.Text.StringBuilder(text.Length);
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

            if (!inSingleQuote && index + oldValue.Length <= text.Length
                && text.AsSpan(index, oldValue.Length).Equals(oldValue.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && (index == 0 || !IsSqlIdentifierPart(text[index - 1])))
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
    /// Returns the first ordinal match outside single quotes, or -1.
    /// </summary>
    private static int IndexOfOutsideSingleQuotes(string text, string value)
    {
        var inSingleQuote = false;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\'')
            {
                if (inSingleQuote && index + 1 < text.Length && text[index + 1] == '\'')
                {
                    index++;
                    continue;
                }

                inSingleQuote = !inSingleQuote;
                continue;
            }

            if (!inSingleQuote && index + value.Length <= text.Length
                && text.AsSpan(index, value.Length).Equals(value.AsSpan(), StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// "'it''s'" gives "it's". Text without surrounding quotes is only trimmed.
    /// </summary>
    private static string StripSqlStringLiteral(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'')
        {
            return trimmed[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        return trimmed;
    }

    /// <summary>
    /// Takes the text after the last dot; if there is none, the text before the first "("; if there
    /// is none, the whole text. "o.total" gives "total", "sum(x)" gives "sum" and "x" gives "x".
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
    /// Case-insensitive search in which each occurrence is checked in turn until a standalone one
    /// is found.
    /// </summary>
    private static bool ContainsZendetoNamespaceReference(string sql)
    {
        var index = sql.IndexOf("zendeto.", StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            // Only a standalone "zendeto." counts; a preceding identifier character means it is
            // part of a longer name.
            if (index == 0 || !IsSqlIdentifierPart(sql[index - 1]))
            {
                return true;
            }

            index = sql.IndexOf("zendeto.", index + "zendeto.".Length, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Letters, digits, "$" and "_" count as identifier characters in every boundary check of this
    /// type.
    /// </summary>
    private static bool IsSqlIdentifierPart(char value)
    {
        return char.IsLetterOrDigit(value) || value == '$' || value == '_';
    }

    /// <summary>
    /// The SQL, without trailing semicolons, is UTF-8 encoded and written in base64 after the
    /// "rawSql64" tag, so any text, line breaks included, fits on one line.
    /// </summary>
    private static string RawSql(string sql)
    {
        return "rawSql64 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sql.Trim().TrimEnd(';').Trim()));
    }
}
