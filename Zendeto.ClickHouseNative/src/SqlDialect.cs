namespace Zendeto.ClickHouseNative;
/// <summary>Represents a SQL dialect column declaration.</summary>
/// <param name="Name">The column name.</param>
/// <param name="TypeName">The column type name.</param>
public sealed record SqlDialectColumnDeclaration(string Name, string TypeName);
/// <summary>Represents a SQL dialect routine parameter.</summary>
/// <param name="Name">The parameter name.</param>
/// <param name="TypeName">The parameter type name.</param>
/// <param name="Mode">The parameter mode.</param>
public sealed record SqlDialectRoutineParameter(string Name, string TypeName, string Mode);
/// <summary>Represents a SQL dialect select projection.</summary>
/// <param name="ExpressionText">The projection expression text.</param>
/// <param name="ValueText">The projection value text.</param>
/// <param name="Name">The projection name.</param>
/// <param name="IsStar">Whether the projection is a star projection.</param>
/// <param name="SourceColumn">The source column reference.</param>
/// <param name="Invocation">The projection invocation when present.</param>
/// <param name="HasTextJsonAccessor">Whether the projection uses a text JSON accessor.</param>
public sealed record SqlDialectSelectProjection(
    string ExpressionText,
    string ValueText,
    string Name,
    bool IsStar,
    SqlDialectColumnReference? SourceColumn,
    SqlDialectProjectionInvocation? Invocation,
    bool HasTextJsonAccessor);
/// <summary>Represents a SQL dialect column reference.</summary>
/// <param name="Qualifier">The qualified object name.</param>
/// <param name="Name">The referenced column name.</param>
public sealed record SqlDialectColumnReference(SqlDialectObjectName Qualifier, string Name);
/// <summary>Represents a SQL dialect projection invocation.</summary>
/// <param name="Call">The routine call details.</param>
/// <param name="FirstArgumentColumn">The first argument column reference.</param>
public sealed record SqlDialectProjectionInvocation(SqlDialectRoutineCall Call, SqlDialectColumnReference? FirstArgumentColumn);
/// <summary>Represents a SQL dialect expression reference.</summary>
/// <param name="ExpressionText">The expression text.</param>
/// <param name="Name">The referenced name.</param>
public sealed record SqlDialectExpressionReference(string ExpressionText, string Name);
/// <summary>Represents a SQL dialect order item.</summary>
/// <param name="ExpressionText">The ordered expression text.</param>
/// <param name="Name">The referenced name.</param>
/// <param name="Descending">Whether the order direction is descending.</param>
public sealed record SqlDialectOrderItem(string ExpressionText, string Name, bool Descending);
/// <summary>Represents a SQL dialect routine call.</summary>
/// <param name="Name">The routine name.</param>
/// <param name="Arguments">The raw argument expressions.</param>
public sealed record SqlDialectRoutineCall(SqlDialectObjectName Name, IReadOnlyList<string> Arguments);
