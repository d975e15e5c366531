/*
 * Expression nodes of the Zendeto syntax tree: immutable records that nest through their
 * ZendetoExpression members, each keeping the SourceSpan it was read from. Span takes part in
 * record equality, so the same expression at two positions compares unequal; the dependency
 * graph's canonical text skips SourceSpan properties, so such nodes hash the same.
 */
namespace Zendeto.Native.Core;

public abstract record ZendetoExpression(SourceSpan Span) : ZendetoNode(Span);

public sealed record IdentifierExpression(string Name, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>
/// Record equality compares Parts by list reference, not element by element.
/// </summary>
public sealed record QualifiedIdentifierExpression(IReadOnlyList<string> Parts, SourceSpan Span) : ZendetoExpression(Span);

public sealed record LiteralExpression(string Text, LiteralKind Kind, SourceSpan Span) : ZendetoExpression(Span);

public sealed record BinaryExpression(ZendetoExpression Left, string Operator, ZendetoExpression Right, SourceSpan Span) : ZendetoExpression(Span);

public sealed record UnaryExpression(string Operator, ZendetoExpression Operand, SourceSpan Span) : ZendetoExpression(Span);

public sealed record ParenthesizedExpression(ZendetoExpression Inner, SourceSpan Span) : ZendetoExpression(Span);

public sealed record FunctionCallExpression(string Name, IReadOnlyList<ZendetoExpression> Arguments, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>An aggregate with a FILTER condition.</summary>
public sealed record FilteredAggregateExpression(ZendetoExpression Aggregate, ZendetoExpression Filter, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>
/// ElseExpression is nullable; the canonical text writes a null as a tilde.
/// </summary>
public sealed record CaseExpression(IReadOnlyList<CaseWhenExpression> WhenClauses, ZendetoExpression? ElseExpression, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>
/// Derives from ZendetoNode rather than ZendetoExpression, so a WHEN branch can appear only in a
/// CaseExpression's WhenClauses.
/// </summary>
public sealed record CaseWhenExpression(ZendetoExpression Condition, ZendetoExpression Value, SourceSpan Span) : ZendetoNode(Span);

public sealed record StarExpression(SourceSpan Span) : ZendetoExpression(Span);

/// <summary>Stands for a node that could not be mapped; a diagnostic has been reported.</summary>
public sealed record MissingExpression(SourceSpan Span) : ZendetoExpression(Span);

public sealed record RelativeJsonPathExpression(string Path, SourceSpan Span) : ZendetoExpression(Span);

public sealed record JsonTableDescriptorExpression(IReadOnlyList<JsonTableDescriptorColumnExpression> Columns, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>
/// Likewise a ZendetoNode, not an expression, so it is held only inside a
/// JsonTableDescriptorExpression.
/// </summary>
public sealed record JsonTableDescriptorColumnExpression(string Name, string Path, string ColumnType, SourceSpan Span) : ZendetoNode(Span);

/// <summary>Fallback is set only for "asTextOr".</summary>
public sealed record JsonAccessorExpression(ZendetoExpression Receiver, string Accessor, ZendetoExpression? Fallback, SourceSpan Span) : ZendetoExpression(Span);

/// <summary>
/// Function is typed as a plain call, so a FilteredAggregateExpression cannot be the windowed
/// function.
/// </summary>
public sealed record WindowExpression(
    FunctionCallExpression Function,
    IReadOnlyList<ZendetoExpression> PartitionBy,
    IReadOnlyList<Ordering> OrderBy,
    SourceSpan Span) : ZendetoExpression(Span);

public sealed record RawExpression(string Text, SourceSpan Span) : ZendetoExpression(Span);
