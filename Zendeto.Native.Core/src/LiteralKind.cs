/*
 * Names the kinds of literal value.
 */
namespace Zendeto.Native.Core;
public enum LiteralKind
{
    Boolean,
    Integer,
    /// <summary>
    /// Alias sharing Integer's value 1, so String follows at 2.
    /// </summary>
    Number = Integer,
    String,
    Null,
    Raw
}
