/*
 * Checks SQL text against a table catalog and returns a versioned payload of diagnostics plus one
 * summary per statement. The ClickHouse entry points build a dialect and accept single-relation
 * selects that only the reverser can render; everything else goes through the shared Inspect. That
 * method parses, collects version-gate and parse diagnostics, runs the semantic checker when every
 * statement is a select, and then summarizes each statement. Row shapes come from projection
 * metadata, with each column type resolved through an ordered chain of rules that reaches into
 * lateral subqueries recursively. Each statement's input text is hashed with 64-bit FNV-1a over
 * its UTF-8 bytes.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace Zendeto.ClickHouseNative;

public static class ClickHouseSqlInspector
{
    /// <summary>
    /// Same as the versioned overload, with ClickHouseVersion.V24_8 as the target version.
    /// </summary>
    public static ClickHouseSqlInspectionResult Inspect(string sql, ClickHouseCatalog catalog)
    {
        return Inspect(sql, catalog, ClickHouseVersion.V24_8);
    }

    public static ClickHouseSqlInspectionResult Inspect(string sql, ClickHouseCatalog catalog, ClickHouseVersion version)
    {
        // The dialect carries both the catalog and the version, so later table lookups and version
        // gating both go through it.
        var dialect = NativeSqlDialect.ClickHouse(catalog, version);
        // A single-relation SELECT the SQL grammar cannot parse (PREWHERE, SAMPLE, ARRAY JOIN,
        // LIMIT BY, SETTINGS, FORMAT) but the reverser can render is accepted unchecked as one
        // select statement with no row shape, whose hash and rendered text are the input trimmed
        // with trailing semicolons removed.
        if (dialect.Parse(sql).HasErrors && ClickHouseReverser.TryRenderClickHouseNativeSelect(sql, out _))
        {
            // On this path the version gate and the semantic checker never run, and the result
            // always reports success with no diagnostics.
            return new ClickHouseSqlInspectionResult(new ClickHouseSqlInspectionPayload("zendeto.sql.inspect.v1", "ok", Array.Empty<ClickHouseSqlInspectionDiagnostic>(), new[] { SqlInspectionStatement(sql.Trim().TrimEnd(';'), 0, sql.Trim().TrimEnd(';'), "select", SqlProjectionInspection.Empty, dialect, Array.Empty<ClickHouseSqlInspectionDiagnostic>()) }), true);
        }

        // Input that parses cleanly, or that the reverser rejects, is parsed again inside the
        // shared inspection.
        return Inspect(sql, dialect);
    }

    /// <summary>The inspection both dialects share; PgSqlInspector calls it with its own dialect.</summary>
    internal static ClickHouseSqlInspectionResult Inspect(string sql, NativeSqlDialect dialect)
    {
        // Each caller's dialect decides the grammar, the version gate, the type spellings and the
        // catalog lookups used from here on.
        SqlDialectParseResult parsed = dialect.Parse(sql);
        // Version-gate diagnostics come before parse diagnostics, and the gate is given a span
        // over the whole input. Every diagnostic here is tagged with statement index 0 because it
        // belongs to the input, not to a single statement.
        List<ClickHouseSqlInspectionDiagnostic> diagnostics = dialect.VersionGate(sql, Zendeto.Native.Core.SourceText.From(sql).GetSpan(0, sql.Length))
            .Concat(parsed.Diagnostics)
            .Select(diagnostic => SqlInspectionDiagnostic(diagnostic, DiagnosticPhase(diagnostic, dialect), 0))
            .ToList();
        List<ClickHouseSqlInspectionStatement> statements = new();
        var index = 0;
        // Only error-severity diagnostics in the parse phase count, so version or semantic errors
        // still let statements be summarized.
        bool hasParseError = diagnostics.Any(diagnostic => diagnostic.Severity == "error" && diagnostic.Phase == "parse");
        if (!hasParseError)
        {
            // The semantic checker runs only when every statement is a SELECT or WITH. Mixed input
            // skips it, and InspectSingleStatement then flags each non-select statement.
            bool selectOnly = parsed.Statements.All(statement => statement.NodeKind is "select_statement" or "with_statement");
            if (selectOnly)
            {
                ClickHouseSqlSemanticCheckResult semanticCheck = ClickHouseSqlSemanticChecker.Check(sql, dialect, parsed);
                // The checker's list replaces the earlier version-gate and parse diagnostics
                // instead of being appended to them.
                diagnostics = semanticCheck.Diagnostics
                    .Select(diagnostic => SqlInspectionDiagnostic(diagnostic, DiagnosticPhase(diagnostic, dialect), 0))
                    .ToList();
                // The pattern `is "A" or "B"` applies only to Code, so this reads as error
                // severity and one of the two parse codes.
                hasParseError = semanticCheck.Diagnostics.Any(diagnostic => diagnostic.Severity == Zendeto.Native.Core.DiagnosticSeverity.Error && diagnostic.Code is "ZENDETO_PARSE_ERROR" or "sql_parse_error");
            }
        }

        foreach (SqlDialectParsedStatement statement in parsed.Statements)
        {
            if (hasParseError)
            {
                // After a parse error each statement still gets an entry with kind "unknown" and
                // empty rendered text, and indexes keep the parser's order.
                statements.Add(SqlInspectionStatement(statement.RawText.Trim(), index, "", "unknown", SqlProjectionInspection.Empty, dialect));
                index++;
                continue;
            }

            (ClickHouseSqlInspectionStatement summary, IReadOnlyList<ClickHouseSqlInspectionDiagnostic> statementDiagnostics) = InspectSingleStatement(statement, index, dialect);
            // Statement-level diagnostics carry their own statement index and are added after the
            // file-level ones.
            diagnostics.AddRange(statementDiagnostics);
            statements.Add(summary);
            index++;
        }

        // Status is "ok" and success is true only when there are no diagnostics at all, so a
        // warning alone also gives "error".
        return new ClickHouseSqlInspectionResult(new ClickHouseSqlInspectionPayload("zendeto.sql.inspect.v1", diagnostics.Count == 0 ? "ok" : "error", diagnostics, statements), diagnostics.Count == 0);
    }

    /// <summary>
    /// A non-select statement gets one diagnostic, which is both stored on its summary and returned
    /// for the top-level list. A select is rendered as its own trimmed text with kind "result_set".
    /// </summary>
    private static (ClickHouseSqlInspectionStatement Summary, IReadOnlyList<ClickHouseSqlInspectionDiagnostic> Diagnostics) InspectSingleStatement(
        SqlDialectParsedStatement statement,
        int statementIndex,
        NativeSqlDialect dialect)
    {
        string sql = statement.RawText.Trim();
        if (statement.NodeKind is not ("select_statement" or "with_statement"))
        {
            ClickHouseSqlInspectionDiagnostic diagnostic = SqlInspectionDiagnostic(
                "sql_parse_error",
                "parse",
                $"inspect-sql currently supports {dialect.Name} SELECT statements in the native C# prototype.",
                statementIndex);
            return (SqlInspectionStatement(sql, statementIndex, "", "unknown", SqlProjectionInspection.Empty, dialect, new[] { diagnostic }), new[] { diagnostic });
        }

        var projectionInspection = InspectProjectionMetadata(statement, dialect);
        return (SqlInspectionStatement(sql, statementIndex, sql, "result_set", projectionInspection, dialect), Array.Empty<ClickHouseSqlInspectionDiagnostic>());
    }

    /// <summary>Column type names as found; SqlInspectionStatement spells them for display.</summary>
    private sealed record SqlProjectionInspection(
        IReadOnlyList<SqlDialectColumnDeclaration> Columns,
        IReadOnlyList<ClickHouseSqlInspectionExpressionType> ExpressionTypes)
    {
        /// <summary>
        /// Shared empty shape used for unknown, unparsed or projection-less statements.
        /// </summary>
        public static SqlProjectionInspection Empty { get; } = new(Array.Empty<SqlDialectColumnDeclaration>(), Array.Empty<ClickHouseSqlInspectionExpressionType>());
    }

    /// <summary>
    /// Star projections expand to the base table's columns, or to nothing when the table is not in
    /// the catalog. Star projections add no expression-type entry. Nameless projections are
    /// skipped. For `SELECT *, count(x) AS n FROM t` with t(a, b), the columns are a, b, n and the
    /// expression types hold only n.
    /// </summary>
    private static SqlProjectionInspection InspectProjectionMetadata(SqlDialectParsedStatement statement, NativeSqlDialect dialect)
    {
        IReadOnlyList<SqlDialectSelectProjection> projections = statement.Metadata.SelectProjections;
        if (projections.Count == 0)
        {
            return SqlProjectionInspection.Empty;
        }

        // A blank schema becomes null so the dialect applies its own default schema resolution.
        IReadOnlyList<SqlDialectColumnDeclaration>? table = statement.Metadata.SelectBaseRelation is { } source
            ? dialect.FindTable(string.IsNullOrWhiteSpace(source.Schema) ? null : source.Schema, source.Name)
            : null;
        // Columns of each lateral subquery, keyed by alias, so projections qualified by that alias
        // can resolve.
        IReadOnlyDictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> lateralSubqueryColumns = LateralSubqueryColumns(statement.Metadata.SelectDetails?.LateralSubqueryJoins, dialect);
        var columns = new List<SqlDialectColumnDeclaration>();
        var expressionTypes = new List<ClickHouseSqlInspectionExpressionType>();
        foreach (SqlDialectSelectProjection projection in projections)
        {
            string? projectedName = projection.IsStar ? "*" : projection.Name;
            if (string.IsNullOrWhiteSpace(projectedName))
            {
                continue;
            }

            if (projectedName == "*")
            {
                columns.AddRange(table ?? []);
                continue;
            }

            string typeName = InferProjectionTypeName(projection, projectedName, table, dialect, statement.Metadata.JsonTable, statement.Metadata.RowsFrom, lateralSubqueryColumns);
            SqlDialectColumnDeclaration? sourceColumn = ProjectionSourceColumn(projection, table, dialect, lateralSubqueryColumns);
            // An "unknown" inference falls back to the source column's declared type, when one is
            // found.
            string interfaceType = dialect.TypeName(typeName.Equals("unknown", StringComparison.OrdinalIgnoreCase) && sourceColumn is not null
                ? sourceColumn.TypeName
                : typeName);
            columns.Add(new SqlDialectColumnDeclaration(projectedName, interfaceType));
            // The same dialect spelling fills both type slots of the expression entry.
            expressionTypes.Add(new ClickHouseSqlInspectionExpressionType(projection.ValueText, projectedName, interfaceType, interfaceType));
        }

        return new SqlProjectionInspection(columns, expressionTypes);
    }

    /// <summary>
    /// Tries three lookups in order. A qualifier naming a lateral alias searches only that
    /// subquery's columns and returns null on a miss. A plain column reference checks the base
    /// table first and then the whole catalog. A function call uses its first argument column in
    /// the same way.
    /// </summary>
    private static SqlDialectColumnDeclaration? ProjectionSourceColumn(
        SqlDialectSelectProjection projection,
        IReadOnlyList<SqlDialectColumnDeclaration>? baseTable,
        NativeSqlDialect dialect,
        IReadOnlyDictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> lateralColumns)
    {
        if (projection.SourceColumn is { Qualifier: { } sourceQualifier } sourceColumn && lateralColumns.TryGetValue(sourceQualifier.Name, out IReadOnlyList<SqlDialectColumnDeclaration>? childColumns))
        {
            return childColumns.FirstOrDefault(column => column.Name.Equals(sourceColumn.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (projection.SourceColumn is { } directSourceColumn)
        {
            return FindColumn(baseTable, directSourceColumn.Name)
                ?? dialect.FindColumn(directSourceColumn.Name);
        }

        if (projection.Invocation?.FirstArgumentColumn?.Name is { } functionArgumentColumn)
        {
            return FindColumn(baseTable, functionArgumentColumn)
                ?? dialect.FindColumn(functionArgumentColumn);
        }

        return null;
    }

    /// <summary>
    /// Rules run in order and the first match wins. For `sum(price) AS total`, the sum rule finds
    /// price and returns the dialect's sum type for price's type. If price is not found, the
    /// remaining rules are checked and the last one looks up "total" by name in the catalog, giving
    /// UNKNOWN when it is absent.
    /// </summary>
    private static string InferProjectionTypeName(
        SqlDialectSelectProjection projection,
        string projectedName,
        IReadOnlyList<SqlDialectColumnDeclaration>? baseTable,
        NativeSqlDialect dialect,
        SqlDialectJsonTableSource? jsonTable,
        SqlDialectRowsFromSource? rowsFrom,
        IReadOnlyDictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> lateralColumns)
    {
        if (projection.SourceColumn is { Qualifier: { } sourceQualifier } sourceColumn && lateralColumns.TryGetValue(sourceQualifier.Name, out IReadOnlyList<SqlDialectColumnDeclaration>? childColumns))
        {
            SqlDialectColumnDeclaration? childColumn = childColumns.FirstOrDefault(column => column.Name.Equals(sourceColumn.Name, StringComparison.OrdinalIgnoreCase));
            if (childColumn is not null)
            {
                return dialect.TypeName(childColumn.TypeName);
            }
        }

        if (jsonTable is not null && jsonTable.ColumnName.Equals(projectedName, StringComparison.OrdinalIgnoreCase))
        {
            return dialect.TypeName(jsonTable.ColumnType);
        }

        // This matches on the projected name alone, so any column named ordinality is BIGINT.
        if (projectedName.Equals("ordinality", StringComparison.OrdinalIgnoreCase))
        {
            return "BIGINT";
        }

        // A column named value is INTEGER only when the ROWS FROM source calls generate_series or
        // unnest.
        if (projectedName.Equals("value", StringComparison.OrdinalIgnoreCase)
            && rowsFrom is not null
            && IsIntegerRowsFromFunction(rowsFrom.FunctionCall.Name.Name))
        {
            return "INTEGER";
        }

        // A projection with a text JSON accessor is typed as TEXT before any function rules are
        // tried.
        if (projection.HasTextJsonAccessor)
        {
            return "TEXT";
        }

        string? functionName = projection.Invocation?.Call.Name.Name;
        if (FunctionNameEquals(functionName, "count"))
        {
            return dialect.CountType;
        }

        if (FunctionNameEquals(functionName, "avg"))
        {
            return dialect.AverageType;
        }

        // As in the lowerer, min and max have their argument's type and sum widens it. With no
        // resolvable column, control falls through to the later checks and finally to the name lookup.
        if (FunctionNameEquals(functionName, "sum") || FunctionNameEquals(functionName, "min") || FunctionNameEquals(functionName, "max"))
        {
            SqlDialectColumnDeclaration? argumentColumn = ProjectionSourceColumn(projection, baseTable, dialect, lateralColumns);
            if (argumentColumn is not null)
            {
                return dialect.TypeName(FunctionNameEquals(functionName, "sum") ? dialect.SumType(argumentColumn.TypeName) : argumentColumn.TypeName);
            }
        }

        // These literal type names are returned as they are, without going through
        // dialect.TypeName.
        if (FunctionNameEquals(functionName, "array_length") || FunctionNameEquals(functionName, "cardinality"))
        {
            return "INTEGER";
        }

        // array_append keeps the type of its array column. If that column is not found, control
        // goes on to the later rules.
        if (FunctionNameEquals(functionName, "array_append"))
        {
            SqlDialectColumnReference? arrayColumn = projection.Invocation?.FirstArgumentColumn;
            SqlDialectColumnDeclaration? column = arrayColumn is not null
                ? FindColumn(baseTable, arrayColumn.Name) ?? dialect.FindColumn(arrayColumn.Name)
                : null;
            if (column is not null)
            {
                return dialect.TypeName(column.TypeName);
            }
        }

        // coalesce is always TEXT here, whatever the types of its arguments.
        if (FunctionNameEquals(functionName, "lower")
            || FunctionNameEquals(functionName, "upper")
            || FunctionNameEquals(functionName, "concat")
            || FunctionNameEquals(functionName, "coalesce"))
        {
            return "TEXT";
        }

        // Last resort: a catalog-wide lookup by the projected name or alias, not by the source
        // expression.
        SqlDialectColumnDeclaration? matching = dialect.FindColumn(projectedName);
        return dialect.TypeName(matching?.TypeName ?? "UNKNOWN");
    }

    /// <summary>
    /// Dictionary keys ignore case, and a repeated alias keeps the later join's columns. Nested
    /// laterals resolve through the mutual recursion with InferMetadataColumns.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> LateralSubqueryColumns(
        IReadOnlyList<SqlDialectLateralSubqueryJoin>? joins,
        NativeSqlDialect dialect)
    {
        if (joins is null || joins.Count == 0)
        {
            // An empty dictionary instead of null lets callers call TryGetValue without a null
            // check.
            return new Dictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>>(StringComparer.OrdinalIgnoreCase);
        }

        var result = new Dictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>>(StringComparer.OrdinalIgnoreCase);
        foreach (SqlDialectLateralSubqueryJoin join in joins)
        {
            result[join.Alias] = InferMetadataColumns(join.Query, dialect);
        }

        return result;
    }

    /// <summary>
    /// Infers a subquery's output columns with the same rules as InspectProjectionMetadata. Star
    /// and nameless projections are dropped rather than expanded, and no expression types are kept.
    /// </summary>
    private static IReadOnlyList<SqlDialectColumnDeclaration> InferMetadataColumns(
        SqlDialectStatementMetadata metadata,
        NativeSqlDialect dialect)
    {
        SqlDialectObjectName? source = metadata.SelectBaseRelation;
        IReadOnlyList<SqlDialectColumnDeclaration>? baseTable = source is null
            ? null
            : dialect.FindTable(string.IsNullOrWhiteSpace(source.Schema) ? null : source.Schema, source.Name);
        IReadOnlyDictionary<string, IReadOnlyList<SqlDialectColumnDeclaration>> lateralColumns = LateralSubqueryColumns(metadata.SelectDetails?.LateralSubqueryJoins, dialect);
        return metadata.SelectProjections
            .Where(projection => !projection.IsStar && !string.IsNullOrWhiteSpace(projection.Name))
            .Select(projection =>
            {
                string typeName = InferProjectionTypeName(projection, projection.Name!, baseTable, dialect, metadata.JsonTable, metadata.RowsFrom, lateralColumns);
                SqlDialectColumnDeclaration? sourceColumn = ProjectionSourceColumn(projection, baseTable, dialect, lateralColumns);
                if (typeName.Equals("unknown", StringComparison.OrdinalIgnoreCase) && sourceColumn is not null)
                {
                    typeName = sourceColumn.TypeName;
                }

                // The name is non-null here because the Where clause removed blank names.
                return new SqlDialectColumnDeclaration(projection.Name!, dialect.TypeName(typeName));
            })
            .ToArray();
    }

    /// <summary>
    /// A null name never matches, and the comparison ignores case.
    /// </summary>
    private static bool FunctionNameEquals(string? functionName, string expected)
    {
        return functionName is not null && functionName.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIntegerRowsFromFunction(string functionName)
    {
        return functionName.Equals("generate_series", StringComparison.OrdinalIgnoreCase)
            || functionName.Equals("unnest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the table itself is null, so callers can chain on to a catalog-wide lookup
    /// with `??`.
    /// </summary>
    private static SqlDialectColumnDeclaration? FindColumn(IReadOnlyList<SqlDialectColumnDeclaration>? table, string name) =>
        table?.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The hash is taken over the input SQL, not the rendered text. Each column type goes through
    /// dialect.TypeName once more here, and the same spelling fills both type fields.
    /// </summary>
    private static ClickHouseSqlInspectionStatement SqlInspectionStatement(
        string inputSql,
        int statementIndex,
        string renderedSql,
        string resultKind,
        SqlProjectionInspection projectionInspection,
        NativeSqlDialect dialect,
        IReadOnlyList<ClickHouseSqlInspectionDiagnostic>? diagnostics = null)
    {
        return new ClickHouseSqlInspectionStatement(
            statementIndex,
            StableHash(inputSql),
            renderedSql,
            resultKind,
            new ClickHouseSqlInspectionRowShape(projectionInspection.Columns.Select(column =>
            {
                string typeName = dialect.TypeName(column.TypeName);
                return new ClickHouseSqlInspectionColumn(column.Name, typeName, typeName);
            }).ToArray()),
            projectionInspection.ExpressionTypes,
            diagnostics ?? Array.Empty<ClickHouseSqlInspectionDiagnostic>());
    }

    private static ClickHouseSqlInspectionDiagnostic SqlInspectionDiagnostic(string code, string phase, string message, int statementIndex)
    {
        return new ClickHouseSqlInspectionDiagnostic(
            code,
            phase,
            "error",
            message,
            "<sql>",
            new ClickHouseSqlInspectionRange(0, 0, new ClickHouseSqlInspectionPosition(0, 0), new ClickHouseSqlInspectionPosition(0, 0)),
            new ClickHouseSqlInspectionSubject("sql", ""),
            "unknown",
            statementIndex);
    }

    private static ClickHouseSqlInspectionDiagnostic SqlInspectionDiagnostic(Zendeto.Native.Core.ZendetoDiagnostic diagnostic, string phase, int statementIndex)
    {
        return new ClickHouseSqlInspectionDiagnostic(
            diagnostic.Code,
            phase,
            diagnostic.Severity.ToString().ToLowerInvariant(),
            diagnostic.Message,
            "<sql>",
            new ClickHouseSqlInspectionRange(diagnostic.Span.Start.Offset, diagnostic.Span.End.Offset, new ClickHouseSqlInspectionPosition(Math.Max(0, diagnostic.Span.Start.Line - 1), Math.Max(0, diagnostic.Span.Start.Column - 1)), new ClickHouseSqlInspectionPosition(Math.Max(0, diagnostic.Span.End.Line - 1), Math.Max(0, diagnostic.Span.End.Column - 1))),
            new ClickHouseSqlInspectionSubject("sql", ""),
            "exact",
            statementIndex);
    }

    /// <summary>
    /// Anything that is neither a parse code nor the dialect's version-gate code, including
    /// warnings, is put in the "semantic" phase.
    /// </summary>
    private static string DiagnosticPhase(Zendeto.Native.Core.ZendetoDiagnostic diagnostic, NativeSqlDialect dialect)
    {
        return diagnostic.Code switch
        {
            "ZENDETO_PARSE_ERROR" or "sql_parse_error" => "parse",
            _ when diagnostic.Code == dialect.VersionGateCode => "version",
            _ => "semantic",
        };
    }

    /// <summary>
    /// Unlike string.GetHashCode, this value does not change between processes. The output is
    /// always 16 lowercase, zero-padded hex digits.
    /// </summary>
    private static string StableHash(string value)
    {
        const ulong offset = 14695981039346656037;
        const ulong prime = 1099511628211;
        ulong hash = offset;
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // XOR comes before the multiply, and the ulong product wraps modulo 2^64 in the
            // default unchecked context.
            hash ^= b;
            hash *= prime;
        }
        return hash.ToString("x16");
    }
}
