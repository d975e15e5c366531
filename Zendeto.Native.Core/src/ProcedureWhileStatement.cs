namespace Zendeto.Native.Core;

/// <summary>PROCEDURE <c>WHILE cond DO stmts END WHILE</c>.</summary>
public sealed record ProcedureWhileStatement(
    ZendetoExpression Condition,
    IReadOnlyList<ExecutableStatement> Body,
    SourceSpan Span) : ExecutableStatement(Span);
