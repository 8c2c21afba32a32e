/*
 * Event data: one type carries the exception from a proxy error, the other the policy version
 * number after a policy change.
 */
using System;

namespace WebBlocker.Filtering
{
    public sealed class ProxyErrorEventArgs : EventArgs
    {
        internal ProxyErrorEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public sealed class PolicyChangedEventArgs : EventArgs
    {
        public PolicyChangedEventArgs(long version) { Version = version; }
        public long Version { get; private set; }
    }
}
