/*
 * Carries the result of one evaluation, and only code in this assembly can create one.
 */
namespace WebBlocker.Shared
{
    public sealed class PolicyDecision
    {
        internal PolicyDecision(bool isAllowed, DomainRule matchedRule)
            : this(isAllowed, matchedRule, null)
        {
        }

        internal PolicyDecision(bool isAllowed, DomainRule matchedRule, string matchedCategory)
        {
            IsAllowed = isAllowed;
            MatchedRule = matchedRule;
            MatchedCategory = matchedCategory;
        }

        public bool IsAllowed { get; private set; }

        /// <summary>
        /// Null when no domain rule matched, and in every decision from EvaluateCategory.
        /// </summary>
        public DomainRule MatchedRule { get; private set; }

        /// <summary>
        /// Set only by EvaluateCategory, to the category text of the matched rule.
        /// </summary>
        public string MatchedCategory { get; private set; }
    }
}
