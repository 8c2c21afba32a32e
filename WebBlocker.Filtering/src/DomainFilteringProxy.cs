/*
 * Runs a loopback-only HTTP proxy that reads one request per connection, decides from the current
 * policy whether its host may be reached, records the attempt, then forwards the request or
 * answers with a local page or status. Start launches an accept loop that gives each client its
 * own handler task, tracked so StopAsync can close and await them. Handlers reload the policy from
 * the event store at most once a second and evaluate category, domain and timed-access rules.
 * Allowed CONNECT requests become a two-way tunnel, and other allowed requests are relayed once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebBlocker.Persistence;
using WebBlocker.Shared;

namespace WebBlocker.Filtering
{
    public sealed class DomainFilteringProxy : IDisposable
    {
        /// <summary>
        /// Headers beyond 32 KiB are answered with 431; the 16 MiB body limit is passed to the
        /// request parser.
        /// </summary>
        private const int MaximumHeaderBytes = 32 * 1024;
        private const int MaximumBodyBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Default number of clients served at once; the constructor accepts any value from 1 to
        /// 1024.
        /// </summary>
        private const int MaximumConcurrentClients = 32;
        /// <summary>
        /// Used as the send and receive timeout on client and upstream sockets, and as an overall
        /// deadline for each connection.
        /// </summary>
        private static readonly TimeSpan ClientTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Guards _policy, _policyVersion and _nextPolicyRefreshUtc, so a handler reads a policy
        /// together with the version it came from.
        /// </summary>
        private readonly object _policySync = new object();
        private AccessPolicy _policy;
        private readonly AccessEventStore _eventStore;
        private long _policyVersion;
        private DateTime _nextPolicyRefreshUtc;

        private readonly IProxyDnsResolver _dnsResolver;
        private readonly BlockPageCatalog _pageCatalog;
        private readonly HttpsInterception _httpsInterceptor;
        private readonly Func<DateTime> _localClock;
        /// <summary>
        /// Each accepted client mapped to its handler task; StopAsync closes the keys and awaits
        /// the values.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, Task> _connections = new ConcurrentDictionary<TcpClient, Task>();
        /// <summary>
        /// Counts free client slots: one is taken before each accept and given back when that
        /// client's handler ends or the accept fails.
        /// </summary>
        private readonly SemaphoreSlim _clientSlots;
        private readonly CancellationTokenSource _stopToken = new CancellationTokenSource();
        private TcpListener _listener;
        private Task _acceptTask;
        private bool _disposed;

        /// <summary>
        /// The event store is mandatory because it supplies policy reloads and records each access
        /// event. Without a catalog, pages default to block.html, timeout.html and violation.html
        /// in the application folder, and only the first two can be overridden by path. Port 0 is
        /// allowed and is replaced by the bound port in Start.
        /// </summary>
        public DomainFilteringProxy(AccessPolicy policy, int port, IProxyDnsResolver dnsResolver = null, string blockedPagePath = null, int maximumConcurrentClients = MaximumConcurrentClients, AccessEventStore eventStore = null, long policyVersion = 1, string timeoutPagePath = null, Func<DateTime> localClock = null, BlockPageCatalog pageCatalog = null, HttpsInterception httpsInterceptor = null)
        {
            if (policy == null) throw new ArgumentNullException("policy");
            if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException("port");
            if (maximumConcurrentClients < 1 || maximumConcurrentClients > 1024) throw new ArgumentOutOfRangeException("maximumConcurrentClients");
            if (eventStore == null) throw new ArgumentNullException("eventStore", "Proxy access events must be durably stored.");
            if (policyVersion < 1) throw new ArgumentOutOfRangeException("policyVersion");
            _policy = policy;
            _eventStore = eventStore;
            _policyVersion = policyVersion;
            _dnsResolver = dnsResolver ?? new SystemProxyDnsResolver();
            _httpsInterceptor = httpsInterceptor;
            _pageCatalog = pageCatalog ?? new BlockPageCatalog(blockedPagePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BlockPageCatalog.BlockFileName), timeoutPagePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BlockPageCatalog.TimeoutFileName), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BlockPageCatalog.ViolationFileName));
            // The local clock drives timed-access authorization and the remaining-time calculation
            // for allowed timed requests.
            _localClock = localClock ?? (() => DateTime.Now);
            _clientSlots = new SemaphoreSlim(maximumConcurrentClients, maximumConcurrentClients);
            Port = port;
        }

        public event EventHandler<ProxyErrorEventArgs> ClientError;
        public event EventHandler<PolicyChangedEventArgs> PolicyChanged;

        public int Port { get; private set; }

        /// <summary>
        /// True only between Start and the end of the accept loop.
        /// </summary>
        public bool IsRunning { get { return _listener != null && _acceptTask != null && !_acceptTask.IsCompleted; } }

        public void ValidateBlockPages()
        {
            ThrowIfDisposed();
            _pageCatalog.Validate();
        }

        /// <summary>
        /// Reloads the policy from the event store no more than once per second. The deadline is
        /// checked without the lock first, then again inside it, so concurrent handlers perform a
        /// single load. Because the deadline moves before loading, a failing load is also retried
        /// at most once a second, and the current policy stays in force meanwhile; each failure is
        /// reported.
        /// </summary>
        private void RefreshPolicyIfChanged()
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextPolicyRefreshUtc) return;
            long changedVersion = 0;
            Exception loadError = null;
            lock (_policySync)
            {
                if (now < _nextPolicyRefreshUtc) return;
                _nextPolicyRefreshUtc = now.AddSeconds(1);
                try
                {
                    PolicySnapshot snapshot;
                    // A snapshot is adopted only when its version differs, so reloading the same
                    // version changes nothing and raises no event.
                    if (_eventStore.TryLoadPolicy(out snapshot) && snapshot.Version != _policyVersion)
                    {
                        _policy = snapshot.Policy;
                        _policyVersion = snapshot.Version;
                        changedVersion = snapshot.Version;
                    }
                }
                catch (Exception exception) when (!(exception is OutOfMemoryException))
                {
                    loadError = exception;
                }
            }
            // The error and the event are raised outside the lock, so a slow subscriber cannot
            // stop other handlers from reading the policy.
            if (loadError != null) ReportError(new InvalidOperationException("The saved policy could not be loaded.", loadError));
            EventHandler<PolicyChangedEventArgs> handler = PolicyChanged;
            if (changedVersion != 0 && handler != null) handler(this, new PolicyChangedEventArgs(changedVersion));
        }

        /// <summary>
        /// Binds to the loopback address only, so only local programs can connect. With port 0 the
        /// system picks a free port, which Port then reports.
        /// </summary>
        public void Start()
        {
            ThrowIfDisposed();
            // A second Start is refused even after StopAsync, because _listener stays set.
            if (_listener != null) throw new InvalidOperationException("The proxy has already been started.");
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _acceptTask = AcceptClientsAsync();
        }

        /// <summary>
        /// Cancelling first ends the accept loop's slot wait, stopping the listener breaks a
        /// pending accept, and closing every client unblocks handlers waiting in socket reads. Only
        /// then are the loop and the remaining handlers awaited. Handlers remove themselves as they
        /// finish, so the values are copied to an array first.
        /// </summary>
        public async Task StopAsync()
        {
            if (_listener == null) return;
            _stopToken.Cancel();
            _listener.Stop();
            foreach (TcpClient client in _connections.Keys) client.Close();
            try { await _acceptTask.ConfigureAwait(false); }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            catch (OperationCanceledException) { }

            Task[] connections = _connections.Values.ToArray();
            if (connections.Length > 0) await Task.WhenAll(connections).ConfigureAwait(false);
        }

        /// <summary>
        /// Stop runs before the semaphore and token source are disposed, because finishing handlers
        /// still release slots and observe the token.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            StopAsync().GetAwaiter().GetResult();
            _clientSlots.Dispose();
            _stopToken.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// A slot is taken before accepting, so at most the configured number of clients are
        /// handled at once; each path that does not hand the client to a handler gives the slot
        /// back.
        /// </summary>
        private async Task AcceptClientsAsync()
        {
            while (!_stopToken.IsCancellationRequested)
            {
                try { await _clientSlots.WaitAsync(_stopToken.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stopToken.IsCancellationRequested) { break; }
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { _clientSlots.Release(); break; }
                catch (SocketException exception)
                {
                    _clientSlots.Release();
                    // A socket error after Stop is the expected result of closing the listener and
                    // ends the loop quietly; any other socket error is reported and accepting
                    // continues.
                    if (_stopToken.IsCancellationRequested) break;
                    ReportError(exception);
                    continue;
                }

                client.ReceiveTimeout = (int)ClientTimeout.TotalMilliseconds;
                client.SendTimeout = (int)ClientTimeout.TotalMilliseconds;
                // The handler waits on this signal, so it cannot finish and remove itself from
                // _connections before TryAdd has registered it.
                TaskCompletionSource<bool> startSignal = new TaskCompletionSource<bool>();
                Task handler = HandleClientAndReleaseAsync(client, _stopToken.Token, startSignal.Task);
                if (!_connections.TryAdd(client, handler))
                {
                    client.Close();
                    _clientSlots.Release();
                    ReportError(new InvalidOperationException("A duplicate proxy client was accepted."));
                }
                else startSignal.SetResult(true);
            }
        }

        /// <summary>
        /// Runs one client under a linked token that fires on Stop or after ClientTimeout,
        /// whichever comes first. Cancellation, I/O and socket errors count as normal disconnects
        /// and stay silent; anything else is reported and a 500 is attempted. The finally block
        /// closes the client, unregisters it and frees its slot on every outcome.
        /// </summary>
        private async Task HandleClientAndReleaseAsync(TcpClient client, CancellationToken cancellationToken, Task startSignal)
        {
            using (CancellationTokenSource clientTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                try
                {
                    clientTimeout.CancelAfter(ClientTimeout);
                    await startSignal.ConfigureAwait(false);
                    await HandleClientAsync(client, clientTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (IOException) { }
                catch (SocketException) { }
                catch (Exception exception)
                {
                    ReportError(exception);
                    TryWriteErrorResponse(client, 500, "Internal Server Error");
                }
                finally
                {
                    client.Close();
                    Task ignored;
                    _connections.TryRemove(client, out ignored);
                    _clientSlots.Release();
                }
            }
        }

        /// <summary>
        /// Handles exactly one request per connection: read the headers, parse them, evaluate the
        /// policy, log the attempt, then block or forward.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            ProxyRequest request;
            BufferedNetworkReader reader = new BufferedNetworkReader(client.GetStream());
            byte[] rawHeaders;
            // The reader signals oversized headers with InvalidDataException, which is answered
            // with 431.
            try { rawHeaders = await reader.ReadHeadersAsync(MaximumHeaderBytes, cancellationToken).ConfigureAwait(false); }
            catch (InvalidDataException)
            {
                await WriteTextResponseAsync(client.GetStream(), 431, "Request Header Fields Too Large", cancellationToken).ConfigureAwait(false);
                return;
            }

            // Unsupported requests get 501 and malformed ones 400; both return before any access
            // event is recorded.
            try { request = ProxyRequest.Parse(rawHeaders, MaximumBodyBytes); }
            catch (NotSupportedException)
            {
                await WriteTextResponseAsync(client.GetStream(), 501, "Not Implemented", cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (InvalidDataException)
            {
                await WriteTextResponseAsync(client.GetStream(), 400, "Bad Request", cancellationToken).ConfigureAwait(false);
                return;
            }
            RefreshPolicyIfChanged();
            AccessPolicy policy;
            long policyVersion;
            // Policy and version are copied together under the lock, so the logged version matches
            // the policy used for this decision.
            lock (_policySync)
            {
                policy = _policy;
                policyVersion = _policyVersion;
            }

            // A non-null category decision blocks the request regardless of the domain decision.
            PolicyDecision categoryDecision = PolicyEvaluator.EvaluateCategory(policy, request.Host);
            PolicyDecision decision = PolicyEvaluator.Evaluate(policy, request.Host);
            // Timed-access rules are looked up only for requests that pass both the category and
            // the domain checks.
            TimedAccessRule timedRule = categoryDecision == null && decision.IsAllowed ? PolicyEvaluator.FindTimedAccessRule(policy, request.Host) : null;
            TimedAccessWindow access = null;
            if (timedRule != null)
            {
                TimedAccessCategory category = policy.TimedAccessCategories.FirstOrDefault(item => string.Equals(item.Name, timedRule.Category, StringComparison.OrdinalIgnoreCase));
                // A rule naming an unknown category escapes to HandleClientAndReleaseAsync, which
                // reports it and answers 500.
                if (category == null) throw new InvalidDataException("A timed-access rule references a missing category.");
                // The event store decides whether the category still allows access at this local
                // time and returns the resulting window.
                access = _eventStore.AuthorizeTimedAccess(category, _localClock());
            }
            Guid eventId = Guid.NewGuid();
            bool isAllowed = categoryDecision == null && decision.IsAllowed && (access == null || access.IsAllowed);
            // Result precedence is allowed, then category block, then a denied timed window,
            // otherwise a plain block. For example, a host allowed by the domain rules whose timed
            // category denies access gets BlockedByTimeLimit, and therefore the violation page.
            ProxyAccessResult result = isAllowed ? ProxyAccessResult.AllowedByPolicy : categoryDecision != null ? ProxyAccessResult.BlockedByCategory : access != null && !access.IsAllowed ? ProxyAccessResult.BlockedByTimeLimit : ProxyAccessResult.BlockedByPolicy;
            // The logged rule id is null for category blocks, the timed rule's id for a denied
            // window, and otherwise the matched domain rule's id, if any. timedRule is non-null
            // whenever the result is BlockedByTimeLimit, because access is only set when a timed rule
            // was found.
            Guid? loggedRuleId = categoryDecision != null ? null : result == ProxyAccessResult.BlockedByTimeLimit ? timedRule.Id : decision.MatchedRule == null ? (Guid?)null : decision.MatchedRule.Id;
            try
            {
                // Logging happens before any response, so blocked and allowed attempts are both
                // recorded; a failure to record is reported but does not stop the request.
                _eventStore.RecordAccessEvent(new ProxyAccessEvent(eventId, DateTime.UtcNow, request.Host, request.Method, result, loggedRuleId, policyVersion, request.RequestedUrl, request.Port));
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                ReportError(new InvalidOperationException("The access event could not be recorded.", exception));
            }

            if (!isAllowed)
            {
                // An HTML page cannot be shown inside a CONNECT tunnel, so port 443 is answered
                // through HTTPS interception when an interceptor is configured, and other CONNECTs
                // get a plain 403.
                if (request.IsConnect)
                {
                    if (_httpsInterceptor != null && request.Port == 443)
                    {
                        BlockPageKind kind = _pageCatalog.Resolve(result);
                        try
                        {
                            await _httpsInterceptor.ServeBlockedPageAsync(client, request.Host, _pageCatalog.GetPath(kind), cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception exception) when (!(exception is OutOfMemoryException))
                        {
                            ReportError(new InvalidOperationException("The HTTPS block page could not be served.", exception));
                            client.Close();
                        }
                        return;
                    }
                    await WriteTextResponseAsync(client.GetStream(), 403, "Forbidden", cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Plain HTTP requests receive the local page as a 403 body; eventId lets the
                    // stored event be marked if the file cannot be read.
                    BlockPageKind kind = _pageCatalog.Resolve(result);
                    await WriteBlockedPageAsync(client.GetStream(), eventId, _pageCatalog.GetPath(kind), cancellationToken).ConfigureAwait(false);
                }
                return;
            }
            // The expiry of a timed window, if any, is passed on so the forwarded connection is
            // cut when the window ends.
            await ForwardAllowedRequestAsync(client, reader, request, access == null ? (DateTime?)null : access.ExpiresAtUtc, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Relays one allowed request. With a timed expiry, a linked token is cancelled when the
        /// window ends: an expiry of 14:30 UTC seen at 14:20 UTC cancels after ten minutes, and an
        /// expiry already past cancels at once. The registration below closes both sockets on
        /// cancellation, which also stops a running tunnel. requestTimeout may be null, which the
        /// using statement allows.
        /// </summary>
        private async Task ForwardAllowedRequestAsync(TcpClient client, BufferedNetworkReader reader, ProxyRequest request, DateTime? timedExpiryUtc, CancellationToken cancellationToken)
        {
            CancellationToken requestToken = cancellationToken;
            CancellationTokenSource requestTimeout = null;
            if (timedExpiryUtc.HasValue)
            {
                requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The local clock is converted to UTC before subtracting, because the window's
                // expiry is held in UTC.
                TimeSpan remaining = timedExpiryUtc.Value - _localClock().ToUniversalTime();
                if (remaining <= TimeSpan.Zero) requestTimeout.Cancel();
                else requestTimeout.CancelAfter(remaining);
                requestToken = requestTimeout.Token;
            }
            using (requestTimeout)
            {
            TcpClient upstream;
            // Resolution and connection failures become a 502, while cancellation propagates to
            // the caller.
            try { upstream = await ConnectUpstreamAsync(request.Host, request.Port, requestToken).ConfigureAwait(false); }
            catch (SocketException exception)
            {
                ReportError(exception);
                await WriteTextResponseAsync(client.GetStream(), 502, "Bad Gateway", requestToken).ConfigureAwait(false);
                return;
            }
            catch (TimeoutException exception)
            {
                ReportError(exception);
                await WriteTextResponseAsync(client.GetStream(), 502, "Bad Gateway", requestToken).ConfigureAwait(false);
                return;
            }

            using (upstream)
            using (requestToken.Register(() => { client.Close(); upstream.Close(); }))
            {
                if (request.IsConnect)
                {
                    // After the 200 response, bytes the reader already buffered past the headers
                    // must be sent upstream first, or they would be lost.
                    await WriteRawAsync(client.GetStream(), "HTTP/1.1 200 Connection Established\r\n\r\n", requestToken).ConfigureAwait(false);
                    await reader.WriteBufferedToAsync(upstream.GetStream(), requestToken).ConfigureAwait(false);
                    await TunnelAsync(client, upstream, requestToken).ConfigureAwait(false);
                    return;
                }

                // Only Content-Length bytes are read from the client, so nothing after the body is
                // forwarded.
                byte[] body = request.HasBody ? await reader.ReadExactlyAsync(request.ContentLength, requestToken).ConfigureAwait(false) : new byte[0];
                NetworkStream upstreamStream = upstream.GetStream();
                await WriteRawAsync(upstreamStream, request.RewrittenHeaders, requestToken).ConfigureAwait(false);
                if (body.Length > 0) await upstreamStream.WriteAsync(body, 0, body.Length, requestToken).ConfigureAwait(false);
                await upstreamStream.FlushAsync(requestToken).ConfigureAwait(false);
                // The upstream response is streamed back unparsed until the server closes its
                // side, which is why each connection carries just one request.
                await upstreamStream.CopyToAsync(client.GetStream(), 81920, requestToken).ConfigureAwait(false);
            }
            }
        }

        /// <summary>
        /// Resolves the host, then tries each address in order with a 10-second limit per attempt
        /// and returns the first socket that connects. Socket errors and timeouts move on to the
        /// next address, and the last one is rethrown when every address fails; cancellation stops
        /// the loop at once. An empty lookup becomes a SocketException, so the caller answers 502.
        /// </summary>
        private async Task<TcpClient> ConnectUpstreamAsync(string host, int port, CancellationToken cancellationToken)
        {
            IPAddress[] addresses = await _dnsResolver.ResolveAsync(host, cancellationToken).ConfigureAwait(false);
            if (addresses == null || addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);

            Exception lastException = null;
            foreach (IPAddress address in addresses)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TcpClient candidate = new TcpClient(address.AddressFamily);
                try
                {
                    Task connectTask = candidate.ConnectAsync(address, port);
                    Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    Task completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    // The delay also completes on cancellation, so the token is checked first to
                    // tell a cancelled request from a real timeout.
                    if (completed != connectTask)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("Connecting to the destination exceeded 10 seconds.");
                    }

                    await connectTask.ConfigureAwait(false);
                    // The upstream socket gets the same timeouts as the client, and NoDelay sends
                    // small writes without batching them.
                    candidate.ReceiveTimeout = (int)ClientTimeout.TotalMilliseconds;
                    candidate.SendTimeout = (int)ClientTimeout.TotalMilliseconds;
                    candidate.NoDelay = true;
                    return candidate;
                }
                catch (SocketException exception)
                {
                    candidate.Close();
                    lastException = exception;
                }
                catch (OperationCanceledException)
                {
                    candidate.Close();
                    throw;
                }
                catch (TimeoutException exception)
                {
                    candidate.Close();
                    lastException = exception;
                }
            }
            throw lastException ?? new SocketException((int)SocketError.HostUnreachable);
        }

        /// <summary>
        /// Copies both directions at once and finishes only when both have ended.
        /// </summary>
        private static async Task TunnelAsync(TcpClient client, TcpClient upstream, CancellationToken cancellationToken)
        {
            Task clientToUpstream = PumpAsync(client.GetStream(), upstream.GetStream(), upstream.Client, cancellationToken);
            Task upstreamToClient = PumpAsync(upstream.GetStream(), client.GetStream(), client.Client, cancellationToken);
            await Task.WhenAll(clientToUpstream, upstreamToClient).ConfigureAwait(false);
        }

        /// <summary>
        /// When the source ends or fails, the destination's send side is shut down, so the peer
        /// sees end-of-stream while the opposite direction keeps flowing. Errors from an already
        /// closed socket during shutdown are ignored.
        /// </summary>
        private static async Task PumpAsync(Stream source, Stream destination, Socket destinationSocket, CancellationToken cancellationToken)
        {
            try { await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false); }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                try { destinationSocket.Shutdown(SocketShutdown.Send); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The page is read from disk on every block, so edits to the file apply without a restart.
        /// If it cannot be read, the stored event is changed to BlockPageFailure and the client gets
        /// a 503.
        /// </summary>
        private async Task WriteBlockedPageAsync(NetworkStream stream, Guid eventId, string pagePath, CancellationToken cancellationToken)
        {
            byte[] body;
            try { body = File.ReadAllBytes(pagePath); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                ReportError(new IOException("The local filtering page file could not be read.", exception));
                try { _eventStore.UpdateAccessEventResult(eventId, ProxyAccessResult.BlockPageFailure); }
                catch (Exception updateException) when (!(updateException is OutOfMemoryException))
                {
                    ReportError(new InvalidOperationException("The failed block page could not be recorded.", updateException));
                }
                await WriteTextResponseAsync(stream, 503, "Filtering Error", cancellationToken).ConfigureAwait(false);
                return;
            }
            string headers = string.Format("HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {0}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n", body.Length);
            await WriteRawAsync(stream, headers, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private static async Task WriteTextResponseAsync(NetworkStream stream, int statusCode, string reason, CancellationToken cancellationToken)
        {
            // The body repeats the status; for 502 Bad Gateway it is "502 Bad Gateway" plus CRLF,
            // which is 17 bytes, and Content-Length states that count.
            byte[] body = Encoding.UTF8.GetBytes(statusCode + " " + reason + "\r\n");
            string headers = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n", statusCode, reason, body.Length);
            await WriteRawAsync(stream, headers, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Text is encoded as ASCII and not flushed here; the text and page writers flush after the
        /// body.
        /// </summary>
        private static async Task WriteRawAsync(NetworkStream stream, string value, CancellationToken cancellationToken)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The error is always traced. Subscriber exceptions are caught and traced, so reporting
        /// cannot throw into a handler.
        /// </summary>
        private void ReportError(Exception exception)
        {
            Trace.TraceError("ZalvoTo proxy error: {0}", exception);
            EventHandler<ProxyErrorEventArgs> handler = ClientError;
            if (handler == null) return;
            try { handler(this, new ProxyErrorEventArgs(exception)); }
            catch (Exception reportingException) { Trace.TraceError("ZalvoTo proxy error subscriber failed: {0}", reportingException); }
        }

        /// <summary>
        /// Sends a last-chance error response synchronously from the handler's catch block. It is
        /// skipped when the socket reports itself disconnected, and its own failures are only
        /// traced.
        /// </summary>
        private static void TryWriteErrorResponse(TcpClient client, int statusCode, string reason)
        {
            if (!client.Connected) return;
            try { WriteTextResponseAsync(client.GetStream(), statusCode, reason, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception exception) { Trace.TraceError("ZalvoTo proxy could not send an error response: {0}", exception); }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
