/*
 * Internal records that describe one text edit as byte offsets and row/column points for its
 * start, old end and new end.
 */
namespace Zendeto.ClickHouseNative;

internal readonly record struct TreeSitterPoint(uint Row, uint Column);

internal readonly record struct TreeSitterInputEdit(
    uint StartByte,
    uint OldEndByte,
    uint NewEndByte,
    TreeSitterPoint StartPoint,
    TreeSitterPoint OldEndPoint,
    TreeSitterPoint NewEndPoint);
