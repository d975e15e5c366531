using System.Text.RegularExpressions;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed record ClickHouseSqlSemanticCheckResult(SqlDialectParseResult Parse, IReadOnlyList<ZendetoDiagnostic> Diagnostics)
{
    public bool HasErrors => Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);
}

/// <summary>
/// Checks native ClickHouse SQL: version-gate and parse findings first, then (only when the parse
/// is clean) each statement's metadata against the catalog. Relations are looked up among CTEs,
/// tables and views declared in the same text, then the catalog. Columns are checked only where
/// every source's columns are known, and only at the statement's top level; WHERE, GROUP BY and
/// nested queries are not checked for columns. Unqualified function and table-function names are
/// built-ins, as in the lowerer. PgSqlSemanticChecker runs the same checks through its NativeSqlDialect.
/// </summary>
public static partial class ClickHouseSqlSemanticChecker
{
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    private static readonly HashSet<string> FromClauseEnds = new(
        ["WHERE", "PREWHERE", "GROUP", "HAVING", "ORDER", "LIMIT", "OFFSET", "SETTINGS", "WINDOW", "QUALIFY", "UNION", "EXCEPT", "INTERSECT", "FORMAT", "INTO", "SELECT"],
        Names);

    private sealed record Context(
        string Sql,
        SourceText Text,
        NativeSqlDialect Dialect,
        Dictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> LocalTables,
        HashSet<string> LocalRoutines,
        List<ZendetoDiagnostic> Diagnostics);

    /// <summary>Names that may qualify a source's columns; Columns is null when they are not known.</summary>
    private sealed record Source(IReadOnlyList<string> Names, IReadOnlyCollection<string>? Columns);

    public static ClickHouseSqlSemanticCheckResult Check(string sql, ClickHouseCatalog catalog, ClickHouseVersion version) =>
        Check(sql, catalog, version, SqlDialectParserRegistry.Resolve("clickhouse").Parse(sql));

    public static ClickHouseSqlSemanticCheckResult Check(string sql, ClickHouseCatalog catalog, ClickHouseVersion version, SqlDialectParseResult parsed) =>
        Check(sql, NativeSqlDialect.ClickHouse(catalog, version), parsed);

    internal static ClickHouseSqlSemanticCheckResult Check(string sql, NativeSqlDialect dialect, SqlDialectParseResult parsed)
    {
        var text = SourceText.From(sql);
        var diagnostics = dialect.VersionGate(sql, text.GetSpan(0, sql.Length)).Concat(parsed.Diagnostics).ToList();
        if (!parsed.HasErrors)
        {
            var context = new Context(sql, text, dialect, new(Names), new(Names), diagnostics);
            foreach (var statement in parsed.Statements)
            {
                Declare(context, statement);
            }

            foreach (var statement in parsed.Statements)
            {
                CheckStatement(context, statement);
            }
        }

        // Nested CTEs are listed by every enclosing query, so the same finding can come twice.
        return new(parsed, diagnostics.DistinctBy(diagnostic => (diagnostic.Code, diagnostic.Span, diagnostic.Message)).ToArray());
    }

    /// <summary>Tables, views and routines created anywhere in the text are known to all its statements.</summary>
    private static void Declare(Context context, SqlDialectParsedStatement statement)
    {
        if (statement.Metadata.DeclaredObject is not { } name)
        {
            return;
        }

        var metadata = statement.Metadata;
        switch (statement.NodeKind)
        {
            case "create_table_statement" or "create_view_statement" or "create_materialized_view_statement":
                var columns = statement.NodeKind == "create_table_statement" ? metadata.TableColumns
                    : metadata.SelectProjections.Any(projection => projection.IsStar) ? [] : metadata.ViewColumns;
                context.LocalTables[name.Key] = columns;
                context.LocalTables.TryAdd(name.Name, columns);
                break;
            case "create_function_statement" or "create_procedure_statement":
                context.LocalRoutines.Add(name.Key);
                context.LocalRoutines.Add(name.Name);
                break;
        }
    }

