using System.Numerics;
using System.Text;
using System.Text.Json;

namespace Zendeto.ClickHouseNative;

public static class ClickHouseSqlInspector
{
    public static ClickHouseSqlInspectionResult Inspect(string sql, ClickHouseCatalog catalog)
    {
        return Inspect(sql, catalog, ClickHouseVersion.V24_8);
    }

    /// <summary>
    /// The result status is "ok" only when no diagnostic of any severity remains. Whole-text
    /// diagnostics carry statement index 0.
    /// </summary>
    public static ClickHouseSqlInspectionResult Inspect(string sql, ClickHouseCatalog catalog, ClickHouseVersion version)
    {
        var inspectionCatalog = new ClickHouseSqlInspectionCatalog(catalog);
        SqlDialectParseResult parsed = SqlDialectParserRegistry.Resolve("clickhouse").Parse(sql);
        // A single-relation SELECT the SQL grammar cannot parse (PREWHERE, SAMPLE, ARRAY JOIN,
        // LIMIT BY, SETTINGS, FORMAT) but the reverser can render is accepted unchecked as one
        // select statement with no row shape, whose hash and rendered text are the input trimmed
        // with trailing semicolons removed.
        if (parsed.HasErrors && ClickHouseReverser.TryRenderClickHouseNativeSelect(sql, out _))
        {
            return new ClickHouseSqlInspectionResult(new ClickHouseSqlInspectionPayload("zendeto.sql.inspect.v1", "ok", Array.Empty<ClickHouseSqlInspectionDiagnostic>(), new[] { SqlInspectionStatement(sql.Trim().TrimEnd(';'), 0, sql.Trim().TrimEnd(';'), "select", ClickHouseSqlProjectionInspection.Empty, Array.Empty<ClickHouseSqlInspectionDiagnostic>()) }), true);
        }

        // Version-gate findings come first, then parser findings. Their codes decide the phase
        // label: parse, version or semantic.
        List<ClickHouseSqlInspectionDiagnostic> diagnostics = ClickHouseSqlVersionGate.Diagnostics(sql, version, Zendeto.Native.Core.SourceText.From(sql).GetSpan(0, sql.Length))
            .Concat(parsed.Diagnostics)
            .Select(diagnostic => SqlInspectionDiagnostic(diagnostic, DiagnosticPhase(diagnostic), 0))
            .ToList();
        List<ClickHouseSqlInspectionStatement> statements = new();
        var index = 0;
        bool hasParseError = diagnostics.Any(diagnostic => diagnostic.Severity == "error" && diagnostic.Phase == "parse");
        if (!hasParseError)
        {
            bool selectOnly = parsed.Statements.All(statement => statement.NodeKind is "select_statement" or "with_statement");
            if (selectOnly)
            {
                ClickHouseSqlSemanticCheckResult semanticCheck = ClickHouseSqlSemanticChecker.Check(sql, catalog, version, parsed);
                // For all-SELECT input, the semantic check's list replaces the earlier list
                // instead of adding to it. Parse and version findings survive only if that check
                // reports them again.
                diagnostics = semanticCheck.Diagnostics
                    .Select(diagnostic => SqlInspectionDiagnostic(diagnostic, DiagnosticPhase(diagnostic), 0))
                    .ToList();
                // This is recomputed so that a parse error found by the semantic check also stops
                // the per-statement inspection below.
                hasParseError = semanticCheck.Diagnostics.Any(diagnostic => diagnostic.Severity == Zendeto.Native.Core.DiagnosticSeverity.Error && diagnostic.Code is "ZENDETO_PARSE_ERROR" or "sql_parse_error");
            }
        }

        foreach (SqlDialectParsedStatement statement in parsed.Statements)
        {
            // After a parse error, every statement is still listed, in order, as "unknown". These
            // entries have empty rendered text and add no diagnostics of their own.
            if (hasParseError)
            {
                statements.Add(SqlInspectionStatement(statement.RawText.Trim(), index, "", "unknown", ClickHouseSqlProjectionInspection.Empty));
                index++;
                continue;
            }

            (ClickHouseSqlInspectionStatement summary, IReadOnlyList<ClickHouseSqlInspectionDiagnostic> statementDiagnostics) = InspectSingleStatement(statement, index, inspectionCatalog);
            diagnostics.AddRange(statementDiagnostics);
            statements.Add(summary);
            index++;
        }

        return new ClickHouseSqlInspectionResult(new ClickHouseSqlInspectionPayload("zendeto.sql.inspect.v1", diagnostics.Count == 0 ? "ok" : "error", diagnostics, statements), diagnostics.Count == 0);
    }

