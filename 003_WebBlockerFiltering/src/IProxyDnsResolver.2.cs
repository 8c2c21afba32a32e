/*
 * Resolves a host name to its addresses, with cancellation; SystemProxyDnsResolver implements it.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WebBlocker.Filtering
{
    public interface IProxyDnsResolver
    {
        Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken);
    }
}
