using Microsoft.UI.Xaml;

namespace ZalvoTo.Modern.Administrator;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var startup = new Window
        {
            Title = "ZalvoTo 网界卫士 · Modern 管理端",
            Content = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "正在载入 Modern 管理端…",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        _window = startup;
        startup.Activate();

        var timer = startup.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            try
            {
                var window = new MainWindow();
                _window = window;
                window.Activate();
                startup.Close();
            }
            catch (Exception ex)
            {
                var fallback = new Window
                {
                    Title = "Modern 管理端启动失败",
                    Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
                    {
                        Padding = new Thickness(16),
                        Content = new Microsoft.UI.Xaml.Controls.TextBlock
                        {
                            Text = ex.ToString(),
                            TextWrapping = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true
                        }
                    }
                };
                _window = fallback;
                fallback.Activate();
            }
        };
        timer.Start();
    }
}