    private static (ClickHouseSqlInspectionStatement Summary, IReadOnlyList<ClickHouseSqlInspectionDiagnostic> Diagnostics) InspectSingleStatement(
        SqlDialectParsedStatement statement,
        int statementIndex,
        ClickHouseSqlInspectionCatalog catalog)
    {
        string sql = statement.RawText.Trim();
        // Anything other than SELECT or WITH gets one error, and that error is attached both to
        // the statement and to the top-level list.
        if (statement.NodeKind is not ("select_statement" or "with_statement"))
        {
            ClickHouseSqlInspectionDiagnostic diagnostic = SqlInspectionDiagnostic(
                "sql_parse_error",
                "parse",
                "inspect-sql currently supports ClickHouse SELECT statements in the native C# prototype.",
                statementIndex);
            return (SqlInspectionStatement(sql, statementIndex, "", "unknown", ClickHouseSqlProjectionInspection.Empty, new[] { diagnostic }), new[] { diagnostic });
        }

        var projectionInspection = InspectProjectionMetadata(statement, catalog);
        return (SqlInspectionStatement(sql, statementIndex, sql, "result_set", projectionInspection), Array.Empty<ClickHouseSqlInspectionDiagnostic>());
    }

    private sealed record ClickHouseSqlProjectionInspection(
        IReadOnlyList<ClickHouseColumn> Columns,
        IReadOnlyList<ClickHouseSqlInspectionExpressionType> ExpressionTypes)
    {
        public static ClickHouseSqlProjectionInspection Empty { get; } = new(Array.Empty<ClickHouseColumn>(), Array.Empty<ClickHouseSqlInspectionExpressionType>());
    }

    /// <summary>
    /// A star expands to the base table's columns, or to nothing if the table is not in the
    /// catalog, and adds no expression types. Projections without a name are skipped. So Columns
    /// and ExpressionTypes may differ in length and cannot be paired by index.
    /// </summary>
    private static ClickHouseSqlProjectionInspection InspectProjectionMetadata(SqlDialectParsedStatement statement, ClickHouseSqlInspectionCatalog catalog)
    {
        IReadOnlyList<SqlDialectSelectProjection> projections = statement.Metadata.SelectProjections;
        if (projections.Count == 0)
        {
            return ClickHouseSqlProjectionInspection.Empty;
        }

        // A blank schema is passed as null so the catalog lookup is not limited to a schema.
        ClickHouseTable? table = statement.Metadata.SelectBaseRelation is { } source
            ? catalog.FindTable(string.IsNullOrWhiteSpace(source.Schema) ? null : source.Schema, source.Name)
            : null;
        IReadOnlyDictionary<string, IReadOnlyList<ClickHouseColumn>> lateralSubqueryColumns = LateralSubqueryColumns(statement.Metadata.SelectDetails?.LateralSubqueryJoins, catalog);
        var columns = new List<ClickHouseColumn>();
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
                columns.AddRange(table?.Columns ?? Array.Empty<ClickHouseColumn>());
                continue;
            }

