namespace Zendeto.Native.Core;

/// <summary>
/// SQL statement <code>CREATE FUNCTION</code>.
/// </summary>
/// <param name="NameSql">
/// Function name, as SQL.
/// </param>
/// <param name="Parameters">
/// Function parameters.
/// </param>
/// <param name="ReturnSql">
/// Return type, as SQL.
/// </param>
/// <param name="BodySql">
/// Function body, as SQL.
/// </param>
/// <param name="ReturnsTable">
/// True if the function returns a table (RETURNS TABLE).
/// </param>
public sealed record SqlCreateFunctionStatement(
    string NameSql,
    IReadOnlyList<SqlRoutineParameter> Parameters,
    string? ReturnSql,
    string BodySql,
    bool ReturnsTable) : SqlStatement;
