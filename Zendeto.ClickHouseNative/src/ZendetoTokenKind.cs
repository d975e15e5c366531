/*
 * Enumerates token kinds, from identifiers through whitespace to an end-of-file marker.
 */
namespace Zendeto.ClickHouseNative;

public enum ZendetoTokenKind
{
    Identifier,
    Number,
    String,
    Punctuation,
    Operator,
    NewLine,
    Whitespace,
    EndOfFile
}
