/*
 * The administrator's access to the local database: WebBlocker.Persistence's AccessEventStore on
 * proxy.db does the work, and this client converts between it and the Admin* rows that MainWindow
 * binds. The store is synchronous, so each call runs it on the thread pool; rows that carry a brush
 * are built after the await, on the caller's (UI) thread.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using WebBlocker.Persistence;
using WebBlocker.Shared;

namespace ZalvoTo.Modern.Administrator;

public sealed class AdminEngineClient
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AccessEventStore _store;

    public AdminEngineClient(string dbPath)
    {
        _store = new AccessEventStore(dbPath);
    }

    /// <summary>
    /// Reads the current policy with each category's rule count and the access event total.
    /// HasPolicy stays false while nothing has been saved.
    /// </summary>
    public Task<AdminPolicy> GetPolicyAsync() => Task.Run(() =>
    {
        var result = new AdminPolicy { Events = _store.QueryAccessEvents(false, null, 1, 1).TotalCount };
        if (!_store.TryLoadPolicy(out var snapshot))
            return result;

        var policy = snapshot.Policy;
        result.HasPolicy = true;
        result.Version = snapshot.Version;
        result.Mode = policy.Mode.ToString();
        foreach (var rule in policy.Rules)
            result.Rules.Add(new AdminRule { Domain = rule.Domain, IncludeSubdomains = rule.IncludeSubdomains, Enabled = rule.IsEnabled });
        foreach (var category in policy.TimedAccessCategories)
            result.TimedCategories.Add(new AdminTimedCategory { Name = category.Name, LimitMinutes = category.TimeLimitMinutes });
        foreach (var rule in policy.TimedAccessRules)
            result.TimedRules.Add(new AdminTimedRule { Domain = rule.Domain, IncludeSubdomains = rule.IncludeSubdomains, Category = rule.Category, Enabled = rule.IsEnabled });
        foreach (var category in policy.Categories)
        {
            result.Categories.Add(new AdminCategory
            {
                Name = category.Name,
                SourceName = category.SourceName,
                Enabled = category.IsEnabled,
                RuleCount = policy.CategoryRules.Count(rule => string.Equals(rule.Category, category.Name, StringComparison.OrdinalIgnoreCase)),
            });
        }
        foreach (var rule in policy.CategoryRules)
            result.CategoryRules.Add(new AdminCategoryRule { Domain = rule.Domain, IncludeSubdomains = rule.IncludeSubdomains, Category = rule.Category, Enabled = rule.IsEnabled });
        return result;
    });

    /// <summary>
    /// Saves the edited policy as a new version and returns it. Any mode other than AllowList is
    /// saved as a block list, as MainWindow shows it. A bad domain or name throws the policy
    /// model's ArgumentException and nothing is written.
    /// </summary>
    public Task<long> SavePolicyAsync(AdminPolicy policy) => Task.Run(() => _store.SavePolicy(new AccessPolicy(
        policy.Mode == "AllowList" ? AccessMode.AllowList : AccessMode.BlockList,
        policy.Rules.Select(rule => new DomainRule(Guid.NewGuid(), rule.Domain, rule.IncludeSubdomains, rule.Enabled)),
        policy.TimedCategories.Select(category => new TimedAccessCategory(category.Name, category.LimitMinutes)),
        policy.TimedRules.Select(rule => new TimedAccessRule(Guid.NewGuid(), rule.Domain, rule.IncludeSubdomains, rule.Category, rule.Enabled)),
        policy.Categories.Select(category => new CategoryConfig(category.Name, category.SourceName, category.Enabled)),
        policy.CategoryRules.Select(rule => new CategoryRule(Guid.NewGuid(), rule.Category, rule.Domain, rule.IncludeSubdomains, rule.Enabled)))));

    /// <summary>The newest hundred versions, newest first.</summary>
    public Task<List<AdminHistoryRow>> GetHistoryAsync() => Task.Run(() => _store.QueryPolicyHistory(1, 100)
        .Select(entry => new AdminHistoryRow
        {
            Version = entry.Version,
            Mode = entry.Mode.ToString(),
            RuleCount = entry.RuleCount,
            UpdatedAt = entry.UpdatedAtUtc.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
        })
        .ToList());

    public Task<long> RestoreAsync(long version) => Task.Run(() => _store.RestorePolicy(version));

    /// <summary>The newest 500 local events, optionally only blocked ones and those whose domain contains the search text.</summary>
    public async Task<List<AdminEventRow>> GetEventsAsync(bool blockedOnly, string search)
    {
        var page = await Task.Run(() => _store.QueryAccessEvents(blockedOnly, search, 1, 500));
        return page.Events.Select(item => ToRow(item.OccurredAtUtc, item.Domain, item.Method, item.Result)).ToList();
    }

    /// <summary>
    /// Imports the events JSON that DeviceLinkService builds from a device's page. Events already
    /// imported for that device are skipped, so the count holds only new ones.
    /// </summary>
    public Task<int> ImportRemoteEventsAsync(string deviceId, string eventsJson) => Task.Run(() =>
    {
        using var document = JsonDocument.Parse(eventsJson);
        var events = new List<RemoteAccessEvent>();
        foreach (var item in document.RootElement.GetProperty("events").EnumerateArray())
        {
            var port = item.GetProperty("port").GetInt32();
            events.Add(new RemoteAccessEvent(
                deviceId,
                Guid.Parse(item.GetProperty("id").GetString()!),
                DateTime.Parse(item.GetProperty("occurredAtUtc").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                item.GetProperty("domain").GetString()!,
                item.GetProperty("method").GetString()!,
                (ProxyAccessResult)item.GetProperty("result").GetInt32(),
                item.GetProperty("requestedUrl").GetString(),
                port > 0 ? port : null));
        }
        return _store.ImportRemoteEvents(deviceId, events);
    });

    public async Task<List<AdminEventRow>> GetRemoteEventsAsync(string deviceId, int limit)
    {
        var events = await Task.Run(() => _store.QueryRemoteEvents(deviceId, limit));
        return events.Select(item => ToRow(item.OccurredAtUtc, item.Domain, item.Method, item.Result)).ToList();
    }

    /// <summary>
    /// Reads a Markdown category list: each heading names a category, and each "- " or "* " item
    /// under it is one of its domains (a pasted URL works too); "*." before a domain also covers
    /// its subdomains. Other lines are ignored. A bad item adds an error naming its line and is
    /// skipped. A domain listed again with the same mark is counted in Duplicates and kept once,
    /// as the policy holds each such rule once. Only headings with a domain become categories.
    /// </summary>
    public Task<CategoryParseResult> ParseCategoriesAsync(string path) => Task.Run(() =>
    {
        var result = new CategoryParseResult();
        var seen = new HashSet<string>();
        string? heading = null;
        var lineNumber = 0;
        foreach (var line in File.ReadLines(path).Select(text => text.Trim()))
        {
            lineNumber++;
            if (line.StartsWith('#'))
            {
                heading = line.TrimStart('#').Trim();
                continue;
            }
            if (!line.StartsWith("- ") && !line.StartsWith("* "))
                continue;
            var entry = line[2..].Trim();
            var includeSubdomains = entry.StartsWith("*.");
            string domain;
            try
            {
                domain = DomainName.Normalize(includeSubdomains ? entry[2..] : entry);
            }
            catch (ArgumentException)
            {
                result.Errors.Add($"第 {lineNumber} 行：无法识别的域名“{entry}”");
                continue;
            }
            if (heading == null)
            {
                result.Errors.Add($"第 {lineNumber} 行：“{entry}”不在任何类别标题之下");
                continue;
            }
            if (!seen.Add(domain + "|" + includeSubdomains))
            {
                result.Duplicates++;
                continue;
            }
            var category = result.Categories.Find(item => string.Equals(item.Name, heading, StringComparison.OrdinalIgnoreCase));
            if (category == null)
            {
                category = new AdminCategory { Name = heading, SourceName = Path.GetFileName(path) };
                result.Categories.Add(category);
            }
            category.RuleCount++;
            result.Rules.Add(new AdminCategoryRule { Domain = domain, IncludeSubdomains = includeSubdomains, Category = category.Name, Enabled = true });
        }
        return result;
    });

    /// <summary>The policy document a device receives on push.</summary>
    public static string BuildPolicyJson(AdminPolicy policy) => JsonSerializer.Serialize(new
    {
        mode = policy.Mode,
        rules = policy.Rules,
        timedCategories = policy.TimedCategories,
        timedRules = policy.TimedRules,
        categories = policy.Categories.Select(category => new { category.Name, category.SourceName, category.Enabled }),
        categoryRules = policy.CategoryRules,
    }, JsonOptions);

    /// <summary>Allowed rows are green and every blocked result red.</summary>
    private static AdminEventRow ToRow(DateTime occurredAtUtc, string domain, string method, ProxyAccessResult result) => new()
    {
        Time = occurredAtUtc.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
        Domain = domain,
        Method = method,
        ResultText = result switch
        {
            ProxyAccessResult.AllowedByPolicy => "已允许",
            ProxyAccessResult.BlockedByPolicy => "策略拦截",
            ProxyAccessResult.BlockPageFailure => "拦截（拦截页失败）",
            ProxyAccessResult.BlockedByTimeLimit => "超出限时",
            _ => "分类拦截",
        },
        ResultBrush = new SolidColorBrush(result == ProxyAccessResult.AllowedByPolicy
            ? ColorHelper.FromArgb(255, 15, 123, 15)
            : ColorHelper.FromArgb(255, 196, 43, 28)),
    };
}
