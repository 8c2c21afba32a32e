/*
 * Keeps one local certificate authority, saved as a PFX in the data directory, and issues
 * short-lived per-host server certificates signed by it, so a CONNECT to a blocked site can be
 * answered with a block page over TLS. EnsureTrusted must succeed first: it loads or creates the
 * authority and adds its public certificate to the current user's root store, and
 * ServeBlockedPageAsync refuses to run until that has happened. Authority creation and leaf
 * issuance share _authoritySync. Leaf certificates are cached per host until one day before they
 * expire. Dispose releases the cached leaves and the authority.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebBlocker.Filtering
{
    public sealed class HttpsInterception : IDisposable
    {
        private const string AuthorityFileName = "https-ca.pfx";
        private const int MaximumHeaderBytes = 32 * 1024;
        private readonly string _dataDirectory;
        // Each certificate wraps its own private key object. Cache the immutable
        // authority object rather than two separately-created wrappers for the
        // same local machine key. That avoids cleaning up the shared key from
        // both X509Certificate2 instances during shutdown.
        private X509Certificate2 _authority;
        private bool _trusted;
        /// <summary>
        /// Keys are host names compared without case, so Example.com and example.com share one
        /// certificate; values are owned by this cache and disposed when replaced or in Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, X509Certificate2> _leafCertificates =
            new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _authority, _trusted and leaf creation; LoadOrCreateAuthority relies on its
        /// caller already holding this lock.
        /// </summary>
        private readonly object _authoritySync = new object();

        public HttpsInterception(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
        }

        /// <summary>
        /// Returns true once the authority is in the current user's root store, and later calls
        /// return at once. Only cryptographic or permission failures while using the store give
        /// false; _trusted then stays unset, so a later call can retry. Errors from loading or
        /// creating the authority are not caught here and reach the caller.
        /// </summary>
        public bool EnsureTrusted()
        {
            lock (_authoritySync)
            {
                if (_trusted)
                    return true;

                X509Certificate2 root = LoadOrCreateAuthority();
                try
                {
                    using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        // The thumbprint lookup skips the add when an earlier run already
                        // installed this same authority.
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count == 0)
                        {
                            // Never add the persisted PFX's private key to the
                            // Windows trust store; we need only its certificate.
                            using (var publicRoot = new X509Certificate2(root.Export(X509ContentType.Cert)))
                                store.Add(publicRoot);
                        }
                    }

                    _authority = root;
                    _trusted = true;
                    return true;
                }
                catch (CryptographicException)
                {
                    // Never expose certificate material or private-key details.
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Answers a CONNECT with a TLS session presenting a certificate for host, then sends a 403
        /// page. Host must be a DNS name because the leaf names it only as a DNS entry; IP
        /// literals, empty hosts and calls before EnsureTrusted throw InvalidOperationException.
        /// The SslStream does not leave the inner stream open, so disposing it also closes the
        /// client's network stream.
        /// </summary>
        public async Task ServeBlockedPageAsync(
            TcpClient client,
            string host,
            string pagePath,
            CancellationToken cancellationToken)
        {
            if (!_trusted || string.IsNullOrEmpty(host) || IPAddress.TryParse(host, out _))
                throw new InvalidOperationException("TLS interception is not available for this host.");

            X509Certificate2 certificate = GetLeafCertificate(host);
            NetworkStream stream = client.GetStream();
            // The tunnel reply goes out in clear text before the handshake, because the browser
            // starts TLS only after reading it.
            byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
            await stream.WriteAsync(established, 0, established.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

            using (var ssl = new SslStream(stream, false))
            {
                // Server-side TLS 1.2 only, with no client certificate and no revocation check.
                // The handshake call takes no token, so cancellation applies only to the reads and
                // writes around it.
                await ssl.AuthenticateAsServerAsync(
                        certificate,
                        false,
                        SslProtocols.Tls12,
                        false)
                    .ConfigureAwait(false);

                // Do not attempt to interpret an HTTPS request. Reading its
                // encrypted block terminator lets the browser complete its TLS
                // response before the finite browser-exit timer fires.
                await ReadRequestHeadersAsync(ssl, cancellationToken).ConfigureAwait(false);

                // Content-Length counts the page's bytes, so the file is read whole; Connection:
                // close and no-store keep the browser from reusing the connection or caching the
                // block page.
                byte[] page = File.ReadAllBytes(pagePath);
                string headers = string.Format(
                    "HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {0}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n",
                    page.Length);
                byte[] headerBytes = Encoding.ASCII.GetBytes(headers);
                await ssl.WriteAsync(headerBytes, 0, headerBytes.Length, cancellationToken).ConfigureAwait(false);
                await ssl.WriteAsync(page, 0, page.Length, cancellationToken).ConfigureAwait(false);
                await ssl.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            // Disposes every cached leaf and empties the cache, then disposes the authority if one
            // was loaded.
            foreach (X509Certificate2 certificate in _leafCertificates.Values)
                certificate.Dispose();
            _leafCertificates.Clear();
            _authority?.Dispose();
        }

        /// <summary>
        /// Double-checked lookup: a lock-free read returns a cached certificate that expires more
        /// than one day from now, and the check repeats under _authoritySync so two callers for the
        /// same host create only one. For example, a leaf issued today is valid for three months
        /// and is reused until one day before that, then reissued.
        /// </summary>
        private X509Certificate2 GetLeafCertificate(string host)
        {
            X509Certificate2 cached;
            if (_leafCertificates.TryGetValue(host, out cached) && cached.NotAfter > DateTime.Now.AddDays(1D))
                return cached;

            lock (_authoritySync)
            {
                if (_leafCertificates.TryGetValue(host, out cached) && cached.NotAfter > DateTime.Now.AddDays(1D))
                    return cached;

                X509Certificate2 authority = LoadOrCreateAuthority();
                // Each host gets a fresh 2048-bit key; request.Create signs with the authority's
                // private key, which the PFX load keeps available.
                using (RSA rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest(
                        "CN=" + host,
                        rsa,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                    var subjectAlternativeNames = new SubjectAlternativeNameBuilder();
                    subjectAlternativeNames.AddDnsName(host);
                    // The subject alternative name carries the host as a DNS name, which browsers
                    // match against the requested site.
                    request.CertificateExtensions.Add(subjectAlternativeNames.Build(false));
                    // These extensions mark the leaf as not a CA, limit its key to signatures and
                    // key encipherment, and add a single enhanced key usage.
                    request.CertificateExtensions.Add(
                        new X509BasicConstraintsExtension(false, false, 0, false));
                    request.CertificateExtensions.Add(
                        new X509KeyUsageExtension(
                            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                            false));
                    request.CertificateExtensions.Add(
                        new X509EnhancedKeyUsageExtension(
                            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") },
                            false));

                    // Sixteen random bytes form the serial number; clearing the top bit of the
                    // first byte keeps the encoded integer positive, so 0xC3 becomes 0x43.
                    var serialNumber = new byte[16];
                    using (var random = new RNGCryptoServiceProvider())
                        random.GetBytes(serialNumber);
                    serialNumber[0] &= 0x7F;

                    // Use a canonical UTC range. Some validators reject a
                    // local-offset X509 notBefore even when it is otherwise valid.
                    DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddDays(-1D);
                    // Validity runs from one day back to three months ahead, but never past the
                    // authority's own end, and the one-day reuse margin above decides when a
                    // replacement is made.
                    DateTimeOffset notAfter = DateTimeOffset.UtcNow.AddMonths(3);
                    if (notAfter > authority.NotAfter) notAfter = authority.NotAfter;
                    // Create returns a certificate without a private key, and CopyWithPrivateKey
                    // attaches rsa. Both temporaries are disposed when the block ends, so only the
                    // reimported copy leaves this method.
                    using (X509Certificate2 unsignedLeaf = request.Create(authority, notBefore, notAfter, serialNumber))
                    using (X509Certificate2 leafWithKey = unsignedLeaf.CopyWithPrivateKey(rsa))
                    {
                        // Reimport the PFX in CurrentUser stores. This avoids
                        // HTTP.SYS rejecting an SSL server certificate whose
                        // private key is represented as an in-memory CNG key.
                        byte[] pfx = leafWithKey.Export(X509ContentType.Pfx, (string)null);
                        X509Certificate2 usable =
                            new X509Certificate2(
                                pfx,
                                (string)null,
                                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                        if (OperatingSystem.IsWindows()) usable.FriendlyName = "ZalvoTo interception for " + host;
                        // A stale entry that is being replaced is disposed here; the new
                        // certificate is owned by the cache.
                        _leafCertificates.AddOrUpdate(host, usable, (_, old) =>
                        {
                            old.Dispose();
                            return usable;
                        });
                        return usable;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached authority; otherwise loads the PFX from the data directory while it has
        /// more than three months left; otherwise creates a new authority and saves it in its place.
        /// It takes no lock itself, and both callers hold _authoritySync, so concurrent first use
        /// produces only one file.
        /// </summary>
        private X509Certificate2 LoadOrCreateAuthority()
        {
            if (_authority != null)
                return _authority;

            Directory.CreateDirectory(_dataDirectory);
            string path = Path.Combine(_dataDirectory, AuthorityFileName);
            // An existing file is reused across runs, so the root installed earlier still matches.
            // It is read with no password, and its key is kept persisted and exportable. One that
            // could no longer sign a three-month leaf is renewed below.
            if (File.Exists(path))
            {
                X509Certificate2 saved = new X509Certificate2(
                    path,
                    (string)null,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                if (saved.NotAfter > DateTime.Now.AddMonths(3))
                {
                    _authority = saved;
                    return _authority;
                }
                saved.Dispose();
            }

            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(
                    "CN=ZalvoTo Local CA, O=ZalvoTo",
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                // The basic constraint marks a CA and is critical; key usage of certificate and
                // CRL signing is also critical; a subject key identifier is added. The certificate
                // is valid for five years.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                // A short grace interval covers small clock differences between
                // creating the local authority and its first validation attempt.
                X509Certificate2 authority = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1D),
                    DateTimeOffset.UtcNow.AddYears(5));
                if (OperatingSystem.IsWindows()) authority.FriendlyName = "ZalvoTo Local CA";
                // Exported without a password to match the passwordless load above; the file
                // therefore holds the private key and, outside Windows, is created readable by the
                // current user only. A renewed file is deleted first so that the new one gets that mode.
                File.Delete(path);
                FileStreamOptions options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (FileStream file = new FileStream(path, options))
                    file.Write(authority.Export(X509ContentType.Pfx));
                _authority = authority;
                return authority;
            }
        }

        /// <summary>
        /// Consumes the client's request up to the blank line that ends its headers, reading
        /// 4096-byte chunks until it sees that line, reaches the end of the stream, or has read
        /// MaximumHeaderBytes. It returns normally in every case, and any bytes after the
        /// terminator in the same chunk are discarded.
        /// </summary>
        private static async Task ReadRequestHeadersAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            int total = 0;
            int match = 0;
            // The limit is checked before each read, so the last read can pass it by up to one
            // buffer.
            while (total < MaximumHeaderBytes)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                    return;
                total += read;
                for (int index = 0; index < read; index++)
                {
                    byte value = buffer[index];
                    // match counts how much of CR LF CR LF has been seen so far, from 0 to 3. For
                    // a\r\n\r\n it goes a→0, \r→1, \n→2, \r→3, then the final \n returns. A stray
                    // CR drops back only to 1, so \r\r\n\r\n still ends.
                    switch (match)
                    {
                        case 0: match = value == '\r' ? 1 : 0; break;
                        case 1: match = value == '\n' ? 2 : value == '\r' ? 1 : 0; break;
                        case 2: match = value == '\r' ? 3 : 0; break;
                        case 3:
                            if (value == '\n')
                                return;
                            match = value == '\r' ? 1 : 0;
                            break;
                    }
                }
            }
        }
    }
}
