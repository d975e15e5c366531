/*
 * Immutable records hold formatting settings, formatted text with its diagnostics, and a named,
 * typed preview column.
 */
using System.Text.Json;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed record ZendetoFormatOptions(int IndentSize = 4, int MaxLineLength = 100)
{
    public static ZendetoFormatOptions Default { get; } = new();
}

public sealed record ZendetoFormatResult(string Text, IReadOnlyList<ZendetoDiagnostic> Diagnostics)
{
    /// <summary>
    /// True when no diagnostic is an error, including when the list is empty; warnings alone keep
    /// it true.
    /// </summary>
    public bool Ok => Diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error);
}

public sealed record ClickHouseDebugPreviewColumn(string Name, string TypeName);
