namespace Zendeto.Native.Core;

/// <summary>
/// Has no members, so consumers must switch on the concrete type; the ClickHouse renderer throws
/// for types it has no form for.
/// </summary>
public abstract record SqlStatement;

/// <summary>
/// Statements are kept in output order.
/// </summary>
public sealed record SqlDocument(IReadOnlyList<SqlStatement> Statements);
