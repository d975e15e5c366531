using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

/// <summary>
/// Document defaults to null; only Zendeto and Diagnostics must be given.
/// </summary>
public sealed record PostgresReverseResult(
    string? Zendeto,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics,
    ZendetoDocument? Document = null);
