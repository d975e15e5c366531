/*
 * Splits source text into a flat token list in one forward pass, with every character landing in
 * exactly one token, including whitespace and line breaks. Lex drives NextToken, which classifies
 * the character at _offset, advances past the whole token and builds it through Token. Lex then
 * appends a zero-length EndOfFile token.
 */
using System;
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ZendetoLexer
{
    private readonly SourceText _source;
    private readonly string _text;
    /// <summary>
    /// Read position in _text, shared by Lex, NextToken and Token; it is never reset, so a second
    /// Lex call on the same instance returns only EndOfFile.
    /// </summary>
    private int _offset;

    public ZendetoLexer(string source) : this(SourceText.From(source))
    {
    }

    internal ZendetoLexer(SourceText source)
    {
        _source = source;
        _text = source.Text;
    }

    public IReadOnlyList<ZendetoToken> Lex()
    {
        var tokens = new List<ZendetoToken>();
        // Each NextToken call consumes at least one character, so this loop always ends.
        while (_offset < _text.Length)
        {
            tokens.Add(NextToken());
        }

        tokens.Add(new ZendetoToken(ZendetoTokenKind.EndOfFile, "", _source.GetSpan(_text.Length, 0)));
        return tokens;
    }

    private ZendetoToken NextToken()
    {
        var start = _offset;
        var current = _text[_offset];
        if (current is '\r' or '\n')
        {
            _offset++;
            // "\r\n" becomes a single NewLine token, while a lone '\r' or '\n' is one token each.
            if (current == '\r' && _offset < _text.Length && _text[_offset] == '\n')
            {
                _offset++;
            }

            return Token(ZendetoTokenKind.NewLine, start);
        }

        if (char.IsWhiteSpace(current))
        {
            // Line-break characters stop the run so that they always get their own NewLine tokens.
            while (_offset < _text.Length && char.IsWhiteSpace(_text[_offset]) && _text[_offset] is not ('\r' or '\n'))
            {
                _offset++;
            }

            return Token(ZendetoTokenKind.Whitespace, start);
        }

        if (char.IsLetter(current) || current == '_')
        {
            _offset++;
            while (_offset < _text.Length && (char.IsLetterOrDigit(_text[_offset]) || _text[_offset] == '_'))
            {
                _offset++;
            }

            return Token(ZendetoTokenKind.Identifier, start);
        }

        // Only digits are taken, so "3.14" lexes as Number "3", Punctuation "." and Number "14".
        if (char.IsDigit(current))
        {
            _offset++;
            while (_offset < _text.Length && char.IsDigit(_text[_offset]))
            {
                _offset++;
            }

            return Token(ZendetoTokenKind.Number, start);
        }

        if (current is '\'' or '"')
        {
            var quote = current;
            _offset++;
            while (_offset < _text.Length)
            {
                // Backslash escapes apply only inside double quotes and skip the escaped
                // character, so \" does not end the string.
                if (_text[_offset] == '\\' && quote == '"' && _offset + 1 < _text.Length)
                {
                    _offset += 2;
                    continue;
                }

                // A quote ends the string unless it is doubled: in 'it''s' the pair '' is skipped
                // as one escaped quote. An unterminated string runs to the end of the text.
                if (_text[_offset] == quote && (_offset + 1 >= _text.Length || _text[_offset + 1] != quote))
                {
                    _offset++;
                    break;
                }

                _offset += _text[_offset] == quote && _offset + 1 < _text.Length && _text[_offset + 1] == quote ? 2 : 1;
            }

            return Token(ZendetoTokenKind.String, start);
        }

        // The two-character operators ->, !=, <=, >= and == are matched before the
        // single-character fallback.
        if (_offset + 1 < _text.Length && ((current == '-' && _text[_offset + 1] == '>') || (current == '!' && _text[_offset + 1] == '=') || (current == '<' && _text[_offset + 1] == '=') || (current == '>' && _text[_offset + 1] == '=') || (current == '=' && _text[_offset + 1] == '=')))
        {
            _offset += 2;
            return Token(ZendetoTokenKind.Operator, start);
        }

        _offset++;
        // Any other single character is Punctuation if it is in this set, and Operator otherwise.
        return Token("()[]{}.,:;".Contains(current, StringComparison.Ordinal) ? ZendetoTokenKind.Punctuation : ZendetoTokenKind.Operator, start);
    }

    /// <summary>
    /// Both the token text and its span cover start up to the current _offset.
    /// </summary>
    private ZendetoToken Token(ZendetoTokenKind kind, int start) => new(kind, _text[start.._offset], _source.GetSpan(start, _offset - start));
}
