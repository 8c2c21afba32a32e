/*
 * Places one domain, and optionally its subdomains, into a timed-access category;
 * PolicyEvaluator.FindTimedAccessRule picks the most specific enabled rule for a host.
 */
using System;

namespace WebBlocker.Shared
{
    public sealed class TimedAccessRule
    {
        public TimedAccessRule(
            Guid id,
            string domain,
            bool includeSubdomains,
            string category,
            bool isEnabled)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("A timed-access rule ID is required.", "id");
            }
            // The category is checked before the domain, so a rule with both a blank category and
            // a bad domain reports the category.
            if (string.IsNullOrWhiteSpace(category))
            {
                throw new ArgumentException("A timed-access category is required.", "category");
            }

            // Same trimming and limits as TimedAccessCategory names; AccessPolicy later requires
            // the name to exist there, ignoring case.
            string trimmedCategory = category.Trim();
            if (trimmedCategory.Length > 64)
            {
                throw new ArgumentException(
                    "A timed-access category name cannot exceed 64 characters.",
                    "category");
            }
            foreach (char character in trimmedCategory)
            {
                if (char.IsControl(character))
                {
                    throw new ArgumentException(
                        "A timed-access category name cannot contain control characters.",
                        "category");
                }
            }

            Id = id;
            Domain = DomainName.Normalize(domain);
            IncludeSubdomains = includeSubdomains;
            Category = trimmedCategory;
            IsEnabled = isEnabled;
        }

        public Guid Id { get; private set; }

        public string Domain { get; private set; }

        public bool IncludeSubdomains { get; private set; }

        public string Category { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Expects a normalized host and uses the same exact-or-dot-suffix test as DomainRule; a
        /// disabled rule never matches.
        /// </summary>
        internal bool MatchesNormalizedHost(string normalizedHost)
        {
            return IsEnabled &&
                (string.Equals(normalizedHost, Domain, StringComparison.Ordinal) ||
                (IncludeSubdomains && normalizedHost.EndsWith("." + Domain, StringComparison.Ordinal)));
        }
    }
}
