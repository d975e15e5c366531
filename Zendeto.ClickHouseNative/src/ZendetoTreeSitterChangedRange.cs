/*
 * Public records that describe a changed source range by byte offsets and row/column points, and
 * also carry the matching SourceSpan.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public readonly record struct ZendetoTreeSitterPoint(uint Row, uint Column);

public sealed record ZendetoTreeSitterChangedRange(
    uint StartByte,
    uint EndByte,
    ZendetoTreeSitterPoint StartPoint,
    ZendetoTreeSitterPoint EndPoint,
    SourceSpan Span);
