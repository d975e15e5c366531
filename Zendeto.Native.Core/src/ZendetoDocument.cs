namespace Zendeto.Native.Core;

public abstract record ZendetoNode(SourceSpan Span);

public abstract record ZendetoStatement(SourceSpan Span) : ZendetoNode(Span);

/// <summary>A statement of a procedure body.</summary>
public abstract record ExecutableStatement(SourceSpan Span) : ZendetoNode(Span);

public sealed record ZendetoDocument(IReadOnlyList<ZendetoStatement> Statements, SourceSpan Span)
{
    /// <summary>Name of the first <c>schema</c> header, or null.</summary>
    public string? DefaultSchema => Statements.OfType<SchemaStatement>().FirstOrDefault()?.SchemaName;

    /// <summary>A module's physical schema is its schema header.</summary>
    public string? PhysicalSchema => DefaultSchema;

    /// <summary>Names of the <c>using</c> headers, in source order.</summary>
    public IReadOnlyList<string> UsingSchemas => [.. Statements.OfType<UsingStatement>().Select(statement => statement.SchemaName)];
}
