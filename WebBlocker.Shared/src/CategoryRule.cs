/*
 * Ties one domain to a blocked-content category by name; PolicyEvaluator.EvaluateCategory returns
 * a block decision for a host matched by an enabled rule whose category is switched on.
 */
using System;

namespace WebBlocker.Shared
{
    /// <summary>Blocks a domain only when its configured blocked-content category is enabled.</summary>
    public sealed class CategoryRule
    {
        public CategoryRule(
            Guid id,
            string category,
            string domain,
            bool includeSubdomains,
            bool isEnabled)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("A category rule ID is required.", "id");
            }
            if (string.IsNullOrWhiteSpace(category))
            {
                throw new ArgumentException("A category rule must reference a category.", "category");
            }

            // Uses the same 64-character and control-character limits as CategoryConfig names, so
            // a rule can name any valid category; AccessPolicy then matches the name against the
            // configs ignoring case.
            string trimmedCategory = category.Trim();
            if (trimmedCategory.Length > 64)
            {
                throw new ArgumentException("A category name cannot exceed 64 characters.", "category");
            }
            foreach (char character in trimmedCategory)
            {
                if (char.IsControl(character))
                {
                    throw new ArgumentException("A category name cannot contain control characters.", "category");
                }
            }

            Id = id;
            Category = trimmedCategory;
            // Throws ArgumentException for any domain Normalize rejects, so Domain is always
            // lowercase ASCII.
            Domain = DomainName.Normalize(domain);
            IncludeSubdomains = includeSubdomains;
            IsEnabled = isEnabled;
        }

        public Guid Id { get; private set; }

        public string Category { get; private set; }

        public string Domain { get; private set; }

        public bool IncludeSubdomains { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Expects a host already passed through DomainName.Normalize. With Domain "example.com"
        /// and IncludeSubdomains set, "a.example.com" matches but "badexample.com" does not,
        /// because the suffix must begin with a dot.
        /// </summary>
        internal bool MatchesNormalizedHost(string normalizedHost)
        {
            return IsEnabled &&
                (string.Equals(normalizedHost, Domain, StringComparison.Ordinal) ||
                (IncludeSubdomains && normalizedHost.EndsWith("." + Domain, StringComparison.Ordinal)));
        }
    }
}
