/*
 * Ranks diagnostic severity from least to most severe: Info (0), Warning (1), Error (2).
 */
namespace Zendeto.Native.Core;
public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}
