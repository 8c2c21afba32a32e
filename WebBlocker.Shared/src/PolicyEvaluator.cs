/*
 * Answers three questions about a host against an AccessPolicy: whether it is allowed, which
 * timed-access rule governs it, and whether an enabled blocked-content category blocks it. Each
 * method normalizes the host first, so an invalid host throws ArgumentException. It then scans the
 * rules in order and keeps the most specific match: a longer domain wins, an exact rule beats a
 * subdomain rule of equal length, and otherwise the earlier rule is kept.
 */
using System;
using System.Collections.Generic;

namespace WebBlocker.Shared
{
    public static class PolicyEvaluator
    {
        public static PolicyDecision Evaluate(AccessPolicy policy, string host)
        {
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            string normalizedHost = DomainName.Normalize(host);
            DomainRule bestMatch = null;

            foreach (DomainRule rule in policy.Rules)
            {
                if (!rule.MatchesNormalizedHost(normalizedHost))
                {
                    continue;
                }

                // Two matching rules of equal length must share the same domain, so the tie-break
                // only chooses between the exact rule and the subdomain rule for it. For host
                // "mail.example.com", the rule "mail.example.com" beats "example.com".
                if (bestMatch == null || IsMoreSpecific(
                    rule.Domain,
                    rule.IncludeSubdomains,
                    bestMatch.Domain,
                    bestMatch.IncludeSubdomains))
                {
                    bestMatch = rule;
                }
            }

            // The mode decides what a match means: in AllowList a matched host is allowed and any
            // other host is blocked, while in BlockList a match blocks.
            bool isAllowed = policy.Mode == AccessMode.AllowList
                ? bestMatch != null
                : bestMatch == null;
            return new PolicyDecision(isAllowed, bestMatch);
        }

        public static TimedAccessRule FindTimedAccessRule(AccessPolicy policy, string host)
        {
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            string normalizedHost = DomainName.Normalize(host);
            TimedAccessRule bestMatch = null;

            foreach (TimedAccessRule rule in policy.TimedAccessRules)
            {
                if (!rule.MatchesNormalizedHost(normalizedHost))
                {
                    continue;
                }

                if (bestMatch == null || rule.Domain.Length > bestMatch.Domain.Length ||
                    (rule.Domain.Length == bestMatch.Domain.Length &&
                    !rule.IncludeSubdomains && bestMatch.IncludeSubdomains))
                {
                    bestMatch = rule;
                }
            }

            // Null when no enabled rule matches; the rule's Category names a configured
            // timed-access category, compared ignoring case.
            return bestMatch;
        }

        /// <summary>Returns a category block decision, or null when no enabled category applies.</summary>
        public static PolicyDecision EvaluateCategory(
            AccessPolicy policy,
            string host)
        {
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            // Normalized before the early returns, so an invalid host throws even when the policy
            // has no category rules.
            string normalizedHost = DomainName.Normalize(host);
            if (policy.CategoryRules.Count == 0)
            {
                return null;
            }

            HashSet<string> enabledCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CategoryConfig category in policy.Categories)
            {
                if (category.IsEnabled)
                {
                    enabledCategories.Add(category.Name);
                }
            }
            if (enabledCategories.Count == 0)
            {
                return null;
            }

            CategoryRule bestMatch = null;
            foreach (CategoryRule rule in policy.CategoryRules)
            {
                // A rule whose own flag is off or whose category is disabled is skipped, even if a
                // less specific rule from an enabled category then wins.
                if (!rule.MatchesNormalizedHost(normalizedHost) || !enabledCategories.Contains(rule.Category))
                {
                    continue;
                }
                if (bestMatch == null || rule.Domain.Length > bestMatch.Domain.Length ||
                    (rule.Domain.Length == bestMatch.Domain.Length &&
                    !rule.IncludeSubdomains && bestMatch.IncludeSubdomains))
                {
                    bestMatch = rule;
                }
            }
            // The category comes from the rule as written, which may differ in case from the
            // CategoryConfig name.
            return bestMatch == null
                ? null
                : new PolicyDecision(false, null, bestMatch.Category);
        }

        private static bool IsMoreSpecific(
            string candidateDomain,
            bool candidateSubdomains,
            string currentDomain,
            bool currentSubdomains)
        {
            // Example: an exact "example.com" candidate against a current "example.com" subdomain
            // rule returns true; the reverse, or two rules with the same flag, returns false.
            if (candidateDomain.Length != currentDomain.Length)
            {
                return candidateDomain.Length > currentDomain.Length;
            }

            return candidateSubdomains != currentSubdomains && !candidateSubdomains;
        }
    }
}
