/*
 * Statement record for refreshing a materialized view, holding only its name as SQL text.
 */
namespace Zendeto.Native.Core;

public sealed record SqlRefreshMaterializedViewStatement(
    string NameSql) : SqlStatement;
