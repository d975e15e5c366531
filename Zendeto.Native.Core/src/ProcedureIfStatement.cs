namespace Zendeto.Native.Core;

/// <summary>PROCEDURE <c>IF cond THEN stmts [ELSE stmts] END IF</c>.</summary>
public sealed record ProcedureIfStatement(
    ZendetoExpression Condition,
    IReadOnlyList<ExecutableStatement> ThenBody,
    IReadOnlyList<ExecutableStatement> ElseBody,
    SourceSpan Span) : ExecutableStatement(Span);
