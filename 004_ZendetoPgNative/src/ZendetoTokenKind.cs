namespace Zendeto.PgNative;

public enum ZendetoTokenKind {
    Identifier,
    Number,
    String,
    Punctuation,
    Operator,
    /// <summary>
    /// New lines are a kind separate from other whitespace.
    /// </summary>
    NewLine,
    Whitespace,
    EndOfFile
}
