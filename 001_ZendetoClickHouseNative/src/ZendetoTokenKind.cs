namespace Zendeto.ClickHouseNative;

/// <summary>
/// EndOfFile marks the end of the token stream.
/// </summary>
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
