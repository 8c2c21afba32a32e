namespace ZalvoTo.Modern.Administrator;

public sealed class AdminCategory
{
    public string Name { get; set; }
    public string SourceName { get; set; }
    public bool Enabled { get; set; }
    public int RuleCount { get; set; }
    public string Detail => RuleCount + " 条域名 · " + (Enabled ? "已启用" : "未启用");
    public string StateText => Enabled ? "已启用" : "未启用";
    public Microsoft.UI.Xaml.Media.Brush StateBrush => Enabled
        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 15, 123, 15))
        : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 157, 93, 0));
}

public sealed class AdminCategoryRule
{
    public string Domain { get; set; }
    public bool IncludeSubdomains { get; set; }
    public string Category { get; set; }
    public bool Enabled { get; set; }
}

public sealed class AdminEventRow
{
    public string Time { get; set; }
    public string Domain { get; set; }
    public string Method { get; set; }
    public string ResultText { get; set; }
    public Microsoft.UI.Xaml.Media.Brush ResultBrush { get; set; }
}

public sealed class AdminHistoryRow
{
    public long Version { get; set; }
    public string Mode { get; set; }
    public int RuleCount { get; set; }
    public string UpdatedAt { get; set; }
    public string Detail => "版本 " + Version + " · " + Mode + " · " + RuleCount + " 条规则 · " + UpdatedAt;
}
