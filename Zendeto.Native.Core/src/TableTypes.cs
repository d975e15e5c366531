namespace Zendeto.Native.Core;

public abstract record TableTypeExpression(SourceSpan Span) : ZendetoNode(Span);

/// <summary>An empty Name marks a type that could not be mapped.</summary>
public sealed record NamedTableTypeExpression(string Name, SourceSpan Span) : TableTypeExpression(Span);

public sealed record InlineTableTypeExpression(IReadOnlyList<ColumnDeclaration> Columns, SourceSpan Span) : TableTypeExpression(Span);

/// <summary>Operator is "++", "--" or "&amp;&amp;".</summary>
public sealed record CompositeTableTypeExpression(TableTypeExpression Left, string Operator, TableTypeExpression Right, SourceSpan Span) : TableTypeExpression(Span);

public static class TableTypeExpressionRenderer
{
    /// <summary>Source form: "Orders", "[id: UInt64, name: String]", "Orders ++ [note: String]".</summary>
    public static string Render(TableTypeExpression expression) => expression switch
    {
        NamedTableTypeExpression named => named.Name,
        InlineTableTypeExpression inline => "[" + string.Join(", ", inline.Columns.Select(column => column.Name + ": " + column.TypeName)) + "]",
        CompositeTableTypeExpression composite => Render(composite.Left) + " " + composite.Operator + " " + Render(composite.Right),
        _ => expression.GetType().Name,
    };
}
