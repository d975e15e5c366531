/*
 * Lowers a planned query into SQL statement objects for ClickHouse or for PostgreSQL, and lowers
 * table and index declarations. A query's plan is a tree of relational nodes. RenderNode recurses
 * to the innermost source first, and then each step adds its clause to the SelectParts its input
 * returned. Stage records the latest clause already filled. When a step's clause would have to
 * come before that, At and Wrap turn the SELECT built so far into a FROM subquery and keep
 * renames, which Renamed applies to later clause text. ToStatement flattens the parts into a
 * SqlSelectStatement, and write nodes at the plan root become INSERT, UPDATE, DELETE or ON
 * CONFLICT statements.
 */
using System.Text;
using System.Text.RegularExpressions;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    // Clause order of a ClickHouse SELECT. A step whose clause comes before one the SELECT being
    // built already has is applied to that SELECT as a subquery; ARRAY JOIN may follow a JOIN.
    private const int SourceStage = 0, ArrayJoinStage = 2, JoinStage = 3, WhereStage = 5, GroupStage = 7, ProjectStage = 8,
        DistinctStage = 9, OrderStage = 10, LimitByStage = 11, OffsetStage = 12, LimitStage = 13, SetStage = 14, TailStage = 15;

    /// <summary>
    /// True only while LowerQueryStatement renders a top-level query that is not a write. Render,
    /// RenderInline and the set-operation case save it, clear it while rendering nested plans, and
    /// restore it in finally blocks. As a result, a format step inside a binding, a subquery or a
    /// set operand sees it false and is reported.
    /// </summary>
    private bool _formatAllowed;

    /// <summary>The FROM of a query that reads no relation; PostgreSQL leaves FROM out.</summary>
    private string NoSource => _target.PostgreSql ? "" : "system.one";

    /// <summary>A SELECT being assembled from plan nodes, innermost first.</summary>
    private sealed class SelectParts
    {
        /// <summary>
        /// The highest clause stage filled so far, from SourceStage (0) up to TailStage + 1 (16),
        /// which a format step sets. At compares a step's stage against it to decide whether the
        /// step can join this SELECT or must wrap it.
        /// </summary>
        public int Stage;
        /// <summary>
        /// FROM text. It may already end with an AS alias, which SourceHasAlias records.
        /// </summary>
        public string Source = "";
        /// <summary>
        /// Set only for a table scan that is not a CTE; prewhere and sample steps require it.
        /// </summary>
        public bool SourceIsTable;
        /// <summary>
        /// Tells ToStatement and the alias step whether Source already ends with AS, so a second
        /// alias is never appended.
        /// </summary>
        public bool SourceHasAlias;
        /// <summary>A FROM subquery that PostgreSQL before 16 needs named, unless a later step names it.</summary>
        public bool SourceNeedsAlias;
        /// <summary>The name the source's columns are qualified by.</summary>
        public string? Alias;
        /// <summary>
        /// The SAMPLE argument text. ToStatement writes it straight after the source.
        /// </summary>
        public string? Sample;
        /// <summary>
        /// JOIN, ARRAY JOIN and CROSS JOIN LATERAL texts, each with a leading space, in step order.
        /// ToStatement appends them after the source and the SAMPLE clause.
        /// </summary>
        public StringBuilder Joins = new();
        /// <summary>
        /// Each list is joined with AND. A predicate containing OR is parenthesized when its list
        /// has more than one entry.
        /// </summary>
        public List<string> Prewhere = [], Where = [], Having = [], Settings = [];
        /// <summary>
        /// Null means the SELECT still yields its input row (*). Several steps and Wrap treat a
        /// non-null list as a projection already made.
        /// </summary>
        public List<SqlSelectItem>? Items;
        public bool Distinct;
        /// <summary>
        /// Clause texts as rendered. LimitBy holds "n BY keys", and ToStatement merges it with
        /// Limit.
        /// </summary>
        public string? DistinctOn, LimitBy, Limit, Offset, Format;
        public List<string>? GroupBy;
        public List<SqlOrdering>? OrderBy;
        public List<SqlSetOperation> SetOperations = [];
        /// <summary>
        /// CTEs for this SELECT. Wrap moves them to the outer SELECT so that WITH always stays at
        /// the top.
        /// </summary>
        public List<SqlCommonTableExpression> With = [];
        /// <summary>The row the FROM gives, and the names a wrapped join's column references became.</summary>
        public ClickHouseRelRowType? Row;
        /// <summary>
        /// Maps a reference such as a qualified column to the name it left a wrapped SELECT by.
        /// Keys compare case-insensitively, because Renamed matches them with IgnoreCase.
        /// </summary>
        public Dictionary<string, string> Renames = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowers a query statement. The statement is a write when the plan's root, or the root under a
    /// returning step, is a write node; anything else renders as a SELECT.
    /// </summary>
    private SqlStatement LowerQueryStatement(QueryExpression query)
    {
        // The plan's Root is the last step of the query; its Bindings are the named sub-plans that
        // become CTEs.
        var plan = PlanQuery(query);
        // A returning step over a write becomes the write's RETURNING list.
        var (root, returning, aliases) = plan.Root switch
        {
            ClickHouseRelReturningNode { Input: ClickHouseRelDmlCommandNode dml } node => (dml, node.Projections, null),
            ClickHouseRelReturningWithNode { Input: ClickHouseRelDmlCommandNode dml } node => (dml, node.Projections, new ReturningAliasBlock(node.OldAlias, node.NewAlias)),
            _ => (plan.Root, (IReadOnlyList<ClickHouseRelProjection>)[], (ReturningAliasBlock?)null),
        };
        // Empty unless the root was a returning step, in which case its projections become the
        // RETURNING list.
        var items = returning.Select(Item).ToArray();
        // With no predicates, update and delete still get a condition: "1" for ClickHouse and an
        // empty text for PostgreSQL.
        var noFilter = _target.PostgreSql ? "" : "1";
        switch (root)
        {
            // The insert's source is rendered from the insert's input with the same bindings. An
            // open source row gives no column list, so the columns follow the table's own order.
            case ClickHouseRelInsertNode insert:
                var source = Render(plan with { Root = insert.Input });
                return new SqlInsertStatement(
                    TableSql(insert.TargetTable),
                    insert.SourceRowType.IsOpen ? [] : insert.SourceRowType.Columns.Select(column => QuoteName(column.Name)).ToArray(),
                    source,
                    items,
                    aliases);
            // Each assignment's target name is quoted. An empty RETURNING list is passed as null.
            case ClickHouseRelUpdateNode update:
                return new SqlUpdateStatement(
                    TableSql(update.TargetTable),
                    update.Assignments.Select(assignment => new SqlAssignment(QuoteName(assignment.TargetName), assignment.Value.Sql)).ToArray(),
                    And(update.Predicates) ?? noFilter,
                    items.Length == 0 ? null : items,
                    aliases);
            case ClickHouseRelDeleteNode delete:
                return new SqlDeleteStatement(TableSql(delete.TargetTable), And(delete.Predicates) ?? noFilter, items, aliases);
            // mergeInto is lowered only for PostgreSQL. On ClickHouse it falls to the next case.
            case ClickHouseRelMergeNode merge when _target.PostgreSql:
                return LowerMerge(plan, merge, items, aliases);
            case ClickHouseRelDmlCommandNode:
                return new SqlRawStatement("");
        }

        // Only a top-level query statement may carry a format step. The finally block clears the
        // flag even when rendering throws.
        _formatAllowed = true;
        try
        {
            return Render(plan);
        }
        finally
        {
            _formatAllowed = false;
        }
    }

    /// <summary>
    /// Renders without setting _formatAllowed, so any format step in the query is reported.
    /// </summary>
    private SqlSelectStatement LowerSelect(QueryExpression query) => Render(PlanQuery(query));

    /// <summary>
    /// PostgreSQL writes mergeInto as INSERT … SELECT … ON CONFLICT (keys) DO UPDATE: the keys are the
    /// target columns its on(...) compares with ==, and the inserted columns those of whenNotMatchedInsert.
    /// </summary>
    private SqlStatement LowerMerge(ClickHouseRelationPlan plan, ClickHouseRelMergeNode merge, IReadOnlyList<SqlSelectItem> returning, ReturningAliasBlock? aliases)
    {
        // Each inserted column is checked against the target table and against the merged rows
        // before the ON CONFLICT statement is built.
        var target = merge.TargetTable;
        var row = merge.Input.RowType;
        // Explicit whenNotMatchedInsert columns win. Otherwise every column of the merged rows is
        // inserted, in row order.
        var columns = merge.Merge.InsertColumns.Count > 0 ? merge.Merge.InsertColumns : row.Columns.Select(column => column.Name).ToArray();
        foreach (var name in columns)
        {
            // The target check runs only when the table's columns are known (Count > 0).
            if (target.Columns.Count > 0 && target.FindColumn(name) is null)
            {
                Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Merge target '{target.Name}' has no column '{name}'.", merge.Span);
            }
            else if (!row.IsOpen && !row.Columns.Any(column => NameEquals(column.Name, name)))
            {
                // The rows are checked only when their columns are all known, and only for names
                // the target accepted.
                Report(ClickHouseDiagnosticCodes.UnknownColumn, $"The rows merged into '{target.Name}' have no column '{name}'.{Available(new QueryContext(null, row))}", merge.Span);
            }
        }

        // Distinct drops a key named twice. For example, on(t.id == s.id and s.id == t.id) with
        // target t gives id once.
        var keys = ConflictKeys(merge.Merge.On, ShortName(target.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Without keys a diagnostic is reported, but the statement is still built with an empty
        // key list.
        if (keys.Length == 0)
        {
            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"mergeInto becomes INSERT … ON CONFLICT, so on(...) must compare target columns with ==, as in on({ShortName(target.Name)}.id == s.id).", merge.Merge.On.Span);
        }

        var source = Render(plan with { Root = merge.Input });
        // The INSERT takes the source's columns by position. If the source row is open, or its
        // names differ in set or order from columns (for example (name, id) against (id, name)),
        // the source is rewrapped as a SELECT of columns in the wanted order from "(…) AS
        // _source".
        if (row.IsOpen || !row.Columns.Select(column => column.Name).SequenceEqual(columns, StringComparer.OrdinalIgnoreCase))
        {
            source = new SqlSelectStatement(columns.Select(name => new SqlSelectItem(QuoteName(name))).ToList(), "(" + ClickHouseSqlRenderer.RenderSelect(source, inline: true) + ") AS _source");
        }

        return new SqlInsertOnConflictStatement(
            TableSql(target),
            columns.Select(QuoteName).ToArray(),
            columns.Select(QuoteName).ToArray(),
            ClickHouseSqlRenderer.RenderSelect(source, inline: false),
            keys.Select(QuoteName).ToArray(),
            merge.Assignments.Select(assignment => new SqlAssignment(QuoteName(assignment.TargetName), assignment.Value.Sql)).ToArray(),
            returning,
            aliases);

        // Walks "and" and parentheses. For each ==, it takes at most one side that is a two-part
        // name whose first part equals the target's short name. For example, on(orders.id == s.id
        // and orders.region == s.region) with target orders yields id and then region. Any other
        // operator, such as or or <, yields nothing.
        static IEnumerable<string> ConflictKeys(ZendetoExpression on, string target) => on switch
        {
            BinaryExpression { Operator: "and" } both => ConflictKeys(both.Left, target).Concat(ConflictKeys(both.Right, target)),
            BinaryExpression { Operator: "==" } equal => new[] { equal.Left, equal.Right }.OfType<QualifiedIdentifierExpression>()
                .Where(side => side.Parts.Count == 2 && NameEquals(side.Parts[0], target)).Select(side => side.Parts[1]).Take(1),
            ParenthesizedExpression inner => ConflictKeys(inner.Inner, target),
            _ => [],
        };
    }

    /// <summary>PostgreSQL's JSON_TABLE with one column; a text document is cast to jsonb.</summary>
    private string JsonTableSql(ClickHouseRelScalar json, ClickHouseRelScalar path, ClickHouseRelScalar columnPath, ClickHouseColumn column, string document) =>
        $"JSON_TABLE({document}{(Unwrap(json.Type).Family == ClickHouseTypeFamily.Text ? "::jsonb" : "")}, {path.Sql} COLUMNS ({QuoteName(column.Name)} {Unwrap(column.Type).SqlName} PATH {columnPath.Sql}))";

    /// <summary>ROWS FROM takes a function call, so an array is unnested.</summary>
    private string RowsFromSql(ClickHouseRelScalar call, string sql, string alias) =>
        $"ROWS FROM ({(call.Syntax is FunctionCallExpression ? sql : "unnest(" + sql + ")")}) WITH ORDINALITY AS {QuoteName(alias)}(value, ordinality)";

    /// <summary>
    /// A table with an empty schema name is written by its quoted name alone, unqualified.
    /// </summary>
    private string TableSql(ClickHouseTable table) =>
        table.SchemaName.Length == 0 ? QuoteName(table.Name) : QuoteName(table.SchemaName) + "." + QuoteName(table.Name);

    /// <summary>
    /// Returns null for no predicates so callers can choose a default. For example, predicates "a
    /// OR b" and "c" give "(a OR b) AND c".
    /// </summary>
    private static string? And(IReadOnlyList<ClickHouseRelScalar> predicates) =>
        predicates.Count == 0 ? null : string.Join(" AND ", predicates.Select(predicate => Parenthesize(predicate.Sql, predicates.Count)));

    /// <summary>
    /// A plain text check: a lone predicate is never wrapped, and one without " OR " is left as it
    /// is.
    /// </summary>
    private static string Parenthesize(string sql, int count) =>
        count > 1 && sql.Contains(" OR ", StringComparison.Ordinal) ? "(" + sql + ")" : sql;

    /// <summary>
    /// The root is rendered with the caller's format flag. Bindings are rendered with the flag
    /// cleared and inserted at the front of With, in binding order, ahead of any CTEs that set
    /// operations hoisted into the root.
    /// </summary>
    private SqlSelectStatement Render(ClickHouseRelationPlan plan)
    {
        var parts = RenderNode(plan.Root);
        var savedFormat = _formatAllowed;
        _formatAllowed = false;
        try
        {
            parts.With.InsertRange(0, plan.Bindings.Select(binding => new SqlCommonTableExpression(QuoteName(binding.Name), Render(binding.Plan))));
        }
        finally
        {
            _formatAllowed = savedFormat;
        }

        return ToStatement(parts);
    }

    /// <summary>
    /// Renders a nested plan as inline SELECT text for a FROM subquery, a join or a lateral join.
    /// The format flag is cleared for the nested plan and restored afterwards.
    /// </summary>
    private string RenderInline(ClickHouseRelationPlan plan)
    {
        var savedFormat = _formatAllowed;
        _formatAllowed = false;
        try
        {
            return ClickHouseSqlRenderer.RenderSelect(Render(plan), inline: true);
        }
        finally
        {
            _formatAllowed = savedFormat;
        }
    }

    /// <summary>
    /// The Core SELECT has no members for ClickHouse's own clauses, so they travel in its string
    /// members as clause text: SAMPLE, ARRAY JOIN, JOIN and PREWHERE after the FROM source,
    /// LIMIT n BY in Limit, and SETTINGS and FORMAT after the last clause present.
    /// </summary>
    private SqlSelectStatement ToStatement(SelectParts parts)
    {
        // The FROM text is built in this order: source, "AS _values" when a VALUES source needs a
        // name and has none, SAMPLE, joins, then PREWHERE. PREWHERE text is not renamed.
        var from = parts.Source + (parts.SourceNeedsAlias && !parts.SourceHasAlias ? " AS _values" : "") + (parts.Sample is null ? "" : " SAMPLE " + parts.Sample) + parts.Joins
            + (parts.Prewhere.Count == 0 ? "" : " PREWHERE " + string.Join(" AND ", parts.Prewhere.Select(predicate => Parenthesize(predicate, parts.Prewhere.Count))));
        // WHERE, HAVING, GROUP BY and ORDER BY texts pass through Renamed, so references into a
        // wrapped join use the names that join's columns left by.
        var where = parts.Where.Count == 0 ? null : string.Join(" AND ", parts.Where.Select(predicate => Parenthesize(Renamed(parts, predicate), parts.Where.Count)));
        var having = parts.Having.Count == 0 ? null : string.Join(" AND ", parts.Having.Select(predicate => Parenthesize(Renamed(parts, predicate), parts.Having.Count)));
        // LimitBy "2 BY user" with Limit "10" gives "2 BY user LIMIT 10". With only one of them
        // present, that one is used.
        var limit = parts.LimitBy is null ? parts.Limit : parts.Limit is null ? parts.LimitBy : parts.LimitBy + " LIMIT " + parts.Limit;
        // An offset without a limit gets " ROWS" appended.
        var offset = parts.Offset is not null && limit is null ? parts.Offset + " ROWS" : parts.Offset;
        var groupBy = parts.GroupBy?.Select(key => Renamed(parts, key)).ToList();
        var orderBy = parts.OrderBy?.Select(ordering => ordering with { ExpressionSql = Renamed(parts, ordering.ExpressionSql) }).ToList();
        // SETTINGS comes before FORMAT, and both go at the end of the last clause present.
        var tail = (parts.Settings.Count == 0 ? "" : " SETTINGS " + string.Join(", ", parts.Settings)) + (parts.Format is null ? "" : " FORMAT " + parts.Format);
        // The tail is attached to the last clause present, tried from OFFSET back to FROM. For
        // example, a query with only WHERE x gets "x SETTINGS …".
        if (tail.Length > 0)
        {
            if (offset is not null) offset += tail;
            else if (limit is not null) limit += tail;
            else if (orderBy is { Count: > 0 }) orderBy[^1] = new SqlOrdering(orderBy[^1].ExpressionSql + (orderBy[^1].Descending ? " DESC" : "") + tail, false);
            else if (having is not null) having += tail;
            else if (groupBy is { Count: > 0 }) groupBy[^1] += tail;
            else if (where is not null) where += tail;
            else from += tail;
        }

        // With no item list the SELECT is "*". A renamed expression that equals its alias is
        // emitted without the alias, which avoids "x AS x".
        return new SqlSelectStatement(
            parts.Items?.Select(item => Renamed(parts, item.ExpressionSql) is var sql && sql == item.Alias ? new SqlSelectItem(sql) : item with { ExpressionSql = sql }).ToList() ?? [new SqlSelectItem("*")],
            from,
            where,
            parts.DistinctOn,
            orderBy,
            limit,
            parts.With.Count == 0 ? null : parts.With,
            parts.SetOperations.Count == 0 ? null : parts.SetOperations,
            groupBy,
            having,
            offset,
            parts.Distinct);
    }

    /// <summary>
    /// Makes the SELECT built so far the FROM subquery of a new one; bindings stay on top. A join's
    /// columns (or a source's, under an extra column) leave it by name, as `u.id` where another
    /// column is also id, and the later clauses' references to them are renamed.
    /// </summary>
    private SelectParts Wrap(SelectParts parts, string? alias, SqlSelectItem? extra = null)
    {
        // PostgreSQL before 16 needs every FROM subquery named.
        alias ??= _target.PostgreSql ? "_s" + _subqueryAliasCounter++ : null;
        // CTEs move from the inner SELECT to the new outer one, so WITH is never rendered inside
        // the FROM subquery.
        var with = parts.With;
        parts.With = [];
        // A copy, so that earlier renames still apply on the outer SELECT while the inner parts
        // keep their own map.
        var renames = new Dictionary<string, string>(parts.Renames, StringComparer.OrdinalIgnoreCase);
        // An inner SELECT * over a closed row that has joins, or that gets an extra column, lists
        // its columns explicitly. A qualified column whose name occurs more than once leaves under
        // the single quoted name "qualifier.name". For example, u.id, o.id and o.total leave as
        // u.id, o.id and total, and each qualified reference is mapped to its new name.
        if (parts is { Items: null, SetOperations.Count: 0, Row: { IsOpen: false } row } && (parts.Joins.Length > 0 || extra is not null))
        {
            parts.Items = [];
            foreach (var column in row.Columns)
            {
                var duplicate = column.Qualifier is not null && row.Columns.Count(other => NameEquals(other.Name, column.Name)) > 1;
                var reference = column.Sql ?? (column.Qualifier is null ? "" : QuoteName(column.Qualifier) + ".") + QuoteName(column.Name);
                var name = QuoteName(duplicate ? column.Qualifier + "." + column.Name : column.Name);
                parts.Items.Add(duplicate || column.Sql is not null ? new SqlSelectItem(reference, name) : new SqlSelectItem(name));
                if (reference != name) renames[reference] = name;
            }
        }

        // The extra column goes after the listed columns, or after "*" when the inner SELECT had
        // no list.
        if (extra is not null) parts.Items = [.. parts.Items ?? [new SqlSelectItem("*")], extra];
        // The new parts start at SourceStage with the rendered inner SELECT as their source, so
        // every later step can add its clause again.
        return new SelectParts
        {
            Source = "(" + ClickHouseSqlRenderer.RenderSelect(ToStatement(parts), inline: true) + ")" + (alias is null ? "" : " AS " + QuoteName(alias)),
            SourceHasAlias = alias is not null,
            Alias = alias,
            Renames = renames,
            With = with,
        };
    }

    /// <summary>References to a wrapped join's columns, outside string literals, by the names they left it by.</summary>
    private string Renamed(SelectParts parts, string sql) => parts.Renames.Count == 0 ? sql : Regex.Replace(
        sql,
        "'(?:[^'\\\\]|\\\\.)*'|(?<![\\w.`\"])(?:" + string.Join("|", parts.Renames.Keys.Select(Regex.Escape)) + ")(?![\\w`\"])",
        match => parts.Renames.TryGetValue(match.Value, out var name) ? (parts.Alias is null ? "" : QuoteName(parts.Alias) + ".") + name : match.Value,
        RegexOptions.IgnoreCase);

    /// <summary>
    /// maxStage is the latest stage the SELECT may already have and still take this step. For
    /// example, a filter (WhereStage 5) after a limit (stage 13) wraps, and the WHERE then applies
    /// to the limited subquery.
    /// </summary>
    private SelectParts At(SelectParts parts, int stage, int maxStage)
    {
        if (parts.Stage > maxStage)
        {
            // A single source keeps its name, which the later steps' columns are qualified by; a
            // subquery on the left of a join needs one.
            parts = Wrap(parts, stage == JoinStage ? parts.Alias ?? "_s" + _subqueryAliasCounter++ : parts is { Joins.Length: 0, Items: null, SetOperations.Count: 0 } ? parts.Alias : null);
        }

        // Max keeps the stage from going down. An ARRAY JOIN (2) added after a JOIN (3) leaves the
        // stage at 3.
        parts.Stage = Math.Max(parts.Stage, stage);
        return parts;
    }

    /// <summary>
    /// The alias is left off when it is empty or when the expression is already the quoted alias,
    /// such as a bare column selected under its own name.
    /// </summary>
    private SqlSelectItem Item(ClickHouseRelProjection projection) =>
        new(projection.Expression.Sql, projection.Alias.Length == 0 || projection.Expression.Sql == QuoteName(projection.Alias) ? null : QuoteName(projection.Alias));

    /// <summary>ClickHouse resolves a name in WHERE, GROUP BY and ORDER BY to a SELECT alias before an input column.</summary>
    private static bool Shadows(ClickHouseRelRowType input, IReadOnlyList<ClickHouseRelProjection> projections) =>
        projections.Any(projection => input.Columns.Any(column => NameEquals(column.Name, projection.Alias))
            && !NameEquals(projection.Expression.Syntax switch { IdentifierExpression identifier => identifier.Name, QualifiedIdentifierExpression qualified => qualified.Parts[^1], _ => null }, projection.Alias));

    /// <summary>
    /// Row records the FROM's row only while the SELECT has no item list. Wrap reads it to list a
    /// join's columns.
    /// </summary>
    private SelectParts RenderNode(ClickHouseRelNode node)
    {
        var parts = RenderStep(node);
        parts.Row = parts.Items is null ? node.RowType : parts.Row;
        return parts;
    }

    /// <summary>
    /// step holds the native step attached to this node id, or the default when there is none.
    /// Filter, limit and offset nodes pick their case by its Name.
    /// </summary>
    private SelectParts RenderStep(ClickHouseRelNode node)
    {
        var step = _nativeSteps.GetValueOrDefault(node.Id.Value);
        switch (node)
        {
            // Alias falls back to the relation name, so later columns can be qualified by it, even
            // though SourceHasAlias stays false.
            case ClickHouseRelTableScanNode scan:
                return new SelectParts
                {
                    Source = (scan.IsCte ? QuoteName(scan.RelationName) : TableSql(scan.Table)) + (scan.Alias is null ? "" : " AS " + QuoteName(scan.Alias)),
                    SourceIsTable = !scan.IsCte,
                    SourceHasAlias = scan.Alias is not null,
                    Alias = scan.Alias ?? scan.RelationName,
                };
            case ClickHouseRelTableFunctionScanNode function:
                return new SelectParts
                {
                    Source = QuoteQualified(function.Name) + "(" + string.Join(", ", function.Arguments.Select(argument => argument.Sql)) + ")" + (function.Alias is null ? "" : " AS " + QuoteName(function.Alias)),
                    SourceHasAlias = function.Alias is not null,
                    Alias = function.Alias ?? ShortName(function.Name),
                };
            case ClickHouseRelSubqueryNode subquery:
                return new SelectParts
                {
                    Source = "(" + RenderInline(subquery.InnerPlan) + ")" + (subquery.Alias is null ? "" : " AS " + QuoteName(subquery.Alias)),
                    SourceHasAlias = subquery.Alias is not null,
                    Alias = subquery.Alias,
                };
            // VALUES becomes a UNION ALL of single-row SELECTs. PostgreSQL needs the subquery
            // named, which ToStatement does with _values when no alias is given.
            case ClickHouseRelValuesNode values:
                return new SelectParts
                {
                    Source = "(" + string.Join(" UNION ALL ", values.Rows.Select(row => "SELECT " + string.Join(", ", row.Fields.Select(field => field.Value.Sql + " AS " + QuoteName(field.Name))))) + ")"
                        + (values.Alias.Length == 0 ? "" : " AS " + QuoteName(values.Alias)),
                    SourceNeedsAlias = _target.PostgreSql,
                    SourceHasAlias = values.Alias.Length > 0,
                    Alias = values.Alias.Length == 0 ? null : values.Alias,
                };
            // The alias is the first output column's qualifier, or a new _j name, so the
            // JSON_TABLE columns can be qualified.
            case ClickHouseRelJsonTableNode json when _target.PostgreSql:
            {
                var alias = json.RowType.Columns[0].Qualifier ?? "_j" + _subqueryAliasCounter++;
                return new SelectParts { Source = JsonTableSql(json.Json, json.Path, json.ColumnPath, json.OutputColumns[0], json.Json.Sql) + " AS " + QuoteName(alias), SourceHasAlias = true, Alias = alias };
            }
            case ClickHouseRelRowsFromWithOrdinalityNode rowsFrom when _target.PostgreSql:
            {
                var alias = rowsFrom.Alias ?? "_r" + _subqueryAliasCounter++;
                return new SelectParts { Source = RowsFromSql(rowsFrom.FunctionCall, rowsFrom.FunctionCall.Sql, alias), SourceHasAlias = true, Alias = alias };
            }
            // On ClickHouse, each element of the extracted raw array becomes a row of system.one
            // via ARRAY JOIN, and the column's value is extracted as the output type. The subquery
            // has no alias.
            case ClickHouseRelJsonTableNode json:
                return new SelectParts
                {
                    Source = $"(SELECT JSONExtract(_item{JsonPathKeys(json.ColumnPath)}, '{Unwrap(json.OutputColumns[0].Type).SqlName}') AS {QuoteName(json.OutputColumns[0].Name)} FROM system.one ARRAY JOIN JSONExtractArrayRaw({json.Json.Sql}{JsonPathKeys(json.Path)}) AS _item)",
                };
            // arrayEnumerate gives positions from 1, matching WITH ORDINALITY. The call text
            // appears twice, once for values and once for positions.
            case ClickHouseRelRowsFromWithOrdinalityNode rowsFrom:
                return new SelectParts
                {
                    Source = $"(SELECT value, ordinality FROM system.one ARRAY JOIN {rowsFrom.FunctionCall.Sql} AS value, arrayEnumerate({rowsFrom.FunctionCall.Sql}) AS ordinality)" + (rowsFrom.Alias is null ? "" : " AS " + QuoteName(rowsFrom.Alias)),
                    SourceHasAlias = rowsFrom.Alias is not null,
                    Alias = rowsFrom.Alias,
                };
            case ClickHouseRelSourceNode source:
                return new SelectParts { Source = source.Source is TableSource table ? QuoteQualified(table.Name) : NoSource };
            // PREWHERE is added without At and without wrapping. A misplaced prewhere is reported,
            // but its predicates are still added.
            case ClickHouseRelFilterNode filter when step.Step is { Name: "prewhere" }:
            {
                var parts = RenderNode(filter.Input);
                if (!parts.SourceIsTable || parts.Stage > WhereStage)
                {
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "prewhere must follow a table source, before any select, group, join or limit step.", filter.Span);
                }

                parts.Prewhere.AddRange(filter.Predicates.Select(predicate => predicate.Sql));
                return parts;
            }
            // A second sample step is reported and replaces the first one's argument.
            case ClickHouseRelFilterNode filter when step.Step is { Name: "sample" }:
            {
                var parts = RenderNode(filter.Input);
                if (!parts.SourceIsTable || parts.Stage > WhereStage || parts.Sample is not null)
                {
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "sample must follow a table source (once), before any select, group, join or limit step.", filter.Span);
                }

                parts.Sample = step.Arguments.FirstOrDefault()?.Sql;
                return parts;
            }
            // SETTINGS must end the SELECT. Over a set operation or an existing FORMAT the SELECT
            // is wrapped first. TailStage then makes any later clause wrap.
            case ClickHouseRelFilterNode filter when step.Step is { Name: "settings" }:
            {
                var parts = RenderNode(filter.Input);
                parts = parts.SetOperations.Count > 0 || parts.Format is not null ? Wrap(parts, null) : parts;
                parts.Settings.AddRange(step.Arguments.Select(argument => argument.Sql));
                parts.Stage = TailStage;
                return parts;
            }
            // FORMAT is reported outside a top-level query but still added. Stage 16 exceeds every
            // maxStage, so any later step wraps.
            case ClickHouseRelFilterNode filter when step.Step is { Name: "format" }:
            {
                var parts = RenderNode(filter.Input);
                if (!_formatAllowed)
                {
                    Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "format applies only to a query statement's result, not to a view, binding or subquery.", filter.Span);
                }

                parts = parts.SetOperations.Count > 0 || parts.Format is not null ? Wrap(parts, null) : parts;
                parts.Format = step.Arguments.FirstOrDefault()?.Sql;
                parts.Stage = TailStage + 1;
                return parts;
            }
            // A filter just after an aggregate (stage 6–7 with GroupBy set) becomes HAVING. After
            // a projection (stage 8) or later it wraps, and otherwise it becomes WHERE.
            case ClickHouseRelFilterNode filter:
            {
                var parts = RenderNode(filter.Input);
                if (parts.Stage is > WhereStage and <= GroupStage && parts.GroupBy is not null)
                {
                    parts.Having.AddRange(filter.Predicates.Select(predicate => predicate.Sql));
                    return parts;
                }

                parts = At(parts, WhereStage, WhereStage);
                parts.Where.AddRange(filter.Predicates.Select(predicate => predicate.Sql));
                return parts;
            }
            // ARRAY JOIN may follow a JOIN in the same SELECT, because its maxStage is JoinStage.
            case ClickHouseRelProjectNode { ProjectKind: ClickHouseRelProjectKind.NativeArrayJoin } arrayJoin:
            {
                var parts = At(RenderNode(arrayJoin.Input), ArrayJoinStage, JoinStage);
                var projection = arrayJoin.Projections[0];
                var keyword = step.Step?.Name == "leftArrayJoin" ? " LEFT ARRAY JOIN " : " ARRAY JOIN ";
                parts.Joins.Append(keyword).Append(Renamed(parts, projection.Expression.Sql));
                if (projection.Expression.Sql != QuoteName(projection.Alias))
                {
                    parts.Joins.Append(" AS ").Append(QuoteName(projection.Alias));
                }

                return parts;
            }
            // maxStage is JoinStage when an alias shadows an input column, so a WHERE or later
            // clause is wrapped below the projection. It is OrderStage when the projection can
            // share the SELECT with an ORDER BY, and WhereStage otherwise.
            case ClickHouseRelProjectNode project:
            {
                // A projection without calls (so without aggregates) over only an ORDER BY stays in
                // its SELECT; one whose alias hides an input column the clauses below it read goes over them.
                var input = RenderNode(project.Input);
                // "No calls" is judged by the text having no '('.
                var merges = input is { Items: null, Distinct: false, DistinctOn: null, Stage: <= OrderStage } && project.Projections.All(projection => !projection.Expression.Sql.Contains('('));
                var parts = At(input, ProjectStage, Shadows(project.Input.RowType, project.Projections) ? JoinStage : merges ? OrderStage : WhereStage);
                var projections = project.Projections;
                // An added column whose alias names an input column replaces that column in place.
                // Any other added column goes after the input row.
                if (project.ProjectKind is ClickHouseRelProjectKind.AddColumn or ClickHouseRelProjectKind.TypedAddColumn)
                {
                    var replaced = projections.Where(projection => project.Input.RowType.Columns.Any(column => NameEquals(column.Name, projection.Alias))).ToArray();
                    if (_target.PostgreSql && replaced.Length > 0)
                    {
                        // PostgreSQL has no * REPLACE: the row is listed with the new values in place.
                        if (project.Input.RowType.IsOpen)
                        {
                            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "PostgreSQL cannot replace a column of a row whose columns are not all known; select the columns instead.", project.Span);
                        }

                        // Each input column is selected, or replaced by the projection of the same
                        // name. The new columns follow.
                        parts.Items = [.. project.Input.RowType.Columns.Select(column => Item(replaced.FirstOrDefault(projection => NameEquals(projection.Alias, column.Name)) ?? new ClickHouseRelProjection(ColumnReference(column, project.Input.RowType), column.Name))), .. projections.Except(replaced).Select(Item)];
                        return parts;
                    }

                    // ClickHouse writes replacements as, for example, "* REPLACE (price * 2 AS
                    // price)", followed by the new columns.
                    var star = replaced.Length == 0 ? "*" : "* REPLACE (" + string.Join(", ", replaced.Select(projection => projection.Expression.Sql + " AS " + QuoteName(projection.Alias))) + ")";
                    parts.Items = [new SqlSelectItem(star), .. projections.Except(replaced).Select(Item)];
                }
                else if (project.Input.RowType.IsOpen && project.ProjectKind is ClickHouseRelProjectKind.RemoveColumn or ClickHouseRelProjectKind.TypedRemoveColumn)
                {
                    var removed = project.ProjectKind == ClickHouseRelProjectKind.TypedRemoveColumn ? project.TypeColumns.Select(column => column.Name) : [];
                    if (_target.PostgreSql)
                    {
                        Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "PostgreSQL has no * EXCEPT, so a column can only be removed from a row whose columns are all known.", project.Span);
                    }

                    parts.Items = [new SqlSelectItem("*" + (removed.Any() ? " EXCEPT (" + string.Join(", ", removed.Select(QuoteName)) + ")" : ""))];
                }
                else
                {
                    // Every other projection replaces the item list outright.
                    parts.Items = projections.Select(Item).ToList();
                }

                return parts;
            }
            // Nothing is rendered when the row is open, or when its names already match the
            // expected ones in order. Otherwise the expected columns are selected by name.
            case ClickHouseRelRowShapeNode rowShape:
            {
                var parts = RenderNode(rowShape.Input);
                if (rowShape.Input.RowType.IsOpen
                    || rowShape.Input.RowType.Columns.Select(column => column.Name).SequenceEqual(rowShape.ExpectedColumns.Select(column => column.Name), StringComparer.OrdinalIgnoreCase))
                {
                    return parts;
                }

                parts = At(parts, ProjectStage, WhereStage);
                parts.Items = rowShape.ExpectedColumns.Select(column => new SqlSelectItem(QuoteName(column.Name))).ToList();
                return parts;
            }
            // The row's column names follow the group keys and then the aggregates by position.
            // For example, keys (region) and aggregates (count()) with row (region, n) give region
            // and count() AS n.
            case ClickHouseRelAggregateNode aggregate:
            {
                var names = aggregate.RowType.Columns.Select(column => column.Name).ToArray();
                var items = aggregate.GroupKeys.Concat(aggregate.Aggregates).Select((scalar, index) => new ClickHouseRelProjection(scalar, names[index])).ToArray();
                var parts = At(RenderNode(aggregate.Input), GroupStage, Shadows(aggregate.Input.RowType, items) ? JoinStage : WhereStage);
                parts.GroupBy = aggregate.GroupKeys.Select(key => key.Sql).ToList();
                parts.Items = items.Select(Item).ToList();
                if (aggregate.Having is not null)
                {
                    parts.Having.Add(aggregate.Having.Sql);
                }

                return parts;
            }
            // The right side is a table or CTE, a named subquery, or a source written by qualified
            // name. Renamed fixes the ON text for a left side that was wrapped.
            case ClickHouseRelJoinNode join:
            {
                var parts = At(RenderNode(join.Input), JoinStage, JoinStage);
                var right = join.Right switch
                {
                    ClickHouseRelTableScanNode scan => (scan.IsCte ? QuoteName(scan.RelationName) : TableSql(scan.Table)) + (scan.Alias is null ? "" : " AS " + QuoteName(scan.Alias)),
                    ClickHouseRelSubqueryNode subquery => "(" + RenderInline(subquery.InnerPlan) + ") AS " + QuoteName(join.Alias),
                    _ => QuoteQualified(join.SourceName),
                };
                // INNER JOIN ON the literal TRUE is written as CROSS JOIN.
                var cross = join.Kind == "CROSS" || (join.Kind == "INNER" && join.On.Syntax is LiteralExpression { Kind: LiteralKind.Boolean, Text: "TRUE" });
                parts.Joins.Append(cross ? " CROSS JOIN " + right : $" {join.Kind} JOIN {right} ON {Renamed(parts, join.On.Sql)}");
                return parts;
            }
            // On ClickHouse a lateral subquery is written as a plain CROSS JOIN subquery.
            case ClickHouseRelLateralSubqueryNode lateral:
            {
                var parts = At(RenderNode(lateral.Input), JoinStage, JoinStage);
                parts.Joins.Append(_target.PostgreSql ? " CROSS JOIN LATERAL (" : " CROSS JOIN (").Append(RenderInline(lateral.InnerPlan)).Append(") AS ").Append(QuoteName(lateral.Alias));
                return parts;
            }
            case ClickHouseRelLateralJsonTableNode lateralJson when _target.PostgreSql:
            {
                var parts = At(RenderNode(lateralJson.Input), JoinStage, JoinStage);
                parts.Joins.Append(" CROSS JOIN LATERAL ").Append(JsonTableSql(lateralJson.Json, lateralJson.Path, lateralJson.ColumnPath, lateralJson.OutputColumns[0], Renamed(parts, lateralJson.Json.Sql)))
                    .Append(" AS ").Append(QuoteName(lateralJson.Alias));
                return parts;
            }
            case ClickHouseRelLateralRowsFromWithOrdinalityNode lateralRows when _target.PostgreSql:
            {
                var parts = At(RenderNode(lateralRows.Input), JoinStage, JoinStage);
                parts.Joins.Append(" CROSS JOIN LATERAL ").Append(RowsFromSql(lateralRows.FunctionCall, Renamed(parts, lateralRows.FunctionCall.Sql), lateralRows.Alias));
                return parts;
            }
            // On ClickHouse the lateral JSON table is an ARRAY JOIN over the extracted raw array,
            // and its element is named with the alias plus "_item".
            case ClickHouseRelLateralJsonTableNode lateralJson:
            {
                var parts = At(RenderNode(lateralJson.Input), ArrayJoinStage, JoinStage);
                parts.Joins.Append($" ARRAY JOIN JSONExtractArrayRaw({Renamed(parts, lateralJson.Json.Sql)}{JsonPathKeys(lateralJson.Path)}) AS {QuoteName(lateralJson.Alias + "_item")}");
                return parts;
            }
            // The value and its 1-based position are named with the alias plus "_value" and plus
            // "_ordinality".
            case ClickHouseRelLateralRowsFromWithOrdinalityNode lateralRows:
            {
                var parts = At(RenderNode(lateralRows.Input), ArrayJoinStage, JoinStage);
                var call = Renamed(parts, lateralRows.FunctionCall.Sql);
                parts.Joins.Append($" ARRAY JOIN {call} AS {QuoteName(lateralRows.Alias + "_value")}, arrayEnumerate({call}) AS {QuoteName(lateralRows.Alias + "_ordinality")}");
                return parts;
            }
            // A sort after a limit, distinct or later clause wraps, so it orders the already
            // limited rows.
            case ClickHouseRelSortNode sort:
            {
                var parts = At(RenderNode(sort.Input), OrderStage, OrderStage);
                parts.OrderBy = sort.Orderings.Select(ordering => new SqlOrdering(ordering.Expression.Sql, ordering.Descending)).ToList();
                return parts;
            }
            // DISTINCT can only join a SELECT up to its projection. After an ORDER BY it wraps.
            case ClickHouseRelDistinctNode distinct:
            {
                var parts = At(RenderNode(distinct.Input), DistinctStage, ProjectStage);
                parts.Distinct = true;
                return parts;
            }
            case ClickHouseRelDistinctOnNode distinctOn:
            {
                var parts = At(RenderNode(distinctOn.Input), DistinctStage, ProjectStage);
                parts.DistinctOn = Renamed(parts, string.Join(", ", distinctOn.Expressions.Select(expression => expression.Sql)));
                return parts;
            }
            // The first argument is the count and the rest are the BY keys. For example,
            // limitBy(2, user) gives "2 BY user".
            case ClickHouseRelLimitNode limitBy when step.Step is { Name: "limitBy" }:
            {
                var parts = At(RenderNode(limitBy.Input), LimitByStage, OrderStage);
                parts.LimitBy = Renamed(parts, step.Arguments[0].Sql + " BY " + string.Join(", ", step.Arguments.Skip(1).Select(argument => argument.Sql)));
                return parts;
            }
            // A limit after an offset (stage 12) stays in the same SELECT; a limit after another
            // limit wraps.
            case ClickHouseRelLimitNode limit:
            {
                var parts = At(RenderNode(limit.Input), LimitStage, OffsetStage);
                parts.Limit = limit.Count.Sql;
                return parts;
            }
            // A limit node and an offset node from the same span, with no native step on either,
            // come from one limit(count, offset) call. The offset is set on the same SELECT
            // without At.
            case ClickHouseRelOffsetNode offset when offset.Input is ClickHouseRelLimitNode limit && limit.Span == offset.Span && step.Step is null && !_nativeSteps.ContainsKey(limit.Id.Value):
            {
                // limit(count, offset) is one step: skip, then take.
                var parts = RenderNode(limit);
                parts.Offset = offset.Count.Sql;
                return parts;
            }
            // An offset after a limit (stage 13) wraps, so the offset skips rows of the limited
            // result.
            case ClickHouseRelOffsetNode offset:
            {
                var parts = At(RenderNode(offset.Input), OffsetStage, LimitByStage);
                parts.Offset = offset.Count.Sql;
                return parts;
            }
            // The predicate becomes an extra column named _qualify plus a counter, computed in the
            // wrapped SELECT. The outer SELECT filters on it and then drops it.
            case ClickHouseRelQualifyNode qualify:
            {
                // QUALIFY is lowered as a filter over a subquery that computes the predicate as a
                // column, which every ClickHouse version runs.
                var parts = At(RenderNode(qualify.Input), ProjectStage, ProjectStage);
                var column = "_qualify" + _subqueryAliasCounter++;
                parts = Wrap(parts, null, new SqlSelectItem(qualify.Predicate.Sql, column));
                parts.Where.Add(column);
                // PostgreSQL lists the input columns by name when they are all known; otherwise "*
                // EXCEPT" removes the extra column.
                parts.Items = _target.PostgreSql && !qualify.Input.RowType.IsOpen
                    ? qualify.Input.RowType.Columns.Select(input => new SqlSelectItem(QuoteName(input.Name))).ToList()
                    : [new SqlSelectItem($"* EXCEPT ({column})")];
                parts.Stage = ProjectStage;
                return parts;
            }
            // A bare source with no alias, sample or join takes the alias directly. Any other
            // SELECT is wrapped under it.
            case ClickHouseRelAliasNode alias:
            {
                var parts = RenderNode(alias.Input);
                if (parts.Stage == SourceStage && !parts.SourceHasAlias && parts.Sample is null && parts.Joins.Length == 0)
                {
                    parts.Source += " AS " + QuoteName(alias.Alias);
                    parts.SourceHasAlias = true;
                    parts.Alias = alias.Alias;
                    return parts;
                }

                return Wrap(parts, alias.Alias);
            }
            // UNION, EXCEPT and INTERSECT get DISTINCT. Other operators, such as UNION ALL, pass
            // through unchanged.
            case ClickHouseRelSetOpNode setOp:
            {
                var parts = RenderNode(setOp.Input);
                var op = setOp.Operator is "UNION" or "EXCEPT" or "INTERSECT" ? setOp.Operator + " DISTINCT" : setOp.Operator;
                // A SELECT past its projection wraps, unless it is already a set operation whose
                // operators all equal this one, so "a UNION ALL b UNION ALL c" stays flat.
                if (parts.Stage > ProjectStage && !(parts.Stage == SetStage && parts.SetOperations.All(existing => existing.Operator == op)))
                {
                    parts = Wrap(parts, null);
                }

                var savedFormat = _formatAllowed;
                _formatAllowed = false;
                try
                {
                    // The right operand's CTEs are hoisted into this SELECT's With, and the
                    // operand keeps none of its own.
                    var right = Render(setOp.RightPlan);
                    parts.With.AddRange(right.With ?? []);
                    parts.SetOperations.Add(new SqlSetOperation(op, right with { With = null }));
                }
                finally
                {
                    _formatAllowed = savedFormat;
                }

                parts.Stage = SetStage;
                return parts;
            }
            // On PostgreSQL, a returning step not at the root is reported and its input is
            // rendered in its place.
            case ClickHouseRelReturningNode or ClickHouseRelReturningWithNode when _target.PostgreSql:
                Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "returning and returningWith can only follow insert, update, delete or mergeInto at the end of a query statement.", node.Span);
                return RenderNode(node is ClickHouseRelReturningNode plain ? plain.Input : ((ClickHouseRelReturningWithNode)node).Input);
            // On ClickHouse, a returning step is rendered as its input.
            case ClickHouseRelReturningNode returning:
                return RenderNode(returning.Input);
            case ClickHouseRelReturningWithNode returningWith:
                return RenderNode(returningWith.Input);
            // A write inside a view, binding or subquery is reported, and only its input is
            // rendered.
            case ClickHouseRelDmlCommandNode dml:
                Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "insert, update and delete can only end a query statement, not a view, binding or subquery.", dml.Span);
                return RenderNode(dml.Input);
            default:
                return new SelectParts { Source = NoSource };
        }
    }

    /// <summary>
    /// WITHOUT OVERLAPS is version-gated on PostgreSQL and reported on ClickHouse. The flag is
    /// still passed to the statement in both cases.
    /// </summary>
    private SqlStatement LowerTable(TableDeclarationStatement table)
    {
        if (table.WithoutOverlaps is not null && _target.PostgreSql && _target.Major < 18)
        {
            Report(ClickHouseDiagnosticCodes.VersionGate, $"withoutOverlaps (PRIMARY KEY … WITHOUT OVERLAPS) needs PostgreSQL 18 or newer; the target is {_target.VersionText}.", table.WithoutOverlaps.Span);
        }
        else if (table.WithoutOverlaps is not null && !_target.PostgreSql)
        {
            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no WITHOUT OVERLAPS constraints.", table.WithoutOverlaps.Span);
        }

        var columns = new List<SqlColumnDefinition>();
        foreach (var column in table.Columns)
        {
            var type = ResolveTypeName(column.TypeName);
            // A type that resolves to "unknown" is reported, and that type name is still emitted.
            if (type.SqlName == "unknown")
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{column.Name}' of table '{table.Name}' has no type.", column.Span);
            }

            // A name is a duplicate when a column before it has the same name, compared
            // case-insensitively. Only the second and later occurrences are reported.
            if (table.Columns.TakeWhile(other => other != column).Any(other => NameEquals(other.Name, column.Name)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Table '{table.Name}' declares column '{column.Name}' twice.", column.Span);
            }

            columns.Add(new SqlColumnDefinition(QuoteName(column.Name), type.SqlName));
        }

        return new SqlCreateTableStatement(QuoteQualified(QualifyTable(table.Name)), columns, table.WithoutOverlaps);
    }

    /// <summary>
    /// ClickHouse indexes are data-skipping indexes added to a MergeTree table: the method names
    /// the index type (minmax when none is given); unique and partial indexes do not exist.
    /// </summary>
    private SqlStatement LowerIndex(IndexDeclarationStatement index)
    {
        // PostgreSQL indexes use CREATE INDEX, built in LowerPostgreSqlIndex.
        if (_target.PostgreSql)
        {
            return LowerPostgreSqlIndex(index);
        }

        // Unique and predicate are reported and then left out of the ALTER TABLE text.
        if (index.Unique)
        {
            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no unique indexes; its indexes only skip data.", index.Span);
        }

        if (index.Predicate is not null)
        {
            Report(ClickHouseDiagnosticCodes.UnsupportedFeature, "ClickHouse has no partial indexes, so an index cannot have a predicate.", index.Predicate.Span);
        }

        var table = FindTable(index.TableName, index.Span);
        if (table is null)
        {
            Report(ClickHouseDiagnosticCodes.UnknownSource, $"Unknown index table '{index.TableName}'.", index.Span);
        }

        // An unknown table gives an open, empty row, so the expressions are still lowered after
        // the diagnostic.
        var context = new QueryContext(null, table is null ? new ClickHouseRelRowType([], IsOpen: true) : Row(table.Columns, null));
        var expressions = index.Expressions.Select(expression => Scalar(expression, context).Sql).ToArray();
        // No method gives minmax, "set" gives set(0), and any other method text is used as the
        // index type as written.
        var type = index.Method switch
        {
            null or "" => "minmax",
            "set" => "set(0)",
            var method => method,
        };
        return new SqlRawStatement($"ALTER TABLE {(table is null ? QuoteQualified(index.TableName) : TableSql(table))} ADD INDEX {QuoteName(index.Name)} ({string.Join(", ", expressions)}) TYPE {type} GRANULARITY 1");
    }

    /// <summary>PostgreSQL: CREATE [UNIQUE] INDEX name ON table [USING method] (expressions) [WHERE predicate].</summary>
    private SqlStatement LowerPostgreSqlIndex(IndexDeclarationStatement index)
    {
        // Same lookup and expression context as the ClickHouse form. The unique flag, the method
        // and the predicate are all kept.
        var table = FindTable(index.TableName, index.Span);
        if (table is null)
        {
            Report(ClickHouseDiagnosticCodes.UnknownSource, $"Unknown index table '{index.TableName}'.", index.Span);
        }

        var context = new QueryContext(null, table is null ? new ClickHouseRelRowType([], IsOpen: true) : Row(table.Columns, null));
        var expressions = string.Join(", ", index.Expressions.Select(expression => Scalar(expression, context).Sql));
        var predicate = index.Predicate is null ? "" : " WHERE " + Condition(index.Predicate, context).Sql;
        var method = string.IsNullOrEmpty(index.Method) ? "" : " USING " + index.Method;
        return new SqlRawStatement($"CREATE {(index.Unique ? "UNIQUE " : "")}INDEX {QuoteName(index.Name)} ON {(table is null ? QuoteQualified(index.TableName) : TableSql(table))}{method} ({expressions}){predicate}");
    }
}
