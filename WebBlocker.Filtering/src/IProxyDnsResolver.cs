/*
 * Declares the cancellable hostname lookup the proxy uses before connecting upstream.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WebBlocker.Filtering
{
    public interface IProxyDnsResolver
    {
        Task<System.Net.IPAddress[]> ResolveAsync(string hostname, CancellationToken cancellationToken);
    }
}
