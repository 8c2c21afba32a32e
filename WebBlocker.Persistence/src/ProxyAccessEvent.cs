/*
 * Builds a validated record of one proxy decision. The constructor rejects a missing ID, a non-UTC
 * timestamp, a blank domain, an unlisted result, a policy version below 1 or a port outside 1 to
 * 65535, and it normalizes the domain, method and URL. Any failed check throws, so the caller
 * never gets a partly built event. IsKnownResult is shared with RemoteAccessEvent, so both records
 * accept the same result values.
 */
using System;
using WebBlocker.Shared;

namespace WebBlocker.Persistence
{
    // Evidence of a proxy decision for parental review.
    public sealed class ProxyAccessEvent
    {
        public ProxyAccessEvent(
            Guid eventId,
            DateTime occurredAtUtc,
            string domain,
            string method,
            ProxyAccessResult result,
            Guid? matchedRuleId,
            long policyVersion,
            string requestedUrl = null,
            int? destinationPort = null)
        {
            if (eventId == Guid.Empty)
                throw new ArgumentException("An event ID is required.", "eventId");

            // Only DateTimeKind.Utc passes. A Local or Unspecified value is rejected even if its
            // clock reading is UTC.
            if (occurredAtUtc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("The event timestamp must be UTC.", "occurredAtUtc");

            if (string.IsNullOrWhiteSpace(domain))
                throw new ArgumentException("An event domain is required.", "domain");

            // Catches integers cast to the enum that name no member, such as (ProxyAccessResult)7.
            if (!IsKnownResult(result))
                throw new ArgumentOutOfRangeException("result");

            if (policyVersion < 1)
                throw new ArgumentOutOfRangeException("policyVersion");

            EventId = eventId;
            OccurredAtUtc = occurredAtUtc;
            Domain = DomainName.Normalize(domain);
            Method = NormalizeMethod(method);
            Result = result;
            MatchedRuleId = matchedRuleId;
            PolicyVersion = policyVersion;
            // A null URL stays null, so an event can be recorded without one.
            RequestedUrl = NormalizeRequestedUrl(requestedUrl);

            // The port is optional. When it is given, 0 or 65536 throws, while 80 or 8080 pass.
            if (destinationPort.HasValue)
            {
                if (destinationPort.Value < 1 || destinationPort.Value > 65535)
                    throw new ArgumentOutOfRangeException("destinationPort");
            }

            DestinationPort = destinationPort;
        }

        public Guid EventId { get; private set; }
        public DateTime OccurredAtUtc { get; private set; }
        public string Domain { get; private set; }
        public string Method { get; private set; }
        public ProxyAccessResult Result { get; private set; }
        public Guid? MatchedRuleId { get; private set; }
        public long PolicyVersion { get; private set; }
        public string RequestedUrl { get; private set; }
        public int? DestinationPort { get; private set; }
        /// <summary>
        /// Every result other than AllowedByPolicy counts as blocked, including BlockPageFailure.
        /// </summary>
        public bool IsBlocked { get { return Result != ProxyAccessResult.AllowedByPolicy; } }

        internal static bool IsKnownResult(ProxyAccessResult result)
        {
            return result == ProxyAccessResult.AllowedByPolicy ||
                result == ProxyAccessResult.BlockedByPolicy ||
                result == ProxyAccessResult.BlockPageFailure ||
                result == ProxyAccessResult.BlockedByTimeLimit ||
                result == ProxyAccessResult.BlockedByCategory;
        }

        /// <summary>
        /// Accepts 1 to 32 HTTP token characters and upper-cases them. For example, "get" becomes
        /// "GET", while "GET /" fails on the space.
        /// </summary>
        private static string NormalizeMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method) || method.Length > 32)
                throw new ArgumentException("An HTTP method of 1 to 32 characters is required.", "method");

            foreach (char character in method)
            {
                bool isAlphanumeric =
                    (character >= '0' && character <= '9') ||
                    (character >= 'A' && character <= 'Z') ||
                    (character >= 'a' && character <= 'z');

                if (!isAlphanumeric && "!#$%&'*+-.^_`|~".IndexOf(character) < 0)
                    throw new ArgumentException("The HTTP method contains an invalid character.", "method");
            }

            return method.ToUpperInvariant();
        }

        private static string NormalizeRequestedUrl(string requestedUrl)
        {
            if (requestedUrl == null)
                return null;

            Uri parsedUri;
            if (requestedUrl.Length > 32768 ||
                !Uri.TryCreate(requestedUrl, UriKind.Absolute, out parsedUri) ||
                !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                parsedUri.UserInfo.Length != 0 ||
                parsedUri.Fragment.Length != 0)
            {
                throw new ArgumentException(
                    "The requested URL must be a valid HTTP URL without credentials or a fragment.",
                    "requestedUrl");
            }

            // Returns the caller's string unchanged, not the parsed Uri's canonical form.
            return requestedUrl;
        }
    }
}
