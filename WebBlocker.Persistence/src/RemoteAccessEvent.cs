/*
 * Builds a validated record of a proxy decision reported by another device, identified by a device
 * id and an event ID. The constructor first checks the id, timestamp, result and port, then
 * normalizes the domain, method and URL while assigning them, so any bad value throws and no
 * object is returned. Unlike ProxyAccessEvent, it carries no matched rule or policy version, and
 * its result check reuses ProxyAccessEvent.IsKnownResult. The URL and port parameters have no
 * defaults but still accept null.
 */
using System;
using WebBlocker.Shared;

namespace WebBlocker.Persistence
{
    public sealed class RemoteAccessEvent
    {
        public RemoteAccessEvent(
            string deviceId,
            Guid eventId,
            DateTime occurredAtUtc,
            string domain,
            string method,
            ProxyAccessResult result,
            string requestedUrl,
            int? destinationPort)
        {
            // Length is tested before trimming. "  tablet  " (10 characters) passes and is stored
            // as "tablet", while a 66-character id is rejected even if trimming would bring it
            // under 64.
            if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 64)
                throw new ArgumentException("A device id of 1 to 64 characters is required.", "deviceId");
            if (eventId == Guid.Empty)
                throw new ArgumentException("An event ID is required.", "eventId");
            if (occurredAtUtc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("The event timestamp must be UTC.", "occurredAtUtc");
            if (!ProxyAccessEvent.IsKnownResult(result))
                throw new ArgumentOutOfRangeException("result");
            if (destinationPort.HasValue && (destinationPort.Value < 1 || destinationPort.Value > 65535))
                throw new ArgumentOutOfRangeException("destinationPort");

            DeviceId = deviceId.Trim();
            EventId = eventId;
            OccurredAtUtc = occurredAtUtc;
            Domain = DomainName.Normalize(domain);
            Method = NormalizeMethod(method);
            Result = result;
            RequestedUrl = NormalizeRequestedUrl(requestedUrl);
            DestinationPort = destinationPort;
        }

        public string DeviceId { get; private set; }
        public Guid EventId { get; private set; }
        public DateTime OccurredAtUtc { get; private set; }
        public string Domain { get; private set; }
        public string Method { get; private set; }
        public ProxyAccessResult Result { get; private set; }
        public string RequestedUrl { get; private set; }
        public int? DestinationPort { get; private set; }

        /// <summary>
        /// Uses the same rules as ProxyAccessEvent's method check: HTTP token characters only, 1 to
        /// 32 long, returned upper-cased. For example, "patch" becomes "PATCH".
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

        /// <summary>
        /// Null means no URL. Otherwise only an absolute http URL of up to 32768 characters, with
        /// no user info or fragment, passes, and it is returned as the original string.
        /// </summary>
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
            return requestedUrl;
        }
    }
}
