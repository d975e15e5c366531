using Zendeto.ClickHouseNative;

namespace Zendeto.PgNative;

/// <summary>Zendeto.ClickHouseNative's parser over the one vendored SQL grammar, naming PostgreSQL in its messages.</summary>
internal sealed class PostgreSqlTreeSitterSqlParser() : ClickHouseTreeSitterSqlParser("PostgreSQL");
