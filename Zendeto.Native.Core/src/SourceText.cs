namespace Zendeto.Native.Core;

/// <summary>Offset is 0-based; Line and Column are 1-based.</summary>
public readonly record struct SourcePosition(int Offset, int Line, int Column);

/// <summary>
/// None (Line 0) is the only empty span: a zero-length span at a real position, such as the
/// end-of-file token, keeps its location.
/// </summary>
public readonly record struct SourceSpan(SourcePosition Start, SourcePosition End)
{
    public static SourceSpan None => default;

    public bool IsEmpty => Start.Line == 0;
}

public sealed class SourceText
{
    private readonly int[] _lineStarts;

    private SourceText(string text)
    {
        Text = text;
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
                starts.Add(i + 1);
        }

        _lineStarts = [.. starts];
    }

    public string Text { get; }

    public static SourceText From(string text) => new(text);

    public SourceSpan GetSpan(int start, int length) => new(Position(start), Position(start + length));

    /// <summary>Offsets outside the text are clamped to it.</summary>
    private SourcePosition Position(int offset)
    {
        offset = Math.Clamp(offset, 0, Text.Length);
        var line = Array.BinarySearch(_lineStarts, offset);
        if (line < 0)
            line = ~line - 1;
        return new(offset, line + 1, offset - _lineStarts[line] + 1);
    }
}
