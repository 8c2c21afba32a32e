/*
 * Validates one proxy request's raw header block and turns it into a ProxyRequest holding the
 * destination host and port, the body length and a header block rewritten for the origin server.
 * Parse checks the request line and each header, then the framing and routing headers. It takes
 * the target from a CONNECT authority or from an absolute http URL, and requires the Host header
 * to name the same host and port. Rejections throw InvalidDataException, except Upgrade,
 * Transfer-Encoding and Expect, which throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WebBlocker.Filtering
{
    /// <summary>
    /// An immutable result of Parse; the constructor is private, so Parse is the only source of
    /// instances. For CONNECT, Target and RequestedUrl are null.
    /// </summary>
    internal sealed class ProxyRequest
    {
        private ProxyRequest(string method, string host, int port, string target, string requestedUrl, bool isConnect, string rewrittenHeaders, int contentLength, bool hasBody)
        {
            Method = method;
            Host = host;
            Port = port;
            Target = target;
            RequestedUrl = requestedUrl;
            IsConnect = isConnect;
            RewrittenHeaders = rewrittenHeaders;
            ContentLength = contentLength;
            HasBody = hasBody;
        }

        public string Method { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string Target { get; private set; }
        public string RequestedUrl { get; private set; }
        public bool IsConnect { get; private set; }
        public string RewrittenHeaders { get; private set; }
        public int ContentLength { get; private set; }
        public bool HasBody { get; private set; }

        /// <summary>
        /// rawHeaders must be the whole header block including its final CR LF CR LF, because the
        /// last four characters are cut off unread. ASCII decoding turns bytes above 127 into '?'.
        /// </summary>
        public static ProxyRequest Parse(byte[] rawHeaders, int maximumBodyBytes)
        {
            string text = Encoding.ASCII.GetString(rawHeaders);
            string[] lines = text.Substring(0, text.Length - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
                throw new InvalidDataException("The HTTP request is empty.");

            // Needs exactly three parts separated by single spaces; a doubled space yields an
            // empty part and is rejected.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || requestLine.Any(string.IsNullOrEmpty) || (requestLine[2] != "HTTP/1.0" && requestLine[2] != "HTTP/1.1"))
                throw new InvalidDataException("The HTTP request line is invalid.");
            string method = requestLine[0];
            if (method.Any(character => !IsTokenCharacter(character)))
                throw new InvalidDataException("The HTTP method is invalid.");

            var headers = new List<KeyValuePair<string, string>>();
            var connectionHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                // Once the terminator is cut off, an empty line here means a blank line inside the
                // headers. Lines starting with a space or tab are folded continuations.
                if (line.Length == 0 || line[0] == ' ' || line[0] == '\t')
                    throw new InvalidDataException("Folded or empty HTTP header lines are not supported.");
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new InvalidDataException("An HTTP header is malformed.");
                string name = line.Substring(0, colon);
                if (name.Any(character => !IsTokenCharacter(character)))
                    throw new InvalidDataException("An HTTP header name is invalid.");
                // The value is trimmed of surrounding spaces and tabs. A tab is still allowed
                // inside it, but other control characters and DEL are not.
                string value = line.Substring(colon + 1).Trim(' ', '\t');
                if (value.Any(character => (character < 32 && character != '\t') || character == 127))
                    throw new InvalidDataException("An HTTP header value contains a control character.");
                // Options listed in Connection name headers to drop from the forwarded request,
                // compared without case. For example, Connection: keep-alive, X-Trace drops both
                // of those headers.
                if (string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string option in value.Split(','))
                    {
                        string trimmed = option.Trim();
                        if (trimmed.Length != 0)
                            connectionHeaders.Add(trimmed);
                    }
                }
                headers.Add(new KeyValuePair<string, string>(name, value));
            }
            // RFC 9112 defines these as connection-specific controls. A request
            // must not use one to name the outbound host or to change framing.
            if (connectionHeaders.Contains("Host") || connectionHeaders.Contains("Content-Length"))
                throw new InvalidDataException("Connection-specific framing or routing headers are not supported.");

            // Requires exactly one Host header, matched without case; zero or duplicates are
            // rejected.
            KeyValuePair<string, string>[] hosts = headers.Where(header => string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (hosts.Length != 1)
                throw new InvalidDataException("Exactly one Host header is required.");
            if (headers.Any(header => string.Equals(header.Key, "Upgrade", StringComparison.OrdinalIgnoreCase) || string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || string.Equals(header.Key, "Expect", StringComparison.OrdinalIgnoreCase)))
                throw new NotSupportedException("Upgrade, chunked request bodies, and Expect are not supported.");

            // NumberStyles.None accepts digits only, so signs, hex and values beyond int.MaxValue
            // fail. A length above maximumBodyBytes is also rejected. With no header, the body
            // length is 0.
            KeyValuePair<string, string>[] contentLengths = headers.Where(header => string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (contentLengths.Length > 1)
                throw new InvalidDataException("Multiple Content-Length headers are not supported.");
            int bodyLength = 0;
            if (contentLengths.Length == 1 && (!int.TryParse(contentLengths[0].Value, NumberStyles.None, CultureInfo.InvariantCulture, out bodyLength) || bodyLength < 0 || bodyLength > maximumBodyBytes))
                throw new InvalidDataException("The request body length is invalid or exceeds the configured limit.");

            // The method is compared case-sensitively, so a lowercase connect is parsed as an
            // ordinary request and then fails the absolute http URL check.
            bool isConnect = string.Equals(method, "CONNECT", StringComparison.Ordinal);
            Uri absoluteUri = null;
            string host;
            int port;
            string target;
            string requestedUrl;
            if (isConnect)
            {
                ParseConnectTarget(requestLine[1], out host, out port);
                target = null;
                requestedUrl = null;
                if (bodyLength != 0)
                    throw new InvalidDataException("CONNECT requests cannot contain a request body.");
            }
            else
            {
                if (!Uri.TryCreate(requestLine[1], UriKind.Absolute, out absoluteUri) || !string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || absoluteUri.UserInfo.Length != 0 || absoluteUri.Fragment.Length != 0)
                    throw new InvalidDataException("Only absolute-form HTTP requests are supported.");
                try { host = WebBlocker.Shared.DomainName.Normalize(absoluteUri.DnsSafeHost); }
                catch (ArgumentException exception) { throw new InvalidDataException("The request target host is invalid.", exception); }
                port = absoluteUri.Port;
                requestedUrl = absoluteUri.OriginalString;
                // The escaped path and query become the origin-form target sent upstream, and the
                // prefix guard makes sure it starts with '/'.
                target = absoluteUri.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped);
                if (target.Length == 0 || target[0] != '/')
                    target = "/" + target;
            }

            string hostHeaderHost;
            int hostHeaderPort;
            ParseHostHeader(hosts[0].Value, isConnect ? port : 80, out hostHeaderHost, out hostHeaderPort);
            if (!string.Equals(host, hostHeaderHost, StringComparison.Ordinal) || port != hostHeaderPort)
                throw new InvalidDataException("The Host header does not match the request target.");

            // Deliberately remove proxy-only control headers. Content-Length is
            // copied exactly and every proxied request asks for the connection
            // to be closed.
            var rewritten = new StringBuilder();
            rewritten.Append(method).Append(' ').Append(isConnect ? requestLine[1] : target).Append(' ').Append(requestLine[2]).Append("\r\n");
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!string.Equals(header.Key, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(header.Key, "Proxy-Connection", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(header.Key, "Keep-Alive", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase) &&
                    !connectionHeaders.Contains(header.Key))
                    rewritten.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            // Only non-CONNECT requests get Connection: close; the client's own Connection header
            // was dropped above.
            if (!isConnect)
                rewritten.Append("Connection: close\r\n");
            rewritten.Append("\r\n");

            // HasBody is simply ContentLength above zero.
            return new ProxyRequest(method, host, port, target, requestedUrl, isConnect, rewritten.ToString(), bodyLength, bodyLength > 0);
        }

        /// <summary>
        /// Requires host:port with exactly one colon, so bracketed IPv6 such as [::1]:443, a
        /// missing colon and an empty port are all rejected. For example.com:443 the separator is
        /// at index 11, giving host example.com and port 443. The port must be digits only, from 1
        /// to 65535.
        /// </summary>
        private static void ParseConnectTarget(string value, out string host, out int port)
        {
            int separator = value.LastIndexOf(':');
            if (separator <= 0 || separator == value.Length - 1 || value.IndexOf(':') != separator)
                throw new InvalidDataException("CONNECT requires a hostname and explicit TCP port.");
            try { host = WebBlocker.Shared.DomainName.Normalize(value.Substring(0, separator)); }
            catch (ArgumentException exception) { throw new InvalidDataException("The CONNECT hostname is invalid.", exception); }
            if (!int.TryParse(value.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
                throw new InvalidDataException("The CONNECT port is invalid.");
        }

        private static void ParseHostHeader(string value, int defaultPort, out string host, out int port)
        {
            if (Uri.CheckHostName(value) != UriHostNameType.Unknown)
            {
                try { host = WebBlocker.Shared.DomainName.Normalize(value); port = defaultPort; return; }
                catch (ArgumentException) { }
            }
            // This is also reached when DomainName.Normalize rejected the bare form above.
            Uri hostHeader;
            if (!Uri.TryCreate("http://" + value + "/", UriKind.Absolute, out hostHeader) || hostHeader.UserInfo.Length != 0 || hostHeader.AbsolutePath != "/" || hostHeader.Query.Length != 0 || hostHeader.Fragment.Length != 0)
                throw new InvalidDataException("The Host header is invalid.");
            try { host = WebBlocker.Shared.DomainName.Normalize(hostHeader.DnsSafeHost); }
            catch (ArgumentException exception) { throw new InvalidDataException("The Host header hostname is invalid.", exception); }
            port = hostHeader.IsDefaultPort ? defaultPort : hostHeader.Port;
        }

        /// <summary>
        /// Allows letters, digits and the listed punctuation; spaces, colons, control characters
        /// and the '?' left by undecodable bytes fail.
        /// </summary>
        private static bool IsTokenCharacter(char character)
        {
            return (character >= '0' && character <= '9') || (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || "!#$%&'*+-.^_`|~".IndexOf(character) >= 0;
        }
    }
}
