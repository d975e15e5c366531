namespace Zendeto.Native.Core;

public sealed record SchemaStatement(string SchemaName, SourceSpan Span) : ZendetoStatement(Span);

public sealed record UsingStatement(string SchemaName, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// LocalName differs from ExportedName when an import is renamed.
/// </summary>
public sealed record ImportStatement(string ModuleName, IReadOnlyList<ImportBinding> Bindings, SourceSpan Span) : ZendetoStatement(Span);

public sealed record ImportBinding(string ExportedName, string LocalName, SourceSpan Span) : ZendetoNode(Span);

public sealed record QueryStatement(QueryExpression Query, SourceSpan Span) : ZendetoStatement(Span);

public sealed record ValueDeclarationStatement(string Name, ZendetoExpression Value, SourceSpan Span) : ZendetoStatement(Span);

public sealed record TypeAliasStatement(string Name, TableTypeExpression Definition, SourceSpan Span) : ZendetoStatement(Span);

public sealed record ExtensionDeclarationStatement(TableTypeExpression ReceiverType, IReadOnlyList<ExtensionMethodDeclaration> Methods, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// This is a node, not a statement, so it exists only inside an ExtensionDeclarationStatement.
/// </summary>
public sealed record ExtensionMethodDeclaration(string Name, IReadOnlyList<RoutineParameter> Parameters, QueryExpression Body, SourceSpan Span) : ZendetoNode(Span);

public sealed record ColumnRecipeDeclarationStatement(string Name, TableTypeExpression ReceiverType, QueryExpression Query, SourceSpan Span) : ZendetoStatement(Span);

public sealed record ViewStatement(string Name, QueryExpression Query, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// ReturnColumns are declared explicitly and are not inferred from Body.
/// </summary>
public sealed record TableFunctionDeclarationStatement(
    string Name,
    IReadOnlyList<RoutineParameter> Parameters,
    IReadOnlyList<ColumnDeclaration> ReturnColumns,
    QueryExpression Body,
    SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// Body holds ExecutableStatement items; top-level statements enter it only through
/// ProcedureEmbeddedStatement.
/// </summary>
public sealed record ProcedureDeclarationStatement(
    string Name,
    IReadOnlyList<RoutineParameter> Parameters,
    IReadOnlyList<ExecutableStatement> Body,
    SourceSpan Span) : ZendetoStatement(Span);

public sealed record CallStatement(RoutineCall Call, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>A native routine wrapper, which is parsed only to be rejected.</summary>
public sealed record UnsupportedNativeRoutineWrapperStatement(string Kind, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>SQL passed through verbatim.</summary>
public sealed record RawSqlStatement(string Sql, SourceSpan Span) : ZendetoStatement(Span);

/// <summary>
/// TypeName is kept as text and is not resolved here.
/// </summary>
public sealed record ColumnDeclaration(string Name, string TypeName, SourceSpan Span) : ZendetoNode(Span);

public sealed record RoutineParameter(string Name, string TypeName, SourceSpan Span) : ZendetoNode(Span);

public sealed record WithoutOverlapsConstraint(string KeyColumn, string PeriodColumn, SourceSpan Span) : ZendetoNode(Span);

/// <summary>
/// RoutineCall is itself executable, so it can sit directly in a procedure body, while
/// CallStatement wraps it at top level.
/// </summary>
public sealed record RoutineCall(string Name, IReadOnlyList<ZendetoExpression> Arguments, SourceSpan Span) : ExecutableStatement(Span);

/// <summary>
/// VariableName is the loop variable over Query.
/// </summary>
public sealed record ProcedureForStatement(string VariableName, QueryExpression Query, IReadOnlyList<ExecutableStatement> Body, SourceSpan Span) : ExecutableStatement(Span);

public sealed record ProcedureLoopStatement(IReadOnlyList<ExecutableStatement> Body, SourceSpan Span) : ExecutableStatement(Span);

/// <summary>
/// Value is null for a bare return.
/// </summary>
public sealed record ProcedureReturnStatement(ZendetoExpression? Value, SourceSpan Span) : ExecutableStatement(Span);

public sealed record ProcedureEmbeddedQueryStatement(QueryExpression Query, SourceSpan Span) : ExecutableStatement(Span);

public sealed record ProcedureEmbeddedStatement(ZendetoStatement Statement, SourceSpan Span) : ExecutableStatement(Span);
