/*
 * Tests AdminEngineClient against a proxy.db in a new temporary folder, sometimes shared with a
 * running proxy program. A policy is read with GetPolicyAsync, edited in memory and written back
 * with SavePolicyAsync, which returns the new version; history and restore build on those
 * versions. Two tests start the proxy program over the same database, so a saved policy takes
 * effect in the proxy and the proxy's traffic shows up in the client's event queries. The other
 * tests cover importing remote events from JSON and parsing categories from markdown into rules
 * that are then saved.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.UI.Xaml.Media;
using Xunit;
using ZalvoTo.Modern.Administrator;

namespace WebBlocker.Tests;

public class AdministratorTests
{
    /// <summary>
    /// Each call opens a database in its own new folder, so the first save in a test always gets
    /// version 1.
    /// </summary>
    private static AdminEngineClient NewClient() => new AdminEngineClient(Path.Combine(TestSupport.NewTempDirectory(), "proxy.db"));

    [Fact]
    public async Task Policy_SavesReadsBack_SwitchesMode_AndRestoresFromHistory()
    {
        AdminEngineClient client = NewClient();
        // On an empty database the client still returns a policy object, with HasPolicy false,
        // that can be filled in and saved.
        AdminPolicy policy = await client.GetPolicyAsync();
        Assert.False(policy.HasPolicy);
        // The value has a scheme, mixed case and a path, yet it reads back as the bare lower-case
        // host "example.com".
        policy.Rules.Add(new AdminRule { Domain = "https://Example.com/page", IncludeSubdomains = true, Enabled = true });
        policy.TimedCategories.Add(new AdminTimedCategory { Name = "Video", LimitMinutes = 45 });
        policy.TimedRules.Add(new AdminTimedRule { Domain = "video.test", Category = "Video", Enabled = true });
        // RuleCount is not set here; on read-back it is 2, counted from the two CategoryRules that
        // name Games.
        policy.Categories.Add(new AdminCategory { Name = "Games", SourceName = "lists.md", Enabled = true });
        policy.CategoryRules.Add(new AdminCategoryRule { Domain = "games.test", Category = "Games", IncludeSubdomains = true, Enabled = true });
        policy.CategoryRules.Add(new AdminCategoryRule { Domain = "play.test", Category = "Games", Enabled = true });
        // The first save on an empty database returns version 1.
        Assert.Equal(1, await client.SavePolicyAsync(policy));

        AdminPolicy first = await client.GetPolicyAsync();
        Assert.True(first.HasPolicy);
        // The mode was never set, so it reads back as "BlockList".
        Assert.Equal(("BlockList", 1L), (first.Mode, first.Version));
        AdminRule rule = Assert.Single(first.Rules);
        Assert.Equal(("example.com", true, true), (rule.Domain, rule.IncludeSubdomains, rule.Enabled));
        Assert.Equal(45, Assert.Single(first.TimedCategories).LimitMinutes);
        Assert.Equal("Video", Assert.Single(first.TimedRules).Category);
        AdminCategory category = Assert.Single(first.Categories);
        Assert.Equal(("Games", "lists.md", true, 2), (category.Name, category.SourceName, category.Enabled, category.RuleCount));
        Assert.Equal(2, first.CategoryRules.Count);

        // Switching the mode and dropping the only rule, then saving, gives version 2.
        first.Mode = "AllowList";
        first.Rules.Clear();
        Assert.Equal(2, await client.SavePolicyAsync(first));
        AdminPolicy second = await client.GetPolicyAsync();
        Assert.Equal("AllowList", second.Mode);
        Assert.Empty(second.Rules);

        // History lists newest first, so versions 2 then 1, and the row for version 1 records
        // BlockList with its one rule.
        List<AdminHistoryRow> history = await client.GetHistoryAsync();
        Assert.Equal(new long[] { 2, 1 }, history.Select(row => row.Version));
        Assert.Equal(("BlockList", 1), (history[1].Mode, history[1].RuleCount));
        // Restoring version 1 does not rewind the numbering; its content is saved again as version
        // 3, with the rule and the category rule count brought back.
        Assert.Equal(3, await client.RestoreAsync(1));
        AdminPolicy restored = await client.GetPolicyAsync();
        Assert.Equal(("BlockList", 3L, "example.com"), (restored.Mode, restored.Version, Assert.Single(restored.Rules).Domain));
        Assert.Equal(2, Assert.Single(restored.Categories).RuleCount);
    }

    [Fact]
    public async Task Policy_WithBadDomain_FailsWithMessage_AndKeepsTheSavedVersion()
    {
        AdminEngineClient client = NewClient();
        // Saving an empty policy creates version 1, which is what must survive the failed save.
        await client.SavePolicyAsync(new AdminPolicy());
        AdminPolicy policy = await client.GetPolicyAsync();
        policy.Rules.Add(new AdminRule { Domain = "not a domain", Enabled = true });

        // ThrowsAnyAsync also accepts subclasses of ArgumentException; afterwards the version is
        // still 1 and history has one row, so the failing save wrote nothing.
        ArgumentException error = await Assert.ThrowsAnyAsync<ArgumentException>(() => client.SavePolicyAsync(policy));
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
        Assert.Equal(1, (await client.GetPolicyAsync()).Version);
        Assert.Single(await client.GetHistoryAsync());
    }

    [Fact]
    public async Task Events_RecordedByTheProxyProgram_AreFilteredByBlockedOnlyAndSearch()
    {
        // The proxy process and this client open the same proxy.db under the data folder, so they
        // share the policy and the recorded events.
        string home = TestSupport.NewTempDirectory();
        (Process process, int port) = TestSupport.StartProxyProgram(home);
        try
        {
            AdminEngineClient client = new AdminEngineClient(Path.Combine(TestSupport.DataDirectory(home), "proxy.db"));
            AdminPolicy policy = await client.GetPolicyAsync();
            policy.Rules.Add(new AdminRule { Domain = "blocked.test", Enabled = true });
            await client.SavePolicyAsync(policy);
            // Gives the running proxy time to load the newly saved policy before traffic is sent.
            await Task.Delay(1200);

            int upstream = TestSupport.StartUpstream();
            using HttpClient http = TestSupport.ClientThrough(port);
            // The proxy answers the blocked host itself with 403 and records a blocked event.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("http://blocked.test/")).StatusCode);
            // The allowed request reaches the local upstream and records a second, allowed event.
            Assert.Equal("upstream", await http.GetStringAsync("http://localhost:" + upstream + "/"));

            // The upper-case search "BLOCKED" still matches blocked.test, so the search ignores
            // case; blocked-only leaves one row.
            AdminEventRow blocked = Assert.Single(await client.GetEventsAsync(true, "BLOCKED"));
            Assert.Equal(("blocked.test", "GET", "策略拦截"), (blocked.Domain, blocked.Method, blocked.ResultText));
            // Checks the brush's R component, which ties the test to the exact colour the client
            // assigns to this result.
            Assert.Equal(196, ((SolidColorBrush)blocked.ResultBrush).Color.R);
            // The localhost request was allowed, so blocked-only with that search finds nothing.
            Assert.Empty(await client.GetEventsAsync(true, "localhost"));
            // Unfiltered, both events come back newest first: the later localhost request, then
            // blocked.test.
            Assert.Equal(new[] { "localhost", "blocked.test" }, (await client.GetEventsAsync(false, "")).Select(row => row.Domain));
            // The policy's Events count is the total of recorded events, here 2.
            Assert.Equal(2, (await client.GetPolicyAsync()).Events);
        }
        finally { process.Kill(); process.WaitForExit(); }
    }

    [Fact]
    public async Task RemoteEvents_ImportOnce_AndReadBackNewestFirst()
    {
        AdminEngineClient client = NewClient();
        // Two events with fresh ids, each with a numeric result code, a requested URL that is null
        // for the CONNECT one, and a port; codes 0 and 4 come back as the two display texts
        // checked below.
        string json = "{\"events\":["
            + "{\"id\":\"" + Guid.NewGuid() + "\",\"occurredAtUtc\":\"2026-12-01T08:00:00.0000000Z\",\"domain\":\"old.test\",\"method\":\"GET\",\"result\":0,\"requestedUrl\":\"http://old.test/\",\"port\":80},"
            + "{\"id\":\"" + Guid.NewGuid() + "\",\"occurredAtUtc\":\"2026-12-01T09:00:00.0000000Z\",\"domain\":\"new.test\",\"method\":\"CONNECT\",\"result\":4,\"requestedUrl\":null,\"port\":443}]}";

        // The first import stores both and returns 2; importing the same payload again returns 0
        // and adds nothing.
        Assert.Equal(2, await client.ImportRemoteEventsAsync("tablet", json));
        Assert.Equal(0, await client.ImportRemoteEventsAsync("tablet", json));
        // Events are kept per source name and returned newest first by occurrence time, up to the
        // limit of 10; another name such as "phone" gets none.
        List<AdminEventRow> rows = await client.GetRemoteEventsAsync("tablet", 10);
        Assert.Equal(new[] { "new.test", "old.test" }, rows.Select(row => row.Domain));
        Assert.Equal(("分类拦截", "已允许"), (rows[0].ResultText, rows[1].ResultText));
        Assert.Empty(await client.GetRemoteEventsAsync("phone", 10));
    }

    [Fact]
    public async Task Categories_ImportedFromMarkdown_SaveWithEnabledState_AndTheProxyBlocksTheEnabledOne()
    {
        string home = TestSupport.NewTempDirectory();
        (Process process, int port) = TestSupport.StartProxyProgram(home);
        try
        {
            AdminEngineClient client = new AdminEngineClient(Path.Combine(TestSupport.DataDirectory(home), "proxy.db"));
            // The markdown file is read from the test output folder; the asserts show three rules
            // in file order, their subdomain flags, one duplicate skipped and one error reported.
            CategoryParseResult result = await client.ParseCategoriesAsync(Path.Combine(AppContext.BaseDirectory, "categories.md"));
            Assert.Equal(new[] { "games.test", "play.test", "news.test" }, result.Rules.Select(rule => rule.Domain));
            Assert.Equal(new[] { false, true, false }, result.Rules.Select(rule => rule.IncludeSubdomains));
            Assert.Equal(1, result.Duplicates);
            // The single error message starts with a reference to the offending line in the
            // client's message format.
            Assert.StartsWith("第 10 行", Assert.Single(result.Errors));

            // As MainWindow.ImportCategories_Click does, then the administrator turns Games on.
            AdminPolicy policy = await client.GetPolicyAsync();
            // Clearing first makes the parsed result replace whatever categories the policy
            // already held.
            policy.Categories.Clear();
            policy.CategoryRules.Clear();
            policy.Categories.AddRange(result.Categories);
            policy.CategoryRules.AddRange(result.Rules);
            // Only Games is switched on; News keeps the disabled state it was parsed with.
            policy.Categories[0].Enabled = true;
            await client.SavePolicyAsync(policy);

            AdminPolicy saved = await client.GetPolicyAsync();
            // SourceName is the file name without its folder, and RuleCount is counted from the
            // saved rules.
            Assert.Equal(new[] { ("Games", "categories.md", 2, true), ("News", "categories.md", 1, false) },
                saved.Categories.Select(category => (category.Name, category.SourceName, category.RuleCount, category.Enabled)));
            await Task.Delay(1200);
            using HttpClient http = TestSupport.ClientThrough(port);
            HttpResponseMessage response = await http.GetAsync("http://www.play.test/");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("This site is blocked", await response.Content.ReadAsStringAsync());
        }
        finally { process.Kill(); process.WaitForExit(); }
    }

    [Fact]
    public async Task Categories_ItemBeforeAnyHeadingIsAnError_AndADomainInTwoCategoriesIsKeptOnce()
    {
        string path = Path.Combine(TestSupport.NewTempDirectory(), "lists.md");
        // The file has an item before any heading, a title, a blank line and two categories;
        // "Games.test" and "games.test" are the same domain once case is ignored.
        File.WriteAllLines(path, new[] { "- early.test", "# Title", "", "## Games", "- Games.test", "## Video", "- games.test", "- video.test" });
        AdminEngineClient client = NewClient();
        CategoryParseResult result = await client.ParseCategoriesAsync(path);

        // The early item is reported against the first line, and parsing still continues with the
        // headings after it.
        Assert.StartsWith("第 1 行", Assert.Single(result.Errors));
        Assert.Equal(1, result.Duplicates);
        // The repeated domain is kept only under Games, where it appears first, so each category
        // ends up with one rule.
        Assert.Equal(new[] { ("Games", 1), ("Video", 1) }, result.Categories.Select(category => (category.Name, category.RuleCount)));
        AdminPolicy policy = await client.GetPolicyAsync();
        policy.Categories.AddRange(result.Categories);
        policy.CategoryRules.AddRange(result.Rules);
        // A save accepts the parsed categories and rules together, giving version 1 on the fresh
        // database.
        Assert.Equal(1, await client.SavePolicyAsync(policy));
    }
}
