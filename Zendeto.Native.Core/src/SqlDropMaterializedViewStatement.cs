/*
 * Statement record for dropping a materialized view, holding only its name as SQL text.
 */
namespace Zendeto.Native.Core;

public sealed record SqlDropMaterializedViewStatement(
    string NameSql) : SqlStatement;