    private static void CheckStatement(Context context, SqlDialectParsedStatement statement)
    {
        var metadata = statement.Metadata;
        var ctes = new Dictionary<string, SqlDialectStatementMetadata>(Names);
        foreach (var cte in metadata.SelectDetails?.CommonTableExpressions ?? [])
        {
            ctes.TryAdd(cte.Name, cte.Query);
        }

        foreach (var nested in Nested(metadata))
        {
            Sources(context, statement.Span, nested, ctes);
        }

        var sources = Sources(context, statement.Span, metadata, ctes);
        if (metadata.RoutineCall is { } call)
        {
            CheckRoutine(context, statement.Span, call, builtins: false);
        }

        if (statement.NodeKind == "refresh_materialized_view_statement" && metadata.DeclaredObject is { } view)
        {
            Relation(context, statement.Span, view, null, ctes);
        }

        CheckColumns(context, statement, metadata, sources);
    }

    private static IEnumerable<SqlDialectStatementMetadata> Nested(SqlDialectStatementMetadata metadata) =>
        (metadata.SelectDetails?.CommonTableExpressions.Select(cte => cte.Query) ?? [])
        .Concat(metadata.SelectDetails?.Joins.Select(join => join.Query).OfType<SqlDialectStatementMetadata>() ?? [])
        .Concat(metadata.SelectDetails?.LateralSubqueryJoins?.Select(join => join.Query) ?? [])
        .SelectMany(query => Nested(query).Prepend(query));

    /// <summary>
    /// Reports unknown relations and routines of one query and returns its sources, with a nameless
    /// source of unknown columns when the query reads from something the metadata does not list (a
    /// subquery or table function in FROM, ROWS FROM, JSON_TABLE, a lateral join).
    /// </summary>
    private static List<Source> Sources(Context context, SourceSpan span, SqlDialectStatementMetadata metadata, IReadOnlyDictionary<string, SqlDialectStatementMetadata> ctes)
    {
        var details = metadata.SelectDetails;
        var tableFunctions = new[] { details?.FunctionSource, metadata.RowsFrom?.FunctionCall }
            .Concat(details?.RowsFromJoins?.Select(join => join.Source.FunctionCall) ?? [])
            .Concat(metadata.SelectProjections.Select(projection => projection.Invocation?.Call));
        foreach (var call in tableFunctions.OfType<SqlDialectRoutineCall>())
        {
            CheckRoutine(context, span, call, builtins: true);
        }

        var sources = new List<Source>();
        foreach (var (relation, alias) in new (SqlDialectObjectName?, string?)[] { (metadata.SelectBaseRelation, details?.BaseAlias), (metadata.UpdateTarget, null) })
        {
            if (relation is not null)
            {
                sources.Add(Relation(context, span, relation, alias, ctes));
            }
        }

        foreach (var join in details?.Joins ?? [])
        {
            // A subquery join has no Source (the parser passes null), only its Query.
            sources.Add(join.Source is { } joined
                ? Relation(context, span, joined, join.Alias, ctes)
                : new Source([join.Alias], join.Query is { } query ? OutputColumns(query) : null));
        }

        if (metadata.SelectBaseRelation is null
            || details?.FunctionSource is not null
            || metadata.RowsFrom is not null
            || metadata.JsonTable is not null
            || details?.RowsFromJoins is { Count: > 0 }
            || details?.LateralSubqueryJoins is { Count: > 0 })
        {
            sources.Add(new Source([], null));
        }

        return sources;
    }

    private static Source Relation(Context context, SourceSpan span, SqlDialectObjectName name, string? alias, IReadOnlyDictionary<string, SqlDialectStatementMetadata> ctes)
    {
        IReadOnlyCollection<string>? columns = null;
        if (name.Parts.Count == 1 && ctes.TryGetValue(name.Name, out var cte))
        {
            columns = OutputColumns(cte);
        }
        else if (FindTable(context, name) is { } table)
        {
            columns = table.Count > 0 ? table.Select(column => column.Name).ToArray() : null;
        }
        else
        {
            Report(context, context.Dialect.UnknownSourceCode, $"Unknown source '{name.Key}': no table, view or CTE has that name.", Locate(context, span, name.Key));
        }

        return new Source(string.IsNullOrWhiteSpace(alias) ? [name.Name] : [alias, name.Name], columns);
    }

