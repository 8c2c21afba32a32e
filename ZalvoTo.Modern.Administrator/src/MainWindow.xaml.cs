/*
 * Drives the administrator window: the policy is read through AdminEngineClient into one in-memory
 * AdminPolicy, and the rule, time-limit, category and request handlers edit that object in place.
 * Save writes it back and reloads it, while approving a request saves at once. Each edit ends with
 * a list refresh and MarkDirty, which enables Save. Device pairing, status, push, log sync and
 * unpairing go through DeviceLinkService, mostly via Task.Run. Small files in the local WebBlocker
 * folder hold the theme, management switch, heartbeat, agent port and access requests, and the
 * first load waits for the root grid's Loaded event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZalvoTo.Modern.Administrator;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds the text enabled or disabled. When loaded, a missing file, any other text or a read
    /// error counts as disabled.
    /// </summary>
    private static readonly string ManagementStatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker", "management.state");
    /// <summary>
    /// Rewritten every two seconds with the current UTC time while the window is open, and deleted
    /// when it closes.
    /// </summary>
    private static readonly string HeartbeatPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker", "admin.heartbeat");
    /// <summary>
    /// Stores dark, light or system. Anything else is read back as system.
    /// </summary>
    private static readonly string ThemeStatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker", "ui.theme");
    private readonly AdminEngineClient _client;
    private readonly DeviceLinkService _deviceLink;
    /// <summary>
    /// Maps navigation tags to page panels. The keys must match the Tag values of the
    /// NavigationViewItems in the XAML, or selecting that item does nothing.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages;
    /// <summary>
    /// Edit handlers mutate this object directly. LoadAsync replaces it wholesale, dropping any
    /// unsaved edits.
    /// </summary>
    private AdminPolicy _policy = new();
    /// <summary>
    /// True after any edit since the last load. It keeps the Save button enabled through
    /// UpdateStats.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// False while code itself sets ManagementSwitch.IsOn, so ManagementSwitch_Toggled ignores
    /// those programmatic changes and neither prompts nor rewrites the state file.
    /// </summary>
    private bool _managementSwitchReady;
    private readonly DispatcherQueueTimer _infoBarTimer;
    private readonly DispatcherQueueTimer _heartbeatTimer;

    /// <summary>
    /// InitializeComponent must run first because ApplySavedTheme touches named elements such as
    /// RootGrid and the theme menu items. Window sizing and the first LoadAsync wait for
    /// RootGrid.Loaded so the visual tree exists.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = "ZalvoTo 网界卫士 · Modern 管理端";
        ApplySavedTheme();

        // Database path under the per-user local application data folder. All policy, log and
        // history reads go through the client built on it.
        var dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WebBlocker",
            "proxy.db");
        _client = new AdminEngineClient(dbPath);
        _deviceLink = new DeviceLinkService(_client);
        // The ordinal comparer makes tag lookups exact and case-sensitive.
        _pages = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal)
        {
            ["overview"] = OverviewPage,
            ["rules"] = RulesPage,
            ["timed"] = TimedPage,
            ["categories"] = CategoriesPage,
            ["requests"] = RequestsPage,
            ["devices"] = DevicesPage,
            ["logs"] = LogsPage,
            ["history"] = HistoryPage,
        };
        // One-shot five-second timer whose tick closes the status bar and stops the timer.
        _infoBarTimer = DispatcherQueue.CreateTimer();
        _infoBarTimer.Interval = TimeSpan.FromSeconds(5);
        _infoBarTimer.IsRepeating = false;
        _infoBarTimer.Tick += (_, _) =>
        {
            StatusBar.IsOpen = false;
            _infoBarTimer.Stop();
        };
        // Repeats every two seconds. The direct WriteHeartbeat call below creates the file at once
        // instead of after the first tick.
        _heartbeatTimer = DispatcherQueue.CreateTimer();
        _heartbeatTimer.Interval = TimeSpan.FromSeconds(2);
        _heartbeatTimer.IsRepeating = true;
        _heartbeatTimer.Tick += (_, _) => WriteHeartbeat();
        _heartbeatTimer.Start();
        WriteHeartbeat();
        // On close, the heartbeat and status timers stop, the device link is disposed and the
        // heartbeat file is deleted. Any delete error is ignored, so closing never fails on it.
        Closed += (_, _) =>
        {
            _heartbeatTimer.Stop();
            _infoBarTimer.Stop();
            _deviceLink.Dispose();
            try { File.Delete(HeartbeatPath); } catch (Exception) { }
        };

        RootGrid.Loaded += async (_, _) =>
        {
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1400, 900));
            AppWindow.Move(new Windows.Graphics.PointInt32(50, 20));
            await LoadAsync();
        };
    }

    /// <summary>
    /// Reloads everything: the policy first, then the management switch, counters, and the rule,
    /// timed and category lists, then logs and history. _dirty is cleared before UpdateStats so the
    /// Save button reflects the fresh policy. Logs and history catch their own errors and do not
    /// stop the load. A failure in GetPolicyAsync keeps the previous _policy and reports the error.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _policy = await _client.GetPolicyAsync();
            _dirty = false;
            LoadManagementState();
            UpdateStats();
            RefreshRuleList();
            RefreshTimedLists();
            RefreshCategoryList();
            RefreshCategoryCombo();
            await RefreshLogsAsync();
            await RefreshHistoryAsync();
            SetInfoBar(InfoBarSeverity.Informational, "就绪。编辑规则后请点击「保存策略」。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"读取策略失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Fills the overview counters and footer from _policy. Save stays enabled while nothing has
    /// been saved yet (HasPolicy false), so a first version can be written without any edits.
    /// </summary>
    private void UpdateStats()
    {
        VersionText.Text = _policy.HasPolicy ? _policy.Version.ToString() : "-";
        // Any mode other than AllowList is shown as block-list mode.
        ModeText.Text = !_policy.HasPolicy
            ? "尚未保存策略"
            : _policy.Mode == "AllowList" ? "白名单模式" : "黑名单模式";
        RuleCountText.Text = _policy.Rules.Count.ToString();
        CategoryCountText.Text = _policy.Categories.Count.ToString();
        CategoryHintText.Text = _policy.HasPolicy ? $"分类规则 {_policy.CategoryRules.Count} 条" : "尚未导入分类";
        EventCountText.Text = _policy.Events.ToString();
        VersionFooter.Text = $"策略版本 {(_policy.HasPolicy ? _policy.Version.ToString() : "-")}";
        SaveButton.IsEnabled = _dirty || !_policy.HasPolicy;
        // Only BlockList selects the second combo entry, and every other value selects the first.
        // The change can raise Mode_SelectionChanged, which marks the policy dirty only when the
        // selected tag differs from _policy.Mode.
        ModeCombo.SelectedIndex = _policy.Mode == "BlockList" ? 1 : 0;
    }

    private void RefreshRuleList()
    {
        // Clearing ItemsSource before assigning the same collection again makes the ListView
        // rebuild its items after in-place edits. The same null-then-assign step recurs in the
        // other refresh methods.
        RulesList.ItemsSource = null;
        RulesList.ItemsSource = _policy.Rules;
        RulesHint.Text = _policy.Rules.Count == 0
            ? "尚无规则；白名单为空会拒绝全部域名。"
            : $"共 {_policy.Rules.Count} 条规则。";
    }

    /// <summary>
    /// Rebinds both timed lists and rebuilds the category names offered by the timed-rule combo, so
    /// a deleted category also leaves the combo.
    /// </summary>
    private void RefreshTimedLists()
    {
        TimedCategoriesList.ItemsSource = null;
        TimedCategoriesList.ItemsSource = _policy.TimedCategories;
        TimedRulesList.ItemsSource = null;
        TimedRulesList.ItemsSource = _policy.TimedRules;
        TimedCategoryCombo.ItemsSource = _policy.TimedCategories.Select(category => category.Name).ToList();
    }

    /// <summary>
    /// Rebuilds only the combo's category names, so the combo offers exactly the categories
    /// currently in _policy.TimedCategories.
    /// </summary>
    private void RefreshCategoryCombo()
    {
        TimedCategoryCombo.ItemsSource = _policy.TimedCategories.Select(category => category.Name).ToList();
    }

    private void RefreshCategoryList()
    {
        CategoriesList.ItemsSource = null;
        CategoriesList.ItemsSource = _policy.Categories;
        CategoryHint.Text = _policy.Categories.Count == 0
            ? "尚未导入分类名单。"
            : $"已导入 {_policy.Categories.Count} 个类别 / {_policy.CategoryRules.Count} 条分类规则。保存后生效。";
    }

    /// <summary>
    /// Queries events using the blocked-only flag and the search text as they stand. The overview's
    /// recent list is the first ten rows of the same result, so the search filter narrows it too.
    /// On error, both lists keep their previous contents.
    /// </summary>
    private async Task RefreshLogsAsync()
    {
        try
        {
            var events = await _client.GetEventsAsync(BlockedOnlyCheck.IsChecked == true, LogSearch.Text);
            LogsList.ItemsSource = null;
            LogsList.ItemsSource = events;
            RecentList.ItemsSource = null;
            RecentList.ItemsSource = events.Take(10).ToList();
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"读取日志失败：{ex.Message}");
        }
    }

    /// <summary>
    /// The list is cleared before the fetch, so a failed fetch leaves it empty and reports the
    /// error.
    /// </summary>
    private async Task RefreshHistoryAsync()
    {
        try
        {
            HistoryList.ItemsSource = null;
            HistoryList.ItemsSource = await _client.GetHistoryAsync();
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"读取历史失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Every edit handler calls this after changing _policy. Nothing reaches the database until
    /// Save_Click runs.
    /// </summary>
    private void MarkDirty()
    {
        _dirty = true;
        SaveButton.IsEnabled = true;
        SetInfoBar(InfoBarSeverity.Warning, "有未保存的更改。点击「保存策略」写入数据库。");
    }

    /// <summary>
    /// Disables Save during the write so a second click cannot start another one. On success,
    /// LoadAsync rereads the saved policy and clears _dirty. Its ready message replaces the status
    /// text, so the success message is set again afterwards. On failure, the button is re-enabled
    /// and _policy keeps the unsaved edits.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveButton.IsEnabled = false;
            var version = await _client.SavePolicyAsync(_policy);
            SetInfoBar(InfoBarSeverity.Success, $"策略已保存为版本 {version}。");
            await LoadAsync();
            SetInfoBar(InfoBarSeverity.Success, $"策略已保存为版本 {version}。");
        }
        catch (Exception ex)
        {
            SaveButton.IsEnabled = true;
            SetInfoBar(InfoBarSeverity.Error, $"保存失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Reloads from the database without asking, replacing any unsaved edits in _policy.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Reads the mode from the selected item's Tag, which the XAML sets to AllowList or BlockList.
    /// Items without a string tag are ignored, and choosing the mode already set does not mark the
    /// policy dirty.
    /// </summary>
    private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string mode)
            return;
        if (_policy.Mode != mode)
        {
            _policy.Mode = mode;
            MarkDirty();
        }
    }

    /// <summary>
    /// Opens a dialog prefilled from DomainBox and SubdomainCheck and, on confirmation, appends an
    /// enabled rule. The text is stored trimmed but otherwise as typed, and no duplicate check is
    /// made, so the same domain can be added twice.
    /// </summary>
    private async void AddRule_Click(object sender, RoutedEventArgs e)
    {
        var input = new TextBox
        {
            Text = DomainBox.Text?.Trim() ?? string.Empty,
            PlaceholderText = "example.com（可粘贴 https:// 网址）",
        };
        var subdomain = new CheckBox
        {
            Content = "包含子域名",
            IsChecked = SubdomainCheck.IsChecked,
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(input);
        panel.Children.Add(subdomain);

        var dialog = new ContentDialog
        {
            Title = "添加规则",
            Content = panel,
            PrimaryButtonText = "添加",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        var domain = input.Text?.Trim();
        if (string.IsNullOrWhiteSpace(domain))
        {
            SetInfoBar(InfoBarSeverity.Error, "域名不能为空。");
            return;
        }

        _policy.Rules.Add(new AdminRule
        {
            Domain = domain,
            IncludeSubdomains = subdomain.IsChecked == true,
            Enabled = true,
        });
        // DomainBox is cleared only after the rule is added, so cancelling or an empty entry keeps
        // what was typed.
        DomainBox.Text = string.Empty;
        RefreshRuleList();
        MarkDirty();
    }

    /// <summary>
    /// Edits the selected rule through a dialog, then replaces it with a new AdminRule at the same
    /// index that keeps its Enabled state.
    /// </summary>
    private async void EditRule_Click(object sender, RoutedEventArgs e)
    {
        if (RulesList.SelectedItem is not AdminRule current)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一条规则。");
            return;
        }

        var input = new TextBox { Text = current.Domain };
        var subdomain = new CheckBox { Content = "包含子域名", IsChecked = current.IncludeSubdomains };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(input);
        panel.Children.Add(subdomain);

        var dialog = new ContentDialog
        {
            Title = "编辑规则",
            Content = panel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The index is looked up after the dialog closes. If the rule is no longer in
        // _policy.Rules, for example because a reload replaced the policy meanwhile, the edit is
        // dropped without a message.
        var index = _policy.Rules.IndexOf(current);
        if (index < 0)
            return;
        var domain = input.Text?.Trim();
        if (string.IsNullOrWhiteSpace(domain))
        {
            SetInfoBar(InfoBarSeverity.Error, "域名不能为空。");
            return;
        }

        _policy.Rules[index] = new AdminRule
        {
            Domain = domain,
            IncludeSubdomains = subdomain.IsChecked == true,
            Enabled = current.Enabled,
        };
        RefreshRuleList();
        MarkDirty();
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        if (RulesList.SelectedItem is not AdminRule current)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一条规则。");
            return;
        }

        _policy.Rules.Remove(current);
        RefreshRuleList();
        MarkDirty();
    }

    /// <summary>
    /// Flips Enabled by putting a copy of the selected rule at the same index rather than changing
    /// the object, the same way EditRule_Click replaces rules.
    /// </summary>
    private void ToggleRule_Click(object sender, RoutedEventArgs e)
    {
        if (RulesList.SelectedItem is not AdminRule current)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一条规则。");
            return;
        }

        var index = _policy.Rules.IndexOf(current);
        _policy.Rules[index] = new AdminRule
        {
            Domain = current.Domain,
            IncludeSubdomains = current.IncludeSubdomains,
            Enabled = !current.Enabled,
        };
        RefreshRuleList();
        MarkDirty();
    }

    /// <summary>
    /// Adds a daily-limit category whose name must be unique in the policy, compared ignoring case,
    /// so Games and games count as the same name.
    /// </summary>
    private void AddTimedCategory_Click(object sender, RoutedEventArgs e)
    {
        var name = TimedNameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            SetInfoBar(InfoBarSeverity.Error, "类别名称不能为空。");
            return;
        }
        if (_policy.TimedCategories.Any(category => string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            SetInfoBar(InfoBarSeverity.Error, "类别名称重复。");
            return;
        }

        // A cleared NumberBox reports NaN, which falls back to 30 minutes. Otherwise the value is
        // truncated, so 45.7 becomes 45. The XAML sets the box's minimum to 1.
        var minutes = double.IsNaN(TimedMinutesBox.Value) ? 30 : (int)TimedMinutesBox.Value;
        _policy.TimedCategories.Add(new AdminTimedCategory { Name = name, LimitMinutes = minutes });
        TimedNameBox.Text = string.Empty;
        RefreshTimedLists();
        MarkDirty();
    }

    /// <summary>
    /// Deleting a category also removes every timed rule whose Category matches its name ignoring
    /// case, so no rule is left pointing at a missing category.
    /// </summary>
    private void DeleteTimedCategory_Click(object sender, RoutedEventArgs e)
    {
        if (TimedCategoriesList.SelectedItem is not AdminTimedCategory category)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一个类别。");
            return;
        }
        _policy.TimedCategories.Remove(category);
        _policy.TimedRules.RemoveAll(rule => string.Equals(rule.Category, category.Name, StringComparison.OrdinalIgnoreCase));
        RefreshTimedLists();
        MarkDirty();
    }

    /// <summary>
    /// Adds an enabled timed site under the category picked in the combo, which lists only existing
    /// categories. The domain is trimmed but not checked for duplicates.
    /// </summary>
    private void AddTimedRule_Click(object sender, RoutedEventArgs e)
    {
        var domain = TimedDomainBox.Text?.Trim();
        var category = TimedCategoryCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(category))
        {
            SetInfoBar(InfoBarSeverity.Error, "请填写域名并选择类别。");
            return;
        }
        _policy.TimedRules.Add(new AdminTimedRule
        {
            Domain = domain,
            IncludeSubdomains = TimedSubdomainCheck.IsChecked == true,
            Category = category,
            Enabled = true,
        });
        TimedDomainBox.Text = string.Empty;
        RefreshTimedLists();
        MarkDirty();
    }

    private void DeleteTimedRule_Click(object sender, RoutedEventArgs e)
    {
        if (TimedRulesList.SelectedItem is not AdminTimedRule rule)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一条限时网站。");
            return;
        }
        _policy.TimedRules.Remove(rule);
        RefreshTimedLists();
        MarkDirty();
    }

    /// <summary>
    /// In a desktop WinUI 3 app the picker must be tied to the window handle before it can be
    /// shown. Only .md files are offered, and cancelling leaves the path box unchanged.
    /// </summary>
    private async void BrowseCategories_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".md");
            var file = await picker.PickSingleFileAsync();
            if (file != null)
                CategoryPathBox.Text = file.Path;
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"无法打开文件选择器：{ex.Message}");
        }
    }

    /// <summary>
    /// Parses the chosen Markdown file through the client and shows the category and rule counts,
    /// the duplicate count and at most the first eight errors. On confirmation, it replaces the
    /// category list and category rules in _policy. Cancelling, or a file with no categories,
    /// changes nothing. Timed categories and domain rules are never touched here.
    /// </summary>
    private async void ImportCategories_Click(object sender, RoutedEventArgs e)
    {
        var path = CategoryPathBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            SetInfoBar(InfoBarSeverity.Error, "请选择有效的 Markdown 名单文件。");
            return;
        }

        try
        {
            var result = await _client.ParseCategoriesAsync(path);
            var summary = $"类别：{result.Categories.Count} 个\r\n域名规则：{result.Rules.Count} 条\r\n重复项：{result.Duplicates}";
            if (result.Errors.Count > 0)
                summary += "\r\n\r\n问题（前 8 条）：\r\n" + string.Join("\r\n", result.Errors.Take(8));
            summary += "\r\n\r\n导入将替换当前分类名单（同名类别的启用状态保留）。是否继续？";

            var dialog = new ContentDialog
            {
                Title = "导入分类名单",
                Content = new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "导入",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary || result.Categories.Count == 0)
                return;

            // 重新导入是“替换名单”，而不是无限叠加。旧类别的启用状态同名保留。
            var enabledNames = new HashSet<string>(
                _policy.Categories.Where(category => category.Enabled).Select(category => category.Name),
                StringComparer.OrdinalIgnoreCase);
            _policy.Categories.Clear();
            _policy.CategoryRules.Clear();
            // Each imported category is enabled only if a category of that name, ignoring case,
            // was enabled before. For example, with Games on and News off, importing games, News
            // and Video gives games on, News off and Video off.
            foreach (var category in result.Categories)
            {
                category.Enabled = enabledNames.Contains(category.Name);
                _policy.Categories.Add(category);
            }
            _policy.CategoryRules.AddRange(result.Rules);
            RefreshCategoryList();
            MarkDirty();
            SetInfoBar(InfoBarSeverity.Warning, "已解析名单，点击「保存策略」后生效。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"导入失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Unlike rules, categories are toggled in place on the selected object before the list is
    /// rebound.
    /// </summary>
    private void ToggleCategory_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesList.SelectedItem is not AdminCategory category)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一个类别。");
            return;
        }
        category.Enabled = !category.Enabled;
        RefreshCategoryList();
        MarkDirty();
    }

    /// <summary>
    /// All three log triggers rerun the same query with the current search text and blocked-only
    /// state.
    /// </summary>
    private async void LogSearch_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) => await RefreshLogsAsync();
    private async void BlockedOnly_Click(object sender, RoutedEventArgs e) => await RefreshLogsAsync();
    private async void RefreshLogs_Click(object sender, RoutedEventArgs e) => await RefreshLogsAsync();

    /// <summary>
    /// Asks for confirmation, has the client restore the chosen version under a new version number,
    /// then reloads, which replaces _policy and drops unsaved edits. The success message is set
    /// after LoadAsync so the load's ready message does not replace it.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not AdminHistoryRow item)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一个历史版本。");
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "恢复策略版本",
            Content = $"将版本 {item.Version} 恢复为新的当前版本？现有历史不会被改写。",
            PrimaryButtonText = "恢复",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            var newVersion = await _client.RestoreAsync(item.Version);
            await LoadAsync();
            SetInfoBar(InfoBarSeverity.Success, $"已恢复为版本 {newVersion}。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"恢复失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Pairs with a device by IP, port and pairing code, and a cleared port box falls back to
    /// 18770. Pair returns its result directly, so it runs on the thread pool to keep the window
    /// responsive. On success, the code box is cleared and the returned fingerprint is shown for
    /// comparison on both ends before the device list is refreshed.
    /// </summary>
    private async void PairDevice_Click(object sender, RoutedEventArgs e)
    {
        var address = (DeviceAddressBox.Text ?? string.Empty).Trim();
        var code = (PairingCodeBox.Text ?? string.Empty).Trim();
        var port = double.IsNaN(DevicePortBox.Value) ? 18770 : (int)DevicePortBox.Value;
        if (address.Length == 0 || code.Length == 0)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请填写被控端 IP 与配对码。");
            return;
        }
        try
        {
            SetInfoBar(InfoBarSeverity.Informational, "正在与被控端建立安全连接并配对…");
            var device = await Task.Run(() => _deviceLink.Pair(address, port, code));
            PairingCodeBox.Text = string.Empty;
            SetInfoBar(InfoBarSeverity.Success, $"已与被控端「{device.Name}」配对。请核对两端指纹一致：{device.Fingerprint}");
            await RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"配对失败：{ex.Message}");
        }
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();

    /// <summary>
    /// Builds one row per stored device with a neutral checking status and shows them. It then
    /// probes the devices one at a time, awaiting each before the next. A probe that throws marks
    /// its row offline and puts the exception text in the detail line.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        // 先秒出列表（含持久化记录），再逐台刷新在线状态，避免一台离线拖慢全部。
        var devices = _deviceLink.LoadDevices();
        var rows = new List<AdminDeviceRow>();
        foreach (var device in devices)
        {
            rows.Add(new AdminDeviceRow
            {
                Device = device,
                Name = string.IsNullOrEmpty(device.Name) ? device.DeviceId : device.Name,
                Address = $"{device.Address}:{device.Port}",
                StatusText = "检测中…",
                Detail = $"指纹 {device.Fingerprint}",
                StatusBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 88, 103, 125)),
            });
        }
        DeviceList.ItemsSource = rows;
        foreach (var row in rows)
        {
            var device = row.Device;
            try
            {
                var status = await Task.Run(() => _deviceLink.RefreshStatus(device));
                row.StatusText = "在线";
                row.StatusBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 15, 123, 15));
                row.Detail = $"策略 v{status.PolicyVersion} · {status.Rules} 条规则 · {status.Categories} 个类别 · 事件 {status.Events} · 已配对管理端 {status.PairedAdmins}";
            }
            catch (Exception ex)
            {
                row.StatusText = "离线";
                row.StatusBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 157, 93, 0));
                row.Detail = ex.Message;
            }
        }
        // The row objects were changed in place, so the list is rebound to show their new status,
        // brush and detail.
        DeviceList.ItemsSource = null;
        DeviceList.ItemsSource = rows;
        DeviceSyncHint.Text = $"共 {rows.Count} 台已配对设备。日志按设备隔离保存到本地审计库。";
    }

    /// <summary>
    /// Requires a selected device row and a policy saved at least once locally. The object passed
    /// is the in-memory _policy, which carries any unsaved edits with it. The version shown is the
    /// one the device call returns.
    /// </summary>
    private async void PushPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not AdminDeviceRow row)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先在列表中选择一台被控端。");
            return;
        }
        if (!_policy.HasPolicy)
        {
            SetInfoBar(InfoBarSeverity.Warning, "本机尚未保存策略，请先保存策略后再下发。");
            return;
        }
        try
        {
            SetInfoBar(InfoBarSeverity.Informational, $"正在向「{row.Name}」下发当前策略…");
            var version = await Task.Run(() => _deviceLink.PushPolicy(row.Device, _policy));
            SetInfoBar(InfoBarSeverity.Success, $"已下发到「{row.Name}」，被控端策略版本 {version}；被控端代理会在 1 秒内热加载。");
            await RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"下发失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Pulls the device's access events into local storage on the thread pool and reports how many
    /// were imported. The device list is refreshed before that message is shown.
    /// </summary>
    private async void SyncDeviceEvents_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not AdminDeviceRow row)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先在列表中选择一台被控端。");
            return;
        }
        try
        {
            SetInfoBar(InfoBarSeverity.Informational, $"正在同步「{row.Name}」的访问日志…");
            var imported = await Task.Run(() => _deviceLink.SyncEventsAsync(row.Device));
            await RefreshDevicesAsync();
            SetInfoBar(InfoBarSeverity.Success, $"已同步 {imported} 条新事件（重复事件会被忽略）。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"同步失败：{ex.Message}");
        }
    }

    /// <summary>
    /// The dialog's default button is Cancel, so pressing Enter does not unpair. After unpairing,
    /// the device list is reloaded.
    /// </summary>
    private async void UnpairDevice_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not AdminDeviceRow row)
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先在列表中选择一台被控端。");
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "解除配对",
            Content = $"解除后将无法再管理「{row.Name}」，需要在其窗口重新读取配对码才能再次配对。",
            PrimaryButtonText = "解除配对",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        try
        {
            await Task.Run(() => _deviceLink.Unpair(row.Device));
            SetInfoBar(InfoBarSeverity.Informational, $"已解除与「{row.Name}」的配对。");
            await RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"解除配对失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Shows the page whose key matches the selected item's Tag and collapses the rest, and unknown
    /// tags change nothing. The requests page rereads its file on every visit, and the devices page
    /// starts a refresh without waiting for it. Any tag without its own title, overview included,
    /// gets the overview title.
    /// </summary>
    private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem item || item.Tag is not string tag || !_pages.ContainsKey(tag))
            return;

        foreach (var page in _pages.Values)
            page.Visibility = Visibility.Collapsed;
        _pages[tag].Visibility = Visibility.Visible;

        if (tag == "requests")
            RefreshRequests();
        if (tag == "devices")
            _ = RefreshDevicesAsync();

        var (title, subtitle) = tag switch
        {
            "rules" => ("网页访问规则", "白名单 / 黑名单与域名匹配规则"),
            "timed" => ("限时访问", "每日连续墙钟额度的类别与网站"),
            "categories" => ("分类管控", "从管理员审核的 Markdown 导入分类名单"),
            "requests" => ("访问申请", "来自拦截页、保存在本机的访问申请"),
            "devices" => ("设备连接", "局域网配对、下发策略与同步日志"),
            "logs" => ("访问日志", "本地访问事件，违规记录以红色标注"),
            "history" => ("策略历史", "按版本恢复，历史只增不改"),
            _ => ("总览", "本机策略与审计（WebBlocker\\proxy.db）"),
        };
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
    }

    private void ThemeSystem_Click(object sender, RoutedEventArgs e) => ApplyTheme(ElementTheme.Default, "跟随系统");
    private void ThemeLight_Click(object sender, RoutedEventArgs e) => ApplyTheme(ElementTheme.Light, "浅色");
    private void ThemeDark_Click(object sender, RoutedEventArgs e) => ApplyTheme(ElementTheme.Dark, "深色");

    /// <summary>
    /// Applies the theme to the root grid and title bar, then saves it. The saved value is derived
    /// from the label text, so callers must pass exactly these labels; any other label saves
    /// system.
    /// </summary>
    private void ApplyTheme(ElementTheme theme, string label)
    {
        RootGrid.RequestedTheme = theme;
        ThemeLabel.Text = label;
        ApplyTitleBarTheme(theme);
        SaveTheme(label == "深色" ? "dark" : label == "浅色" ? "light" : "system");
    }

    /// <summary>
    /// Dark and light set explicit title bar and caption button colours, hover states included. The
    /// default theme sets them all to null so the system colours return. Exceptions are swallowed
    /// so a title bar failure never stops the theme change.
    /// </summary>
    private void ApplyTitleBarTheme(ElementTheme theme)
    {
        try
        {
            var titleBar = AppWindow.TitleBar;
            if (theme == ElementTheme.Dark)
            {
                titleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 32, 32, 32);
                titleBar.ForegroundColor = Colors.White;
                titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 32, 32, 32);
                titleBar.ButtonForegroundColor = Colors.White;
                titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 58, 58, 58);
                titleBar.ButtonHoverForegroundColor = Colors.White;
            }
            else if (theme == ElementTheme.Light)
            {
                titleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 243, 243, 243);
                titleBar.ForegroundColor = Colors.Black;
                titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 243, 243, 243);
                titleBar.ButtonForegroundColor = Colors.Black;
                titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 229, 229, 229);
                titleBar.ButtonHoverForegroundColor = Colors.Black;
            }
            else
            {
                titleBar.BackgroundColor = null;
                titleBar.ForegroundColor = null;
                titleBar.ButtonBackgroundColor = null;
                titleBar.ButtonForegroundColor = null;
                titleBar.ButtonHoverBackgroundColor = null;
                titleBar.ButtonHoverForegroundColor = null;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the saved theme, trimmed and lower-cased, and applies it through ApplyTheme, which
    /// also writes the value back. A missing file, unknown text or an IO error gives the system
    /// theme. The matching radio item is checked so the menu agrees with the applied theme.
    /// </summary>
    private void ApplySavedTheme()
    {
        var theme = "system";
        try
        {
            if (File.Exists(ThemeStatePath))
                theme = File.ReadAllText(ThemeStatePath).Trim().ToLowerInvariant();
        }
        catch (IOException) { }

        switch (theme)
        {
            case "dark":
                ThemeDark.IsChecked = true;
                ApplyTheme(ElementTheme.Dark, "深色");
                break;
            case "light":
                ThemeLight.IsChecked = true;
                ApplyTheme(ElementTheme.Light, "浅色");
                break;
            default:
                ThemeSystem.IsChecked = true;
                ApplyTheme(ElementTheme.Default, "跟随系统");
                break;
        }
    }

    /// <summary>
    /// Creates the WebBlocker folder if needed. IO and permission errors are ignored, in which case
    /// the theme is simply not remembered.
    /// </summary>
    private static void SaveTheme(string value)
    {
        try
        {
            var directory = Path.GetDirectoryName(ThemeStatePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(ThemeStatePath, value);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Writes the current UTC time in the round-trip ISO 8601 format. Any failure is ignored so the
    /// repeating timer keeps running.
    /// </summary>
    private void WriteHeartbeat()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HeartbeatPath)!);
            File.WriteAllText(HeartbeatPath, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Sets the switch from the state file with the ready flag lowered, so the Toggled handler
    /// returns early instead of prompting or rewriting the file.
    /// </summary>
    private void LoadManagementState()
    {
        var enabled = false;
        try
        {
            if (File.Exists(ManagementStatePath))
                enabled = string.Equals(File.ReadAllText(ManagementStatePath).Trim(), "enabled", StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { }

        _managementSwitchReady = false;
        ManagementSwitch.IsOn = enabled;
        _managementSwitchReady = true;
    }

    /// <summary>
    /// Turning management off asks for confirmation, with Cancel as the default. If declined, the
    /// switch is set back on under the guard flag so this handler is not re-entered. Turning it on
    /// needs no confirmation, and the accepted state is written to the state file as enabled or
    /// disabled.
    /// </summary>
    private async void ManagementSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_managementSwitchReady)
            return;
        if (!ManagementSwitch.IsOn)
        {
            var dialog = new ContentDialog
            {
                Title = "暂停管理",
                Content = "暂停后，被控端将停止本地拦截。确定要暂停管理吗？",
                PrimaryButtonText = "暂停",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                _managementSwitchReady = false;
                ManagementSwitch.IsOn = true;
                _managementSwitchReady = true;
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ManagementStatePath)!);
            File.WriteAllText(ManagementStatePath, ManagementSwitch.IsOn ? "enabled" : "disabled");
            SetInfoBar(InfoBarSeverity.Success,
                ManagementSwitch.IsOn ? "管理已启用，被控端将在数秒内开始拦截。" : "管理已暂停，被控端将在数秒内停止拦截。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"写入管理状态失败：{ex.Message}");
        }
    }

    private void ManagedBrowse_Click(object sender, RoutedEventArgs e)
    {
        var portFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker", "agent.port");
        if (!File.Exists(portFile) || !int.TryParse(File.ReadAllText(portFile).Trim(), out var port) || port <= 0)
        {
            SetInfoBar(InfoBarSeverity.Warning, "未检测到被控端代理。请先启动被控端，并确认「启用管理」已打开。");
            return;
        }

        var edge = FindEdge();
        if (edge is null)
        {
            SetInfoBar(InfoBarSeverity.Error, "未找到 Microsoft Edge，无法打开受管浏览。");
            return;
        }

        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker", "managed-browser");
        Directory.CreateDirectory(profile);
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = edge,
                Arguments = $"--proxy-server=http://127.0.0.1:{port} --user-data-dir=\"{profile}\" --disable-quic --window-size=1200,900 --new-window http://example.com/",
                UseShellExecute = false,
            });
            SetInfoBar(InfoBarSeverity.Success, $"已用受管代理打开浏览器（端口 {port}）。访问未授权网站应显示拦截页。");
        }
        catch (Exception ex)
        {
            SetInfoBar(InfoBarSeverity.Error, $"打开受管浏览失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Checks the Program Files (x86) location first, then Program Files, and returns null if
    /// neither holds msedge.exe.
    /// </summary>
    private static string? FindEdge()
    {
        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    private void RefreshRequests_Click(object sender, RoutedEventArgs e) => RefreshRequests();

    /// <summary>
    /// Reads access requests from a JSON Lines file with one object per line. Blank lines are
    /// skipped, a leading byte order mark on a line is removed, and a line that fails to parse as
    /// JSON is dropped without stopping the rest. Missing string fields become empty. Status always
    /// starts as pending, because approval only changes the row in memory.
    /// </summary>
    private void RefreshRequests()
    {
        var requestFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WebBlocker",
            "access-requests.jsonl");
        var requests = new List<AdminAccessRequest>();
        if (File.Exists(requestFile))
        {
            foreach (var line in File.ReadAllLines(requestFile))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                try
                {
                    using var document = JsonDocument.Parse(line.TrimStart('\uFEFF'));
                    var root = document.RootElement;
                    // TryGetDateTime accepts ISO 8601 text. A missing or unparseable value falls
                    // back to the current local time, and the result is shown in local time as
                    // MM-dd HH:mm.
                    var time = root.TryGetProperty("createdAtUtc", out var created) && created.TryGetDateTime(out var parsed)
                        ? parsed.ToLocalTime()
                        : DateTime.Now;
                    requests.Add(new AdminAccessRequest
                    {
                        Id = root.TryGetProperty("id", out var id) ? id.GetString() : "",
                        Url = root.TryGetProperty("url", out var url) ? url.GetString() : "",
                        Host = root.TryGetProperty("host", out var host) ? host.GetString() : "",
                        Reason = root.TryGetProperty("reason", out var reason) ? reason.GetString() : "",
                        TimeText = time.ToString("MM-dd HH:mm"),
                        StatusText = "待处理",
                    });
                }
                catch (JsonException) { }
            }
        }
        RequestsList.ItemsSource = requests;
        RequestsHint.Text = requests.Count == 0
            ? "暂无申请。拦截页提交后会保存在这里。"
            : $"共 {requests.Count} 条申请；批准后会将域名加入当前策略。";
    }

    /// <summary>
    /// Adds the request's host as an enabled exact-domain rule without subdomains and saves the
    /// whole policy at once, so any other unsaved edits in _policy are saved with it. An existing
    /// rule with the same domain, ignoring case and regardless of its subdomain or enabled flags,
    /// counts as already present.
    /// </summary>
    private async void ApproveRequest_Click(object sender, RoutedEventArgs e)
    {
        if (RequestsList.SelectedItem is not AdminAccessRequest request || string.IsNullOrWhiteSpace(request.Host))
        {
            SetInfoBar(InfoBarSeverity.Warning, "请先选择一条带域名的申请。");
            return;
        }
        if (_policy.Rules.Any(rule => string.Equals(rule.Domain, request.Host, StringComparison.OrdinalIgnoreCase)))
        {
            request.StatusText = "已在规则中";
            SetInfoBar(InfoBarSeverity.Informational, $"{request.Host} 已在当前规则中。");
            return;
        }
        _policy.Rules.Add(new AdminRule { Domain = request.Host, IncludeSubdomains = false, Enabled = true });
        try
        {
            await _client.SavePolicyAsync(_policy);
            request.StatusText = "已允许";
            RefreshRuleList();
            SetInfoBar(InfoBarSeverity.Success, $"已允许 {request.Host}，策略已保存并即时生效。");
        }
        catch (Exception ex)
        {
            // The new rule was appended, so removing the last element undoes exactly that addition
            // when the save fails.
            _policy.Rules.RemoveAt(_policy.Rules.Count - 1);
            SetInfoBar(InfoBarSeverity.Error, $"保存失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Sets the severity and message, reopens the bar (the user may have closed it) and restarts
    /// the five-second hide timer.
    /// </summary>
    private void SetInfoBar(InfoBarSeverity severity, string message)
    {
        StatusBar.Severity = severity;
        StatusBar.Message = message;
        StatusBar.IsOpen = true;
        _infoBarTimer.Stop();
        _infoBarTimer.Start();
    }
}
