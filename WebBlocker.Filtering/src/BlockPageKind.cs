/*
 * Lists the kinds of block page; None is zero, the enum's default value.
 */
namespace WebBlocker.Filtering
{
    public enum BlockPageKind
    {
        None = 0,
        Block = 1,
        Timeout = 2,
        Violation = 3
    }
}