    /// <summary>Declared in the text, then the catalog.</summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration>? FindTable(Context context, SqlDialectObjectName name) =>
        context.LocalTables.GetValueOrDefault(name.Key)
        ?? context.Dialect.FindTable(name.Schema.Length == 0 ? null : name.Schema, name.Name);

    private static IReadOnlyCollection<string>? OutputColumns(SqlDialectStatementMetadata query) =>
        query.SelectProjections.Count > 0 && query.SelectProjections.All(projection => !projection.IsStar && !string.IsNullOrWhiteSpace(projection.Name))
            ? query.SelectProjections.Select(projection => projection.Name).ToArray()
            : null;

    /// <summary>With builtins, an unqualified name is a built-in function and is not looked up.</summary>
    private static void CheckRoutine(Context context, SourceSpan span, SqlDialectRoutineCall call, bool builtins)
    {
        var name = call.Name;
        if ((builtins && name.Parts.Count == 1)
            || context.LocalRoutines.Contains(name.Key)
            || context.Dialect.HasCallable(name))
        {
            return;
        }

        Report(context, ClickHouseDiagnosticCodes.UnknownRoutine, $"Unknown routine '{name.Key}'.", Locate(context, span, name.Key));
    }

    /// <summary>
    /// Plain column references among the projections (and a call's first argument), DISTINCT ON and
    /// a top-level ORDER BY. Select aliases, names bound with AS at the top level (WITH x AS, ARRAY
    /// JOIN ... AS) and virtual columns (_part, ...) are accepted unqualified. An unqualified name is
    /// checked only when all sources are known and FROM has no comma join; a qualified one against
    /// the source it names.
    /// </summary>
    private static void CheckColumns(Context context, SqlDialectParsedStatement statement, SqlDialectStatementMetadata metadata, List<Source> sources)
    {
        var tokens = TopLevelTokens(statement.RawText);
        var inFrom = false;
        var commaJoin = false;
        foreach (var token in tokens)
        {
            inFrom = token.Equals("FROM", StringComparison.OrdinalIgnoreCase) || (inFrom && !FromClauseEnds.Contains(token));
            commaJoin |= inFrom && token == ",";
        }

        var pairs = tokens.Zip(tokens.Skip(1)).ToArray();
        var bound = new HashSet<string>(pairs.Where(pair => pair.First.Equals("AS", StringComparison.OrdinalIgnoreCase)).Select(pair => Unquote(pair.Second)), Names);
        bound.UnionWith(metadata.SelectProjections.Where(projection => projection.ExpressionText != projection.ValueText && !string.IsNullOrWhiteSpace(projection.Name)).Select(projection => projection.Name));
        var topOrderBy = pairs.Any(pair => pair.First.Equals("ORDER", StringComparison.OrdinalIgnoreCase) && pair.Second.Equals("BY", StringComparison.OrdinalIgnoreCase));
        var references = metadata.SelectProjections.Where(projection => projection.SourceColumn is not null).Select(projection => projection.ValueText)
            .Concat(metadata.SelectProjections.Select(projection => projection.Invocation?.Call.Arguments.FirstOrDefault()).OfType<string>())
            .Concat(metadata.SelectDistinctOn.Select(reference => reference.ExpressionText))
            .Concat(topOrderBy ? metadata.SelectOrderBy.Select(item => item.ExpressionText) : []);
        foreach (var reference in references)
        {
            if (!PlainReference().IsMatch(reference))
            {
                continue;
            }

            var parts = reference.Split('.').Select(part => Unquote(part.Trim())).ToArray();
            var column = parts[^1];
            if (column.StartsWith('_') || (parts.Length == 1 && (bound.Contains(column) || column.ToUpperInvariant() is "TRUE" or "FALSE" or "NULL")))
            {
                continue;
            }

            List<Source>? scope = parts.Length == 1
                ? commaJoin || sources.Any(source => source.Columns is null) ? null : sources
                : sources.LastOrDefault(source => source.Names.Contains(parts[^2], Names)) is { Columns: not null } named ? [named] : null;
            if (scope is not null && !scope.Any(source => source.Columns!.Contains(column, Names)))
            {
                Report(
                    context,
                    context.Dialect.UnknownColumnCode,
                    $"Unknown column '{column}': {string.Join(", ", scope.Select(source => source.Names[^1]))} has no column of that name.",
                    Locate(context, statement.Span, reference));
            }
        }
    }

