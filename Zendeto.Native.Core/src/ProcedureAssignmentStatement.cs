namespace Zendeto.Native.Core;

/// <summary>PROCEDURE <c>SET name = expression;</c> (and bare <c>name = expression;</c>).</summary>
public sealed record ProcedureAssignmentStatement(
    string TargetName,
    ZendetoExpression Value,
    SourceSpan Span) : ExecutableStatement(Span);
