/*
 * Pairs a policy body with its version number as read-only values, built only inside the assembly
 * and stored without any checks.
 */
using System;
using WebBlocker.Shared;

namespace WebBlocker.Persistence
{
    // Immutable policy body together with its version.
    public sealed class PolicySnapshot
    {
        internal PolicySnapshot(AccessPolicy policy, long version)
        {
            Policy = policy;
            Version = version;
        }

        // Snapshot body.
        public AccessPolicy Policy { get; private set; }

        // Version of the policy body.
        public long Version { get; private set; }
    }
}
