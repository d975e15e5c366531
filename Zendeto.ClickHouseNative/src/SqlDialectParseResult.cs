using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>Parts run database, schema, name with blanks dropped; Schema is "" for a bare name.</summary>
public sealed record SqlDialectObjectName(IReadOnlyList<string> Parts)
{
    public string Name => Parts[^1];
    public string Schema => Parts.Count > 1 ? Parts[^2] : "";
    public string Key => string.Join(".", Parts);
}

public sealed record SqlDialectParseResult(
    SqlDocument Document,
    IReadOnlyList<SqlDialectParsedStatement> Statements,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics)
{
    public bool HasErrors => Diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);
}

public sealed record SqlDialectParsedStatement(SqlStatement Statement, string NodeKind, string RawText, SourceSpan Span)
{
    public SqlDialectStatementMetadata Metadata { get; init; } = SqlDialectStatementMetadata.Empty;
    /// <summary>FINAL, SAMPLE, ARRAY JOIN, PREWHERE, LIMIT BY, SETTINGS or FORMAT, which no metadata carries.</summary>
    public bool HasClickHouseOnlyClause { get; init; }
}

/// <summary>
/// What the parser extracted from one statement. A call statement keeps its call in
/// SelectFunctionSource (read as RoutineCall); functions keep their return in ReturnType or
/// ReturnColumns (read as RoutineReturnType, RoutineReturnColumns).
/// </summary>
public sealed record SqlDialectStatementMetadata(
    SqlDialectObjectName? DeclaredObject,
    IReadOnlyList<SqlDialectColumnDeclaration> ViewColumns,
    IReadOnlyList<SqlDialectColumnDeclaration> TableColumns,
    IReadOnlyList<SqlDialectRoutineParameter> RoutineParameters,
    string? ReturnType,
    IReadOnlyList<SqlDialectColumnDeclaration> ReturnColumns,
    IReadOnlyList<SqlDialectSelectProjection> SelectProjections,
    SqlDialectObjectName? SelectBaseRelation,
    IReadOnlyList<SqlDialectExpressionReference> SelectDistinctOn,
    IReadOnlyList<SqlDialectOrderItem> SelectOrderBy,
    SqlDialectRoutineCall? SelectFunctionSource = null,
    SqlDialectRowsFromSource? RowsFrom = null,
    SqlDialectWithoutOverlapsConstraint? WithoutOverlaps = null,
    SqlDialectObjectName? UpdateTarget = null,
    SqlDialectReturningWith? ReturningWith = null,
    SqlDialectJsonTableSource? JsonTable = null,
    SqlDialectSelectDetails? SelectDetails = null)
{
    public static SqlDialectStatementMetadata Empty { get; } = new(null, [], [], [], null, [], [], null, [], []);

    public string? RoutineReturnType => ReturnType;
    public IReadOnlyList<SqlDialectColumnDeclaration> RoutineReturnColumns => ReturnColumns;
    public SqlDialectRoutineCall? RoutineCall => SelectFunctionSource;
}
