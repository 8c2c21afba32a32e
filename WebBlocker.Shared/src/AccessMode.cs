/*
 * AccessPolicy rejects any value outside these two members.
 */
namespace WebBlocker.Shared
{
    public enum AccessMode
    {
        AllowList = 0,
        BlockList = 1
    }
}
