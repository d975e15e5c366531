namespace Zendeto.Native.Core;

/// <summary>PROCEDURE local <c>DECLARE name [AS type] [= expression]</c>.</summary>
public sealed record ProcedureVariableDeclarationStatement(
    string Name,
    string TypeName,
    ZendetoExpression? InitialValue,
    SourceSpan Span) : ExecutableStatement(Span);
