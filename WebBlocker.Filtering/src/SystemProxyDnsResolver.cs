/*
 * Looks up a host's addresses through the system resolver for the proxy. The lookup call itself
 * takes no token, so the token is checked before it and after it.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WebBlocker.Filtering
{
    internal sealed class SystemProxyDnsResolver : IProxyDnsResolver
    {
        public async Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A cancellation requested during the lookup shows only after the lookup finishes, at
            // the next check.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return addresses;
        }
    }
}
