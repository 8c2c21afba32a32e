/*
 * Turns a host, URL or bare domain into a lowercase ASCII hostname, or throws ArgumentException.
 * It strips any scheme, user info, path, query, fragment, port and one trailing dot, converts
 * Unicode labels with IdnMapping, then checks the length, rejects IP addresses and tests each
 * label against DNS hostname rules. Every rule type and every evaluator method passes domains and
 * hosts through it, so all later comparisons can be ordinal.
 */
using System;
using System.Globalization;
using System.Net;

namespace WebBlocker.Shared
{
    public static class DomainName
    {
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A domain name is required.", "value");
            }

            string result = value.Trim();
            int schemeIndex = result.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                result = result.Substring(schemeIndex + 3);
            }
            else if (result.StartsWith("//", StringComparison.Ordinal))
            {
                result = result.Substring(2);
            }

            // User info ends at the last '@' before the path, query or fragment; an '@' after them is not part of the host.
            int authorityEnd = result.IndexOfAny(new[] { '/', '?', '#' });
            int userInfoIndex = authorityEnd >= 0 ? result.LastIndexOf('@', authorityEnd) : result.LastIndexOf('@');
            if (userInfoIndex >= 0)
            {
                result = result.Substring(userInfoIndex + 1);
            }

            int delimiterIndex = result.IndexOfAny(new[] { '/', '?', '#' });
            if (delimiterIndex >= 0)
            {
                result = result.Substring(0, delimiterIndex);
            }

            // The port is removed only when there is exactly one colon, it is not the first
            // character, and the text after it parses as an int; otherwise the colon stays and the
            // value is rejected further down.
            int colonIndex = result.LastIndexOf(':');
            if (colonIndex > 0 && result.IndexOf(':') == colonIndex)
            {
                int port;
                if (int.TryParse(result.Substring(colonIndex + 1), out port))
                {
                    result = result.Substring(0, colonIndex);
                }
            }
            if (result.Length == 0)
            {
                throw new ArgumentException("A domain name is required.", "value");
            }
            // One trailing dot, as in "example.com.", is dropped; a second one, as in
            // "example.com..", leaves an empty label and throws.
            if (result.EndsWith(".", StringComparison.Ordinal))
            {
                result = result.Substring(0, result.Length - 1);
            }
            if (result.Length == 0 || result.EndsWith(".", StringComparison.Ordinal))
            {
                throw new ArgumentException("The domain name contains an empty label.", "value");
            }

            string ascii;
            try
            {
                IdnMapping mapping = new IdnMapping { UseStd3AsciiRules = true };
                // Lowercased after conversion, so mixed-case input and converted Unicode labels
                // end up in one form.
                ascii = mapping.GetAscii(result).ToLowerInvariant();
            }
            catch (ArgumentException exception)
            {
                throw new ArgumentException("The domain name is not a valid IDN hostname.", "value", exception);
            }

            if (ascii.Length > 253)
            {
                throw new ArgumentException("The domain name exceeds the DNS length limit.", "value");
            }

            IPAddress address;
            if (IPAddress.TryParse(ascii, out address))
            {
                throw new ArgumentException("IP addresses are not domain rules.", "value");
            }

            string[] labels = ascii.Split('.');
            foreach (string label in labels)
            {
                if (label.Length == 0 || label.Length > 63 ||
                    label[0] == '-' || label[label.Length - 1] == '-')
                {
                    throw new ArgumentException("The domain name contains an invalid label.", "value");
                }
                foreach (char character in label)
                {
                    bool isAsciiLetter = character >= 'a' && character <= 'z';
                    bool isAsciiDigit = character >= '0' && character <= '9';
                    if (!isAsciiLetter && !isAsciiDigit && character != '-')
                    {
                        throw new ArgumentException("The domain name contains an invalid character.", "value");
                    }
                }
            }

            return ascii;
        }
    }
}
