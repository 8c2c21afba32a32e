/*
 * Records whether one category is allowed or blocked until a given expiry instant, as read-only
 * values set through an internal constructor.
 */
using System;

namespace WebBlocker.Persistence
{
    // Category-access window; ExpiresAtUtc is the recorded expiry instant.
    public sealed class TimedAccessWindow
    {
        /// <summary>
        /// Stores the values as passed. Nothing here checks the category text or that expiresAtUtc
        /// has DateTimeKind.Utc.
        /// </summary>
        internal TimedAccessWindow(string category, DateTime expiresAtUtc, bool isAllowed)
        {
            Category = category;
            ExpiresAtUtc = expiresAtUtc;
            IsAllowed = isAllowed;
        }

        // Category the window applies to.
        public string Category { get; private set; }

        // UTC expiry instant.
        public DateTime ExpiresAtUtc { get; private set; }

        // True when the category is allowed until expiry.
        public bool IsAllowed { get; private set; }
    }
}
