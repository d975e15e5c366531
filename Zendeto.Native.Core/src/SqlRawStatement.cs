/*
 * Wraps raw SQL text as a statement, with record value equality.
 */
namespace Zendeto.Native.Core;
public sealed record SqlRawStatement(string Sql) : SqlStatement;
