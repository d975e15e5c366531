/*
 * Coarse PostgreSQL type families, where Unknown is the default zero value.
 */
namespace Zendeto.PgNative;

public enum PgTypeFamily {
    Unknown,
    Boolean,
    Integer,
    BigInteger,
    Text,
    Json,
    Date,
    Timestamp,
    Range,
    Numeric,
    Array
}
