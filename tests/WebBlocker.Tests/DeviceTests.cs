/*
 * Drives DeviceLinkService against LAN agent processes on loopback: pairing with the printed code,
 * the stored device list, status refreshes tied to the paired certificate, pushing a policy that
 * the proxy then enforces, syncing events step by step, and unpairing. The service keeps its
 * identity and device file under XDG_DATA_HOME, which NewLink points at a fresh folder for each
 * test. Where a proxy program runs too, the agent is started over the proxy's data folder, so both
 * work on one proxy.db. Every started process is killed in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Authentication;
using Xunit;
using ZalvoTo.Lan;
using ZalvoTo.Modern.Administrator;

namespace WebBlocker.Tests;

/// <summary>DeviceLinkService as MainWindow calls it, against the LAN agent stand-in on loopback.</summary>
public class DeviceTests
{
    /// <summary>
    /// Each test's administrator database lives in its own new folder.
    /// </summary>
    private static AdminEngineClient NewClient() => new AdminEngineClient(Path.Combine(TestSupport.NewTempDirectory(), "proxy.db"));

    /// <summary>A service whose local application data (identity and device file) lies in a new folder; the tests of this class run one at a time.</summary>
    private static DeviceLinkService NewLink(AdminEngineClient client)
    {
        // The variable is process-wide, so services created later in the same test use the same
        // folder, which the restart test relies on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestSupport.NewTempDirectory());
        return new DeviceLinkService(client);
    }

    [Fact]
    public void Pair_WithTheAgentsCode_StoresTheDevice_AndAWrongCodeIsRefusedWithTheAgentsMessage()
    {
        var agent = TestSupport.StartLanAgent(TestSupport.NewTempDirectory());
        try
        {
            DeviceLinkService link = NewLink(NewClient());
            // A wrong code makes Pair throw LanProtocolException carrying the agent's own message,
            // and no device is stored.
            LanProtocolException refused = Assert.Throws<LanProtocolException>(() => link.Pair("127.0.0.1", agent.Port, "wrong"));
            Assert.Contains("配对码不正确", refused.Message);
            Assert.Empty(link.LoadDevices());

            // Pair returns the device with the fingerprint the agent printed at startup, and the
            // device file then holds just that device with the agent's port.
            PairedDevice device = link.Pair("127.0.0.1", agent.Port, agent.Code);
            Assert.Equal(agent.Fingerprint, device.Fingerprint);
            Assert.Equal((device.DeviceId, agent.Port), (Assert.Single(link.LoadDevices()).DeviceId, device.Port));
        }
        finally { agent.Process.Kill(); agent.Process.WaitForExit(); }
    }

    [Fact]
    public async Task RefreshStatus_AfterARestart_ReportsTheAgentsPolicy_AndIsPinnedToThePairedCertificate()
    {
        // The agent's data folder already holds a saved policy with one rule as version 1, which
        // the status must report.
        string data = TestSupport.NewTempDirectory();
        AdminEngineClient agentSide = new AdminEngineClient(Path.Combine(data, "proxy.db"));
        AdminPolicy saved = new AdminPolicy();
        saved.Rules.Add(new AdminRule { Domain = "one.test", Enabled = true });
        await agentSide.SavePolicyAsync(saved);
        var agent = TestSupport.StartLanAgent(data);
        try
        {
            AdminEngineClient client = NewClient();
            NewLink(client).Pair("127.0.0.1", agent.Port, agent.Code);

            // A new service over the same folder reuses the identity and the device file.
            DeviceLinkService restarted = new DeviceLinkService(client);
            PairedDevice device = Assert.Single(restarted.LoadDevices());
            StatusPayload status = restarted.RefreshStatus(device);
            // Version 1, one rule, no categories and one paired administrator, which is this
            // client.
            Assert.Equal((1L, 1, 0, 1), (status.PolicyVersion, status.Rules, status.Categories, status.PairedAdmins));

            // A thumbprint that does not match the agent's certificate makes the TLS connection
            // fail with AuthenticationException, so the stored thumbprint decides whether the
            // agent is accepted.
            device.Thumbprint = new string('0', 64);
            Assert.Throws<AuthenticationException>(() => restarted.RefreshStatus(device));
        }
        finally { agent.Process.Kill(); agent.Process.WaitForExit(); }
    }

    [Fact]
    public async Task PushPolicy_SavesItOnTheAgent_AndTheProxyBlocksThePushedRule()
    {
        string home = TestSupport.NewTempDirectory();
        (Process proxy, int proxyPort) = TestSupport.StartProxyProgram(home);
        // The agent shares the proxy's data folder, so a pushed policy lands in the database the
        // proxy reads.
        var agent = TestSupport.StartLanAgent(TestSupport.DataDirectory(home));
        try
        {
            AdminEngineClient client = NewClient();
            DeviceLinkService link = NewLink(client);
            PairedDevice device = link.Pair("127.0.0.1", agent.Port, agent.Code);
            AdminPolicy policy = await client.GetPolicyAsync();
            policy.Rules.Add(new AdminRule { Domain = "pushed.test", Enabled = true });
            // The local save gives version 1 in the local database; that number is not what the
            // agent reports.
            await client.SavePolicyAsync(policy);

            // The proxy program saved version 1 at startup in the shared database, so the pushed
            // policy becomes version 2 there.
            Assert.Equal(2, link.PushPolicy(device, policy));
            // The device file records the last version pushed to that device.
            Assert.Equal(2, Assert.Single(link.LoadDevices()).LastPolicyVersion);
            Assert.Equal(2, link.RefreshStatus(device).PolicyVersion);
            // Gives the proxy time to pick up the pushed policy.
            await Task.Delay(1200);
            using HttpClient http = TestSupport.ClientThrough(proxyPort);
            HttpResponseMessage response = await http.GetAsync("http://pushed.test/");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("This site is blocked", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            agent.Process.Kill(); agent.Process.WaitForExit();
            proxy.Kill(); proxy.WaitForExit();
        }
    }

    [Fact]
    public async Task SyncEvents_ImportsOnlyNewerEventsOnTheNextSync_AndListsThemNewestFirst()
    {
        string home = TestSupport.NewTempDirectory();
        (Process proxy, int proxyPort) = TestSupport.StartProxyProgram(home);
        var agent = TestSupport.StartLanAgent(TestSupport.DataDirectory(home));
        try
        {
            DeviceLinkService link = NewLink(NewClient());
            PairedDevice device = link.Pair("127.0.0.1", agent.Port, agent.Code);
            int upstream = TestSupport.StartUpstream();
            using HttpClient http = TestSupport.ClientThrough(proxyPort);
            // One allowed and one blocked request through the proxy give two events in the shared
            // database that the agent serves.
            await http.GetStringAsync("http://localhost:" + upstream + "/");
            await http.GetAsync("http://blocked.test/");

            // The first sync imports both events; after one more request the next sync imports
            // only that one, and a sync with nothing new imports none.
            Assert.Equal(2, await link.SyncEventsAsync(device));
            await http.GetStringAsync("http://localhost:" + upstream + "/again");
            Assert.Equal(1, await link.SyncEventsAsync(device));
            Assert.Equal(0, await link.SyncEventsAsync(device));

            // The imported events for this device come back newest first: the second localhost
            // request, the blocked one, then the first localhost request.
            List<AdminEventRow> rows = await link.GetRemoteEventsAsync(device, 10);
            Assert.Equal(new[] { "localhost", "blocked.test", "localhost" }, rows.Select(row => row.Domain));
            // The LastEventUtc updated on the device object equals the value saved in the device
            // file.
            Assert.Equal(device.LastEventUtc, Assert.Single(link.LoadDevices()).LastEventUtc);
        }
        finally
        {
            agent.Process.Kill(); agent.Process.WaitForExit();
            proxy.Kill(); proxy.WaitForExit();
        }
    }

    [Fact]
    public void Unpair_ForgetsTheDevice_AndTheAgentThenRefusesThisAdministrator()
    {
        var agent = TestSupport.StartLanAgent(TestSupport.NewTempDirectory());
        try
        {
            DeviceLinkService link = NewLink(NewClient());
            PairedDevice device = link.Pair("127.0.0.1", agent.Port, agent.Code);
            // Unpair removes the device from the device file, and the agent refuses this
            // administrator's later requests with its own message.
            link.Unpair(device);

            Assert.Empty(link.LoadDevices());
            LanProtocolException refused = Assert.Throws<LanProtocolException>(() => link.RefreshStatus(device));
            Assert.Contains("未与本机配对", refused.Message);
        }
        finally { agent.Process.Kill(); agent.Process.WaitForExit(); }
    }
}
