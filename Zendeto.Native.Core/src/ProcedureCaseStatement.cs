namespace Zendeto.Native.Core;

/// <summary>One <c>WHEN cond THEN stmts</c> arm of a PROCEDURE CASE.</summary>
public sealed record ProcedureCaseWhen(
    ZendetoExpression Condition,
    IReadOnlyList<ExecutableStatement> Body,
    SourceSpan Span) : ZendetoNode(Span);

/// <summary>PROCEDURE <c>CASE [expr] WHEN ... THEN ... [ELSE ...] END CASE</c>.</summary>
public sealed record ProcedureCaseStatement(
    ZendetoExpression? MatchExpression,
    IReadOnlyList<ProcedureCaseWhen> WhenClauses,
    IReadOnlyList<ExecutableStatement> ElseBody,
    SourceSpan Span) : ExecutableStatement(Span);