    /// <summary>
    /// Words, commas and quoted identifiers outside parentheses, string literals and comments; a
    /// backslash escapes a quote.
    /// </summary>
    private static List<string> TopLevelTokens(string sql)
    {
        var tokens = new List<string>();
        var depth = 0;
        for (var index = 0; index < sql.Length; index++)
        {
            var ch = sql[index];
            if (ch is '\'' or '"' or '`')
            {
                var end = index;
                do
                {
                    end = sql.IndexOf(ch, end + 1);
                }
                while (end > 0 && sql[end - 1] == '\\');
                end = end < 0 ? sql.Length - 1 : end;
                if (depth == 0 && ch != '\'')
                {
                    tokens.Add(sql[index..(end + 1)]);
                }

                index = end;
            }
            else if (ch == '-' && index + 1 < sql.Length && sql[index + 1] == '-')
            {
                index = sql.IndexOf('\n', index) is var newline and >= 0 ? newline : sql.Length;
            }
            else if (ch == '/' && index + 1 < sql.Length && sql[index + 1] == '*')
            {
                index = sql.IndexOf("*/", index + 2, StringComparison.Ordinal) is var close and >= 0 ? close + 1 : sql.Length;
            }
            else if (ch is '(' or ')')
            {
                depth += ch == '(' ? 1 : -1;
            }
            else if (depth == 0 && ch == ',')
            {
                tokens.Add(",");
            }
            else if (depth == 0 && (char.IsLetterOrDigit(ch) || ch == '_'))
            {
                var start = index;
                while (index + 1 < sql.Length && (char.IsLetterOrDigit(sql[index + 1]) || sql[index + 1] == '_'))
                {
                    index++;
                }

                tokens.Add(sql[start..(index + 1)]);
            }
        }

        return tokens;
    }

    private static string Unquote(string identifier) =>
        identifier.Length >= 2 && identifier[0] is '"' or '`' && identifier[^1] == identifier[0] ? identifier[1..^1] : identifier;

    /// <summary>The first whole-word occurrence of the text inside the statement, else the whole statement.</summary>
    private static SourceSpan Locate(Context context, SourceSpan statement, string text)
    {
        var sql = context.Sql;
        for (var index = statement.Start.Offset; text.Length > 0 && (index = sql.IndexOf(text, index, StringComparison.OrdinalIgnoreCase)) >= 0 && index + text.Length <= statement.End.Offset; index++)
        {
            var end = index + text.Length;
            if ((index == 0 || !IsWordChar(sql[index - 1])) && (end == sql.Length || !IsWordChar(sql[end])))
            {
                return context.Text.GetSpan(index, text.Length);
            }
        }

        return statement;
    }

    private static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch) || ch is '_' or '.';

    private static void Report(Context context, string code, string message, SourceSpan span) =>
        context.Diagnostics.Add(new ZendetoDiagnostic(code, DiagnosticSeverity.Error, message, span));

    /// <summary>An identifier, bare or quoted, optionally qualified: a, t.a, db.t.a, "a b", `a`.</summary>
    [GeneratedRegex("""^\s*(?:[A-Za-z_][A-Za-z0-9_]*|"[^"]+"|`[^`]+`)(?:\s*\.\s*(?:[A-Za-z_][A-Za-z0-9_]*|"[^"]+"|`[^`]+`))*\s*$""")]
    private static partial Regex PlainReference();
}
