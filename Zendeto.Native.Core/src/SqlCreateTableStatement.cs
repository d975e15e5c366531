namespace Zendeto.Native.Core;

/// <summary>
/// SQL statement <code>CREATE TABLE</code>.
/// </summary>
/// <param name="NameSql">
/// Table name, as SQL.
/// </param>
/// <param name="Columns">
/// Column definitions.
/// </param>
/// <param name="WithoutOverlaps">
/// Optional WITHOUT OVERLAPS constraint for temporal tables.
/// </param>
public sealed record SqlCreateTableStatement(
    string NameSql,
    IReadOnlyList<SqlColumnDefinition> Columns,
    WithoutOverlapsConstraint? WithoutOverlaps) : SqlStatement;

/// <summary>
/// One column of a CREATE TABLE statement. Its name and type stay as SQL text, not resolved types.
/// </summary>
public sealed record SqlColumnDefinition(
    string NameSql,
    string TypeSql);
