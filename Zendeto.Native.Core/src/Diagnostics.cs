/*
 * Diagnostics are records of code, severity, message and span; DiagnosticBag gathers them in the
 * order added and reports whether any is an error, and a parse result pairs a parsed document with
 * its diagnostics.
 */
namespace Zendeto.Native.Core;

/// <summary>Properties carries extra facts such as "requiredVersion" or "feature".</summary>
public sealed record ZendetoDiagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    SourceSpan Span,
    IReadOnlyDictionary<string, string>? Properties = null)
{
    /// <summary>"line:column: message" (1-based), or the message alone when the span is empty.</summary>
    public string ToDisplayString() => Span.IsEmpty ? Message : $"{Span.Start.Line}:{Span.Start.Column}: {Message}";
}

public sealed class DiagnosticBag
{
    private readonly List<ZendetoDiagnostic> _diagnostics = [];

    /// <summary>
    /// Returns the bag's own list, not a copy, so diagnostics added after a caller took this
    /// reference show up through it.
    /// </summary>
    public IReadOnlyList<ZendetoDiagnostic> Diagnostics => _diagnostics;

    /// <summary>
    /// False on an empty bag; only Error severity counts, so warnings alone leave it false.
    /// </summary>
    public bool HasErrors => _diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);

    public void AddError(string code, string message, SourceSpan span) =>
        _diagnostics.Add(new(code, DiagnosticSeverity.Error, message, span));

    public void AddRange(IEnumerable<ZendetoDiagnostic> diagnostics) => _diagnostics.AddRange(diagnostics);

    public void Clear() => _diagnostics.Clear();
}

public sealed record ZendetoParseResult(ZendetoDocument Document, IReadOnlyList<ZendetoDiagnostic> Diagnostics);
