/*
 * Holds the metadata of one past policy version: its number, access mode, UTC update time and rule
 * count. The values are read-only and are set once through an internal constructor.
 */
using System;
using WebBlocker.Shared;

namespace WebBlocker.Persistence
{
    // Audit metadata for one historical policy version.
    public sealed class PolicyHistoryEntry
    {
        /// <summary>
        /// Stores the arguments as given. Nothing checks the timestamp's kind or that the rule
        /// count is non-negative.
        /// </summary>
        internal PolicyHistoryEntry(long version, AccessMode mode, DateTime updatedAtUtc, int ruleCount)
        {
            Version = version;
            Mode = mode;
            UpdatedAtUtc = updatedAtUtc;
            RuleCount = ruleCount;
        }

        // Version of the policy.
        public long Version { get; private set; }

        // Mode stored with that version.
        public AccessMode Mode { get; private set; }

        // UTC authoring timestamp.
        public DateTime UpdatedAtUtc { get; private set; }

        // Number of rules in the versioned policy.
        public int RuleCount { get; private set; }
    }
}
