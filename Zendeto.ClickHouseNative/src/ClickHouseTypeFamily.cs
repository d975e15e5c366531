/*
 * Declares a public enumeration of type family names, with Unknown as its default zero member.
 */
namespace Zendeto.ClickHouseNative;

public enum ClickHouseTypeFamily
{
    Unknown,
    Boolean,
    Integer,
    BigInteger,
    Text,
    Json,
    Date,
    DateTime,
    Timestamp,
    Numeric,
    Float,
    Decimal,
    LowCardinality,
    Nullable,
    Array,
    Map,
    Tuple,
    Nested,
    Object
}
