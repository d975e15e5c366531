/*
 * Records describing an inspection of SQL text, shaped for System.Text.Json output. Each
 * property's JSON name is fixed by its JsonPropertyName attribute, so renaming a C# property
 * leaves the output unchanged, while editing an attribute changes the JSON that readers see. A
 * payload carries top-level diagnostics and one entry per statement. Each statement repeats its
 * own diagnostics alongside its rendered SQL, result columns and typed expressions. Diagnostics
 * point at text through a range of character offsets plus line and column positions, and name
 * their statement by index.
 */
using System.Text.Json.Serialization;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Pairs the payload with an Ok flag that sits outside it, so the flag is not among the payload's
/// JSON properties.
/// </summary>
public sealed record ClickHouseSqlInspectionResult(ClickHouseSqlInspectionPayload Payload, bool Ok);

public sealed record ClickHouseSqlInspectionPayload(
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("diagnostics")] IReadOnlyList<ClickHouseSqlInspectionDiagnostic> Diagnostics,
    [property: JsonPropertyName("statements")] IReadOnlyList<ClickHouseSqlInspectionStatement> Statements);

/// <summary>
/// StatementIndex ties a diagnostic to the statement entry with the same index. Severity, Phase and
/// Precision are plain strings rather than enums, so nothing here limits their values.
/// </summary>
public sealed record ClickHouseSqlInspectionDiagnostic(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("range")] ClickHouseSqlInspectionRange Range,
    [property: JsonPropertyName("subject")] ClickHouseSqlInspectionSubject Subject,
    [property: JsonPropertyName("precision")] string Precision,
    [property: JsonPropertyName("statementIndex")] int StatementIndex);

/// <summary>Offsets count characters; positions are 0-based.</summary>
public sealed record ClickHouseSqlInspectionRange(
    [property: JsonPropertyName("startOffset")] int StartOffset,
    [property: JsonPropertyName("endOffset")] int EndOffset,
    [property: JsonPropertyName("start")] ClickHouseSqlInspectionPosition Start,
    [property: JsonPropertyName("end")] ClickHouseSqlInspectionPosition End);

public sealed record ClickHouseSqlInspectionPosition(
    [property: JsonPropertyName("line")] int Line,
    [property: JsonPropertyName("column")] int Column);

public sealed record ClickHouseSqlInspectionSubject(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// ExpressionTypes pairs each expression text with a type name and an interface type name, in the
/// same way ClickHouseSqlInspectionColumn does for result columns.
/// </summary>
public sealed record ClickHouseSqlInspectionStatement(
    [property: JsonPropertyName("statementIndex")] int StatementIndex,
    [property: JsonPropertyName("inputHash")] string InputHash,
    [property: JsonPropertyName("renderedSql")] string RenderedSql,
    [property: JsonPropertyName("resultKind")] string ResultKind,
    [property: JsonPropertyName("rowShape")] ClickHouseSqlInspectionRowShape RowShape,
    [property: JsonPropertyName("expressionTypes")] IReadOnlyList<ClickHouseSqlInspectionExpressionType> ExpressionTypes,
    [property: JsonPropertyName("diagnostics")] IReadOnlyList<ClickHouseSqlInspectionDiagnostic> Diagnostics);

public sealed record ClickHouseSqlInspectionRowShape(
    [property: JsonPropertyName("columns")] IReadOnlyList<ClickHouseSqlInspectionColumn> Columns);

public sealed record ClickHouseSqlInspectionColumn(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("typeName")] string TypeName,
    [property: JsonPropertyName("interfaceTypeName")] string InterfaceTypeName);

public sealed record ClickHouseSqlInspectionExpressionType(
    [property: JsonPropertyName("expression")] string Expression,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("typeName")] string TypeName,
    [property: JsonPropertyName("interfaceTypeName")] string InterfaceTypeName);
