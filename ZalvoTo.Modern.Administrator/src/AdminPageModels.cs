namespace ZalvoTo.Modern.Administrator;

public sealed class CategoryParseResult
{
    public List<AdminCategory> Categories { get; } = new();
    public List<AdminCategoryRule> Rules { get; } = new();
    public List<string> Errors { get; } = new();
    public int Duplicates { get; set; }
}

public sealed class AdminAccessRequest
{
    public string Id { get; set; }
    public string Url { get; set; }
    public string Host { get; set; }
    public string Reason { get; set; }
    public string TimeText { get; set; }
    public string StatusText { get; set; }
}

public sealed class AdminDeviceRow
{
    public ZalvoTo.Lan.PairedDevice Device { get; set; }
    public string Name { get; set; }
    public string Address { get; set; }
    public string StatusText { get; set; }
    public string Detail { get; set; }
    public Microsoft.UI.Xaml.Media.Brush StatusBrush { get; set; }
}