            string typeName = InferProjectionTypeName(projection, projectedName, table, catalog, statement.Metadata.JsonTable, statement.Metadata.RowsFrom, lateralSubqueryColumns);
            ClickHouseColumn? sourceColumn = ProjectionSourceColumn(projection, table, catalog, lateralSubqueryColumns);
            // When inference gives "unknown", the resolved source column's type is used instead.
            // The match on "unknown" ignores case because inference returns "UNKNOWN".
            var type = ClickHouseTypes.Parse(typeName.Equals("unknown", StringComparison.OrdinalIgnoreCase) && sourceColumn is not null
                ? ClickHouseInterfaceTypeName(sourceColumn.Type.DisplayName)
                : typeName);
            string interfaceType = ClickHouseInterfaceTypeName(type.DisplayName);
            columns.Add(new ClickHouseColumn(projectedName, type));
            expressionTypes.Add(new ClickHouseSqlInspectionExpressionType(projection.ValueText, projectedName, interfaceType, interfaceType));
        }

        return new ClickHouseSqlProjectionInspection(columns, expressionTypes);
    }

    /// <summary>
    /// Order of resolution: first a qualifier that names a lateral subquery alias, then a plain
    /// column reference, then the first column argument of a function call. Each of the last two
    /// checks the base table before searching the whole catalog.
    /// </summary>
    private static ClickHouseColumn? ProjectionSourceColumn(
        SqlDialectSelectProjection projection,
        ClickHouseTable? baseTable,
        ClickHouseSqlInspectionCatalog catalog,
        IReadOnlyDictionary<string, IReadOnlyList<ClickHouseColumn>> lateralColumns)
    {
        // When the qualifier matches a lateral alias, only that subquery's columns are searched.
        // If the column is missing there, the result is null and there is no fallback to the base
        // table.
        if (projection.SourceColumn is { Qualifier: { } sourceQualifier } sourceColumn && lateralColumns.TryGetValue(sourceQualifier.Name, out IReadOnlyList<ClickHouseColumn>? childColumns))
        {
            return childColumns.FirstOrDefault(column => column.Name.Equals(sourceColumn.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (projection.SourceColumn is { } directSourceColumn)
        {
            return baseTable?.FindColumn(directSourceColumn.Name)
                ?? catalog.FindColumn(directSourceColumn.Name);
        }

        if (projection.Invocation?.FirstArgumentColumn?.Name is { } functionArgumentColumn)
        {
            return baseTable?.FindColumn(functionArgumentColumn)
                ?? catalog.FindColumn(functionArgumentColumn);
        }

        return null;
    }

    /// <summary>
    /// The checks run in precedence order and the first match wins. Lateral columns come before
    /// JSON_TABLE and ROWS FROM names, those before text JSON accessors, and those before known
    /// aggregates and functions. For example, a column named "ordinality" is BIGINT even when it is
    /// a function call.
    /// </summary>
    private static string InferProjectionTypeName(
        SqlDialectSelectProjection projection,
        string projectedName,
        ClickHouseTable? baseTable,
        ClickHouseSqlInspectionCatalog catalog,
        SqlDialectJsonTableSource? jsonTable,
        SqlDialectRowsFromSource? rowsFrom,
        IReadOnlyDictionary<string, IReadOnlyList<ClickHouseColumn>> lateralColumns)
    {
        if (projection.SourceColumn is { Qualifier: { } sourceQualifier } sourceColumn && lateralColumns.TryGetValue(sourceQualifier.Name, out IReadOnlyList<ClickHouseColumn>? childColumns))
        {
            ClickHouseColumn? childColumn = childColumns.FirstOrDefault(column => column.Name.Equals(sourceColumn.Name, StringComparison.OrdinalIgnoreCase));
            if (childColumn is not null)
            {
                return ClickHouseInterfaceTypeName(childColumn.Type.DisplayName);
            }
        }

        if (jsonTable is not null && jsonTable.ColumnName.Equals(projectedName, StringComparison.OrdinalIgnoreCase))
        {
            return ClickHouseInterfaceTypeName(jsonTable.ColumnType);
        }

        if (projectedName.Equals("ordinality", StringComparison.OrdinalIgnoreCase))
        {
            return "BIGINT";
        }

        // "value" is INTEGER only when the ROWS FROM function is generate_series or unnest.
        if (projectedName.Equals("value", StringComparison.OrdinalIgnoreCase)
            && rowsFrom is not null
            && IsIntegerRowsFromFunction(rowsFrom.FunctionCall.Name.Name))
        {
            return "INTEGER";
        }

        if (projection.HasTextJsonAccessor)
        {
            return "TEXT";
        }

        string? functionName = projection.Invocation?.Call.Name.Name;
        if (FunctionNameEquals(functionName, "count"))
        {
            return "UInt64";
        }

        if (FunctionNameEquals(functionName, "avg"))
        {
            return "Float64";
        }

        // As in the lowerer, min and max have their argument's type and sum widens it. With no
        // resolvable column, control falls through to the later checks and finally to the name lookup.
        if (FunctionNameEquals(functionName, "sum") || FunctionNameEquals(functionName, "min") || FunctionNameEquals(functionName, "max"))
        {
            ClickHouseColumn? argumentColumn = ProjectionSourceColumn(projection, baseTable, catalog, lateralColumns);
            if (argumentColumn is not null)
            {
                return ClickHouseInterfaceTypeName((FunctionNameEquals(functionName, "sum") ? ClickHouseLowerer.SumType(argumentColumn.Type) : argumentColumn.Type).DisplayName);
            }
        }

        if (FunctionNameEquals(functionName, "array_length") || FunctionNameEquals(functionName, "cardinality"))
        {
            return "INTEGER";
        }

        if (FunctionNameEquals(functionName, "array_append"))
        {
            SqlDialectColumnReference? arrayColumn = projection.Invocation?.FirstArgumentColumn;
            ClickHouseColumn? column = arrayColumn is not null
                ? baseTable?.FindColumn(arrayColumn.Name) ?? catalog.FindColumn(arrayColumn.Name)
                : null;
            if (column is not null)
            {
                return ClickHouseInterfaceTypeName(column.Type.DisplayName);
            }
        }

        if (FunctionNameEquals(functionName, "lower")
            || FunctionNameEquals(functionName, "upper")
            || FunctionNameEquals(functionName, "concat")
            || FunctionNameEquals(functionName, "coalesce"))
        {
            return "TEXT";
        }

        // As a last resort the projected name itself is looked up across the catalog. If nothing
        // matches, the result is "UNKNOWN".
        ClickHouseColumn? matching = catalog.FindColumn(projectedName);
        return ClickHouseInterfaceTypeName(matching?.Type.DisplayName ?? "UNKNOWN");
    }

    /// <summary>
    /// Keys ignore case. If two joins share an alias, the later one wins. Nested lateral joins are
    /// resolved recursively through InferMetadataColumns.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<ClickHouseColumn>> LateralSubqueryColumns(
        IReadOnlyList<SqlDialectLateralSubqueryJoin>? joins,
        ClickHouseSqlInspectionCatalog catalog)
    {
        if (joins is null || joins.Count == 0)
        {
            // An empty map is returned instead of null so callers can call TryGetValue without a
            // null check.
            return new Dictionary<string, IReadOnlyList<ClickHouseColumn>>(StringComparer.OrdinalIgnoreCase);
        }

        var result = new Dictionary<string, IReadOnlyList<ClickHouseColumn>>(StringComparer.OrdinalIgnoreCase);
        foreach (SqlDialectLateralSubqueryJoin join in joins)
        {
            result[join.Alias] = InferMetadataColumns(join.Query, catalog);
        }

        return result;
    }

    /// <summary>
    /// Works out a subquery's output columns with the same rules as the top level. Stars and
    /// unnamed projections are dropped here too.
    /// </summary>
    private static IReadOnlyList<ClickHouseColumn> InferMetadataColumns(
        SqlDialectStatementMetadata metadata,
        ClickHouseSqlInspectionCatalog catalog)
    {
        SqlDialectObjectName? source = metadata.SelectBaseRelation;
        ClickHouseTable? baseTable = source is null
            ? null
            : catalog.FindTable(string.IsNullOrWhiteSpace(source.Schema) ? null : source.Schema, source.Name);
        IReadOnlyDictionary<string, IReadOnlyList<ClickHouseColumn>> lateralColumns = LateralSubqueryColumns(metadata.SelectDetails?.LateralSubqueryJoins, catalog);
        return metadata.SelectProjections
            .Where(projection => !projection.IsStar && !string.IsNullOrWhiteSpace(projection.Name))
            .Select(projection =>
            {
                string typeName = InferProjectionTypeName(projection, projection.Name!, baseTable, catalog, metadata.JsonTable, metadata.RowsFrom, lateralColumns);
                ClickHouseColumn? sourceColumn = ProjectionSourceColumn(projection, baseTable, catalog, lateralColumns);
                if (typeName.Equals("unknown", StringComparison.OrdinalIgnoreCase) && sourceColumn is not null)
                {
                    typeName = ClickHouseInterfaceTypeName(sourceColumn.Type.DisplayName);
                }

                return new ClickHouseColumn(projection.Name!, ClickHouseTypes.Parse(typeName));
            })
            .ToArray();
    }

    private static bool FunctionNameEquals(string? functionName, string expected)
    {
        return functionName is not null && functionName.Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIntegerRowsFromFunction(string functionName)
    {
        return functionName.Equals("generate_series", StringComparison.OrdinalIgnoreCase)
            || functionName.Equals("unnest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The ClickHouse spelling of a catalog or parser type name, e.g. "bigint" gives "Int64".</summary>
    private static string ClickHouseInterfaceTypeName(string typeName) => ClickHouseTypes.Parse(typeName).DisplayName;

    private static ClickHouseSqlInspectionStatement SqlInspectionStatement(
        string inputSql,
        int statementIndex,
        string renderedSql,
        string resultKind,
        ClickHouseSqlProjectionInspection projectionInspection,
        IReadOnlyList<ClickHouseSqlInspectionDiagnostic>? diagnostics = null)
    {
        return new ClickHouseSqlInspectionStatement(
            statementIndex,
            StableHash(inputSql),
            renderedSql,
            resultKind,
            new ClickHouseSqlInspectionRowShape(projectionInspection.Columns.Select(column =>
            {
                string typeName = ClickHouseInterfaceTypeName(column.Type.DisplayName);
                return new ClickHouseSqlInspectionColumn(column.Name, typeName, typeName);
            }).ToArray()),
            projectionInspection.ExpressionTypes,
            diagnostics ?? Array.Empty<ClickHouseSqlInspectionDiagnostic>());
    }

    /// <summary>
    /// Synthetic diagnostics have no source location. They use a zero range and mark precision as
    /// "unknown" instead of "exact".
    /// </summary>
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

    /// <summary>
    /// Parser positions are 1-based and are converted to 0-based, with anything below 0 clamped to
    /// 0. Offsets are passed through unchanged.
    /// </summary>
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
    /// Only these codes get the parse or version phase. The parse code list must match the one used
    /// when recomputing hasParseError in Inspect.
    /// </summary>
    private static string DiagnosticPhase(Zendeto.Native.Core.ZendetoDiagnostic diagnostic)
    {
        return diagnostic.Code switch
        {
            "ZENDETO_PARSE_ERROR" or "sql_parse_error" => "parse",
            "ZENDETO_CLICKHOUSE_VERSION_GATE" => "version",
            _ => "semantic",
        };
    }

    private static string StableHash(string value)
    {
        // This is 64-bit FNV-1a over the UTF-8 bytes, so the same text always gives the same hash
        // across processes, which string.GetHashCode does not. The multiply wraps modulo 2^64
        // because the default context is unchecked.
        const ulong offset = 14695981039346656037;
        const ulong prime = 1099511628211;
        ulong hash = offset;
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            hash ^= b;
            hash *= prime;
        }
        // "x16" zero-pads to exactly 16 lowercase hex digits, so hashes always have the same
        // length and compare as plain strings.
        return hash.ToString("x16");
    }
}
