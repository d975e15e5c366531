/*
 * Declares the contract for a dialect parser: parse SQL, reverse it with or without a catalog and
 * version, and detect native SQL.
 */
using System.Text.Json;

namespace Zendeto.ClickHouseNative;

public interface ISqlDialectParser
{
    string Dialect { get; }
    SqlDialectParseResult Parse(string sql);
    ClickHouseReverseResult Reverse(string sql);
    ClickHouseReverseResult Reverse(string sql, ClickHouseCatalog catalog, ClickHouseVersion version);
    bool LooksLikeNativeSql(string source);
}
