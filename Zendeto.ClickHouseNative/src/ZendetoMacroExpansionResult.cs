/*
 * Immutable record pairing a source string with its list of diagnostics.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed record ZendetoMacroExpansionResult(
    string Source,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics);
