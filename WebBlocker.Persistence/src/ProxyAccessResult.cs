/*
 * Lists the outcomes a proxy decision can record, each with a fixed numeric value.
 */
namespace WebBlocker.Persistence
{
    public enum ProxyAccessResult
    {
        AllowedByPolicy = 0,
        BlockedByPolicy = 1,
        BlockPageFailure = 2,
        BlockedByTimeLimit = 3,
        BlockedByCategory = 4
    }
}
