/*
 * Contract for one SQL dialect's parser: parse, reverse with an optional catalog and version, and
 * detect native SQL.
 */
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

public interface ISqlDialectParser
{
    string Dialect { get; }
    SqlDialectParseResult Parse(string sql);
    PostgresReverseResult Reverse(string sql);
    PostgresReverseResult Reverse(string sql, PgCatalog catalog, PostgresVersion version);
    bool LooksLikeNativeSql(string source);
}
