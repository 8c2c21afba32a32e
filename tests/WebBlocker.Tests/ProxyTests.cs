/*
 * Tests the proxy in two ways: as a separate program through WithProgram, and, for the timed rule,
 * as an in-process DomainFilteringProxy with a clock the test controls. Policies are written
 * through AccessEventStore on the program's proxy.db and picked up after a short wait. Requests go
 * through an HttpClient set to use the proxy, and the recorded events are read back with
 * QueryAccessEvents to check their result and policy version. The HTTPS tests also check the
 * program's local CA file, its permissions and its renewal when it is close to expiry.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WebBlocker.Filtering;
using WebBlocker.Persistence;
using WebBlocker.Shared;
using Xunit;

namespace WebBlocker.Tests;

public class ProxyTests
{
    private static AccessPolicy BlockListOf(string domain) =>
        new AccessPolicy(AccessMode.BlockList, new[] { new DomainRule(Guid.NewGuid(), domain, false, true) });

    /// <summary>
    /// prepareDataDirectory runs before the process starts, so files placed there, such as a policy
    /// or a CA file, are what the program finds at startup; the process is killed even when the
    /// body fails.
    /// </summary>
    private static async Task WithProgram(Func<string, int, Task> body, Action<string>? prepareDataDirectory = null)
    {
        string home = TestSupport.NewTempDirectory();
        prepareDataDirectory?.Invoke(TestSupport.DataDirectory(home));
        (Process process, int port) = TestSupport.StartProxyProgram(home);
        try { await body(home, port); }
        finally { process.Kill(); process.WaitForExit(); }
    }

    [Fact]
    public Task Program_SavesVersionOne_WritesPort_RelaysAllowedHost_AndRecordsIt() => WithProgram(async (home, port) =>
    {
        string data = TestSupport.DataDirectory(home);
        // agent.port holds the listening port as decimal text.
        Assert.Equal(port.ToString(), File.ReadAllText(Path.Combine(data, "agent.port")));
        AccessEventStore store = new AccessEventStore(Path.Combine(data, "proxy.db"));
        // At startup the program has already saved version 1 in BlockList mode.
        Assert.True(store.TryLoadPolicy(out PolicySnapshot snapshot));
        Assert.Equal(1, snapshot.Version);
        Assert.Equal(AccessMode.BlockList, snapshot.Policy.Mode);

        int upstream = TestSupport.StartUpstream();
        using HttpClient client = TestSupport.ClientThrough(port);
        Assert.Equal("upstream", await client.GetStringAsync("http://localhost:" + upstream + "/"));

        // The allowed request is recorded as AllowedByPolicy, with the upstream's port as its
        // destination port.
        ProxyAccessEvent recorded = Assert.Single(store.QueryAccessEvents(false, "localhost", 1, 10).Events);
        Assert.Equal(ProxyAccessResult.AllowedByPolicy, recorded.Result);
        Assert.Equal(upstream, recorded.DestinationPort);
    });

    [Fact]
    public Task Program_PicksUpPolicySavedElsewhere_AndAnswersBlockedHostWithBlockPage() => WithProgram(async (home, port) =>
    {
        AccessEventStore store = new AccessEventStore(Path.Combine(TestSupport.DataDirectory(home), "proxy.db"));
        // This save returns version 2 because the program already saved version 1.
        Assert.Equal(2, store.SavePolicy(BlockListOf("blocked.test")));
        await Task.Delay(1200);

        using HttpClient client = TestSupport.ClientThrough(port);
        HttpResponseMessage response = await client.GetAsync("http://blocked.test/page");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("This site is blocked", await response.Content.ReadAsStringAsync());
        ProxyAccessEvent recorded = Assert.Single(store.QueryAccessEvents(true, "blocked", 1, 10).Events);
        Assert.Equal(ProxyAccessResult.BlockedByPolicy, recorded.Result);
        // The blocked event records the policy version in force when it happened.
        Assert.Equal(2, recorded.PolicyVersion);
    });

    [Fact]
    public Task Program_AnswersBlockedHttpsHostWithBlockPageOverTls() => WithProgram(async (home, port) =>
    {
        new AccessEventStore(Path.Combine(TestSupport.DataDirectory(home), "proxy.db")).SavePolicy(BlockListOf("secure.test"));
        await Task.Delay(1200);

        // The certificate callback fills this with the issuer of the certificate the proxy
        // presents for the blocked HTTPS host.
        string? issuer = null;
        using HttpClient client = TestSupport.ClientThrough(port, value => issuer = value);
        HttpResponseMessage response = await client.GetAsync("https://secure.test/");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("This site is blocked", await response.Content.ReadAsStringAsync());
        // The block page over TLS is served with a certificate issued by the program's local CA,
        // checked by its name.
        Assert.Contains("ZalvoTo Local CA", issuer);
        // The CA file, private key included, is readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(TestSupport.DataDirectory(home), "https-ca.pfx")));
    });

    [Fact]
    public Task Program_RenewsAnAuthorityNearItsEnd_AndServesTheHttpsBlockPage() => WithProgram(async (home, port) =>
    {
        using HttpClient client = TestSupport.ClientThrough(port);
        HttpResponseMessage response = await client.GetAsync("https://secure.test/");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        string path = Path.Combine(TestSupport.DataDirectory(home), "https-ca.pfx");
        using X509Certificate2 renewed = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        // The planted certificate expires in a month, so an expiry more than four years away shows
        // the program replaced it.
        Assert.True(renewed.NotAfter > DateTime.Now.AddYears(4));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }, data =>
    {
        // Runs before the program starts: it saves a policy blocking secure.test and plants a CA
        // file near the end of its life.
        Directory.CreateDirectory(data);
        new AccessEventStore(Path.Combine(data, "proxy.db")).SavePolicy(BlockListOf("secure.test"));
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=ZalvoTo Local CA, O=ZalvoTo", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA with no path-length limit, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using X509Certificate2 old = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-5), DateTimeOffset.UtcNow.AddMonths(1));
        File.WriteAllBytes(Path.Combine(data, "https-ca.pfx"), old.Export(X509ContentType.Pfx));
    });

    [Fact]
    public Task Program_BlocksHostOfAnEnabledCategory() => WithProgram(async (home, port) =>
    {
        AccessEventStore store = new AccessEventStore(Path.Combine(TestSupport.DataDirectory(home), "proxy.db"));
        // Games is enabled with one rule for games.test; blocking play.games.test shows that this
        // rule covers subdomains.
        store.SavePolicy(new AccessPolicy(AccessMode.BlockList, new DomainRule[0], new TimedAccessCategory[0], new TimedAccessRule[0],
            new[] { new CategoryConfig("Games", null, true) },
            new[] { new CategoryRule(Guid.NewGuid(), "Games", "games.test", true, true) }));
        await Task.Delay(1200);

        using HttpClient client = TestSupport.ClientThrough(port);
        HttpResponseMessage response = await client.GetAsync("http://play.games.test/");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("This site is blocked", await response.Content.ReadAsStringAsync());
        Assert.Equal(ProxyAccessResult.BlockedByCategory, Assert.Single(store.QueryAccessEvents(true, "games", 1, 10).Events).Result);
    });

    [Fact]
    public async Task TimedRule_RelaysInsideItsWindow_AndShowsTheTimeLimitPageAfter()
    {
        // No program here: the proxy runs in this process on its own database, so the test can
        // control its clock.
        AccessEventStore store = new AccessEventStore(Path.Combine(TestSupport.NewTempDirectory(), "proxy.db"));
        AccessPolicy policy = new AccessPolicy(AccessMode.BlockList, new DomainRule[0],
            new[] { new TimedAccessCategory("Video", 1) },
            new[] { new TimedAccessRule(Guid.NewGuid(), "localhost", false, "Video", true) });
        long version = store.SavePolicy(policy);
        // The clock lambda captures this local variable, so changing it later moves the proxy's
        // time without waiting.
        DateTime now = DateTime.Now;
        using DomainFilteringProxy proxy = new DomainFilteringProxy(policy, 0, eventStore: store, policyVersion: version,
            localClock: () => now, pageCatalog: BlockPageCatalog.CreateDefault(AppContext.BaseDirectory));
        proxy.Start();
        int upstream = TestSupport.StartUpstream();
        using HttpClient client = TestSupport.ClientThrough(proxy.Port);

        // Inside the window the first request is relayed and counts toward the Video limit of one
        // minute.
        Assert.Equal("upstream", await client.GetStringAsync("http://localhost:" + upstream + "/"));
        // Two minutes later the one-minute limit is used up, so the next request gets the
        // time-limit page.
        now = now.AddMinutes(2);
        HttpResponseMessage after = await client.GetAsync("http://localhost:" + upstream + "/");
        Assert.Equal(HttpStatusCode.Forbidden, after.StatusCode);
        Assert.Contains("Time limit reached", await after.Content.ReadAsStringAsync());
        // Only one event is blocked: the first request was allowed.
        Assert.Equal(ProxyAccessResult.BlockedByTimeLimit, Assert.Single(store.QueryAccessEvents(true, "localhost", 1, 10).Events).Result);
    }
}
