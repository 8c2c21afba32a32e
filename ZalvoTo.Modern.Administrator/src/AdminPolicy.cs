/*
 * The administrator's editable copy of the saved policy. MainWindow edits it in place; the lists
 * start empty and Mode starts as the proxy's own default, so a new AdminPolicy is usable before
 * anything is loaded.
 */
namespace ZalvoTo.Modern.Administrator;

public sealed class AdminPolicy
{
    public bool HasPolicy { get; set; }
    public long Version { get; set; }
    /// <summary>"AllowList" or "BlockList".</summary>
    public string Mode { get; set; } = "BlockList";
    /// <summary>Number of locally recorded access events.</summary>
    public long Events { get; set; }
    public List<AdminRule> Rules { get; } = new();
    public List<AdminTimedCategory> TimedCategories { get; } = new();
    public List<AdminTimedRule> TimedRules { get; } = new();
    public List<AdminCategory> Categories { get; } = new();
    public List<AdminCategoryRule> CategoryRules { get; } = new();
}

public sealed class AdminRule
{
    public string Domain { get; set; } = "";
    public bool IncludeSubdomains { get; set; }
    public bool Enabled { get; set; }
}

public sealed class AdminTimedCategory
{
    public string Name { get; set; } = "";
    public int LimitMinutes { get; set; }
}

public sealed class AdminTimedRule
{
    public string Domain { get; set; } = "";
    public bool IncludeSubdomains { get; set; }
    public string Category { get; set; } = "";
    public bool Enabled { get; set; }
}
