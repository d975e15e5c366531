namespace Zendeto.Native.Core;

/// <summary>
/// SQL statement <code>CREATE PROCEDURE</code>.
/// </summary>
/// <param name="NameSql">
/// Procedure name, as SQL.
/// </param>
/// <param name="Parameters">
/// Procedure parameters.
/// </param>
/// <param name="Body">
/// Procedure body statements.
/// </param>
public sealed record SqlCreateProcedureStatement(
    string NameSql,
    IReadOnlyList<SqlRoutineParameter> Parameters,
    IReadOnlyList<SqlProcedureStatement> Body) : SqlStatement;

/// <summary>
/// One procedure-body statement as SQL text; DeclareBeforeBegin is false unless set.
/// </summary>
public sealed record SqlProcedureStatement(
    string Sql,
    bool DeclareBeforeBegin = false);

/// <summary>
/// Parameter used by both functions and procedures.
/// </summary>
public sealed record SqlRoutineParameter(
    string NameSql,
    string TypeSql);

/// <summary>
/// SQL statement CALL, with one SQL text per argument.
/// </summary>
public sealed record SqlCallStatement(
    string NameSql,
    IReadOnlyList<string> ArgumentSql) : SqlStatement;
