/*
 * Holds one immutable, validated set of filtering rules: the access mode, the allow- or block-list
 * domain rules, the timed-access categories with their rules, and the blocked-content categories
 * with their rules. The two shorter constructors chain to the full one with empty arrays, so every
 * path runs the same checks. Each input sequence is enumerated once into a new list, checked as it
 * goes, and exposed only through a read-only wrapper, so later changes to the caller's collections
 * do not reach the policy. Category collections are validated before the rules that reference
 * them, because each rule's category must already be known.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WebBlocker.Shared
{
    public sealed class AccessPolicy
    {
        /// <summary>
        /// Assigned only in the constructor, and each wraps a list that no other code holds, so the
        /// rule sets cannot change once the policy exists.
        /// </summary>
        private readonly ReadOnlyCollection<DomainRule> _rules;
        private readonly ReadOnlyCollection<TimedAccessCategory> _timedAccessCategories;
        private readonly ReadOnlyCollection<TimedAccessRule> _timedAccessRules;
        private readonly ReadOnlyCollection<CategoryConfig> _categories;
        private readonly ReadOnlyCollection<CategoryRule> _categoryRules;

        /// <summary>
        /// Builds a policy with no timed-access or blocked-content rules; the empty arrays pass
        /// every check in the full constructor.
        /// </summary>
        public AccessPolicy(AccessMode mode, IEnumerable<DomainRule> rules)
            : this(
                mode,
                rules,
                new TimedAccessCategory[0],
                new TimedAccessRule[0])
        {
        }

        /// <summary>
        /// Builds a policy with no blocked-content categories, so EvaluateCategory returns null for
        /// every host it can normalize.
        /// </summary>
        public AccessPolicy(
            AccessMode mode,
            IEnumerable<DomainRule> rules,
            IEnumerable<TimedAccessCategory> timedAccessCategories,
            IEnumerable<TimedAccessRule> timedAccessRules)
            : this(
                mode,
                rules,
                timedAccessCategories,
                timedAccessRules,
                new CategoryConfig[0],
                new CategoryRule[0])
        {
        }

        /// <summary>
        /// Checks every argument before assigning any property, and throws ArgumentNullException,
        /// ArgumentOutOfRangeException or ArgumentException on the first problem it finds.
        /// </summary>
        public AccessPolicy(
            AccessMode mode,
            IEnumerable<DomainRule> rules,
            IEnumerable<TimedAccessCategory> timedAccessCategories,
            IEnumerable<TimedAccessRule> timedAccessRules,
            IEnumerable<CategoryConfig> categories,
            IEnumerable<CategoryRule> categoryRules)
        {
            // An enum parameter can hold any int cast to AccessMode, so values other than the two
            // defined members are rejected here.
            if (mode != AccessMode.AllowList && mode != AccessMode.BlockList)
            {
                throw new ArgumentOutOfRangeException("mode");
            }
            if (rules == null)
            {
                throw new ArgumentNullException("rules");
            }
            if (timedAccessCategories == null)
            {
                throw new ArgumentNullException("timedAccessCategories");
            }
            if (timedAccessRules == null)
            {
                throw new ArgumentNullException("timedAccessRules");
            }
            if (categories == null)
            {
                throw new ArgumentNullException("categories");
            }
            if (categoryRules == null)
            {
                throw new ArgumentNullException("categoryRules");
            }

            // Rules are checked in input order, and the first duplicate ID or duplicate domain key
            // stops construction.
            List<DomainRule> copiedRules = new List<DomainRule>();
            HashSet<Guid> ruleIds = new HashSet<Guid>();
            HashSet<string> domainRuleKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (DomainRule rule in rules)
            {
                if (rule == null)
                {
                    throw new ArgumentException("A policy cannot contain a null rule.", "rules");
                }

                if (!ruleIds.Add(rule.Id))
                {
                    throw new ArgumentException("Rule IDs must be unique.", "rules");
                }

                // DomainRule already normalizes domains to lowercase ASCII, so this ordinal key
                // treats "Example.COM" and "example.com." as the same domain. The flag is part of
                // the key, so an exact rule and a subdomain rule for one domain may coexist, with
                // keys "example.com|False" and "example.com|True".
                string domainRuleKey = rule.Domain + "|" + rule.IncludeSubdomains.ToString();
                if (!domainRuleKeys.Add(domainRuleKey))
                {
                    throw new ArgumentException("Duplicate domain rules are not allowed.", "rules");
                }

                copiedRules.Add(rule);
            }

            List<TimedAccessCategory> copiedTimedAccessCategories = new List<TimedAccessCategory>();
            // Names compare case-insensitively, so "Games" and "games" count as duplicates; this
            // same set is reused below to check the rules' category references.
            HashSet<string> timedAccessCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TimedAccessCategory category in timedAccessCategories)
            {
                if (category == null)
                {
                    throw new ArgumentException("A policy cannot contain a null timed-access category.", "timedAccessCategories");
                }

                if (!timedAccessCategoryNames.Add(category.Name))
                {
                    throw new ArgumentException("Timed-access category names must be unique.", "timedAccessCategories");
                }

                copiedTimedAccessCategories.Add(category);
            }

            List<TimedAccessRule> copiedTimedAccessRules = new List<TimedAccessRule>();
            HashSet<Guid> timedAccessRuleIds = new HashSet<Guid>();
            HashSet<string> timedAccessDomainRuleKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (TimedAccessRule rule in timedAccessRules)
            {
                if (rule == null)
                {
                    throw new ArgumentException("A policy cannot contain a null timed-access rule.", "timedAccessRules");
                }

                if (!timedAccessRuleIds.Add(rule.Id))
                {
                    throw new ArgumentException("Timed-access rule IDs must be unique.", "timedAccessRules");
                }

                // Uses the same key scheme as domain rules, but in its own set, so one domain may
                // appear both as a domain rule and as a timed-access rule.
                string domainRuleKey = rule.Domain + "|" + rule.IncludeSubdomains.ToString();
                if (!timedAccessDomainRuleKeys.Add(domainRuleKey))
                {
                    throw new ArgumentException("Duplicate timed-access domain rules are not allowed.", "timedAccessRules");
                }

                // Depends on the category loop above having finished; because the set ignores
                // case, a rule naming "games" can reference a category named "Games".
                if (!timedAccessCategoryNames.Contains(rule.Category))
                {
                    throw new ArgumentException("Every timed-access rule must reference a configured category.", "timedAccessRules");
                }

                copiedTimedAccessRules.Add(rule);
            }

            List<CategoryConfig> copiedCategories = new List<CategoryConfig>();
            // Kept separate from the timed-access names, so one name may be used both for a
            // timed-access category and for a blocked-content category.
            HashSet<string> categoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CategoryConfig category in categories)
            {
                if (category == null)
                {
                    throw new ArgumentException("A policy cannot contain a null blocked-content category.", "categories");
                }
                if (!categoryNames.Add(category.Name))
                {
                    throw new ArgumentException("Blocked-content category names must be unique.", "categories");
                }
                copiedCategories.Add(category);
            }

            List<CategoryRule> copiedCategoryRules = new List<CategoryRule>();
            HashSet<Guid> categoryRuleIds = new HashSet<Guid>();
            HashSet<string> categoryDomainRuleKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (CategoryRule rule in categoryRules)
            {
                if (rule == null)
                {
                    throw new ArgumentException("A policy cannot contain a null category rule.", "categoryRules");
                }
                if (!categoryRuleIds.Add(rule.Id))
                {
                    throw new ArgumentException("Category rule IDs must be unique.", "categoryRules");
                }

                string categoryDomainRuleKey = rule.Domain + "|" + rule.IncludeSubdomains.ToString();
                if (!categoryDomainRuleKeys.Add(categoryDomainRuleKey))
                {
                    throw new ArgumentException("Duplicate category domain rules are not allowed.", "categoryRules");
                }
                // A rule may reference a disabled category, and it then never matches in
                // EvaluateCategory.
                if (!categoryNames.Contains(rule.Category))
                {
                    throw new ArgumentException("Every category rule must reference a configured category.", "categoryRules");
                }

                copiedCategoryRules.Add(rule);
            }

            Mode = mode;
            // AsReadOnly wraps the local list without copying it, and no other reference to that
            // list exists.
            _rules = copiedRules.AsReadOnly();
            _timedAccessCategories = copiedTimedAccessCategories.AsReadOnly();
            _timedAccessRules = copiedTimedAccessRules.AsReadOnly();
            _categories = copiedCategories.AsReadOnly();
            _categoryRules = copiedCategoryRules.AsReadOnly();
        }

        /// <summary>
        /// Always AllowList or BlockList, as the constructor checks.
        /// </summary>
        public AccessMode Mode { get; private set; }

        public ReadOnlyCollection<DomainRule> Rules
        {
            get { return _rules; }
        }

        public ReadOnlyCollection<TimedAccessCategory> TimedAccessCategories
        {
            get { return _timedAccessCategories; }
        }

        public ReadOnlyCollection<TimedAccessRule> TimedAccessRules
        {
            get { return _timedAccessRules; }
        }

        public ReadOnlyCollection<CategoryConfig> Categories
        {
            get { return _categories; }
        }

        public ReadOnlyCollection<CategoryRule> CategoryRules
        {
            get { return _categoryRules; }
        }
    }
}
