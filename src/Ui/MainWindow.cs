using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lifeboat.Ui;

/// <summary>The six pages, with a column of pills to switch between them. The page shown gets
/// Shown() when it comes into view and Tick() about once a second.</summary>
public sealed class MainWindow : Window
{
    private readonly PageBase[] _pages = [new DashboardPage(), new ServersPage(), new HistoryPage(), new RestorePage(), new SettingsPage(), new LicencePage()];
    private readonly StackPanel _nav;
    private readonly TextBlock _title = Kit.T("", 24, bold: true);
    private readonly ContentControl _shown = new();
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private PageBase _page;

    public MainWindow()
    {
        Title = "Lifeboat";
        Width = 1100;
        Height = 760;
        MinWidth = 760;
        MinHeight = 480;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        UseLayoutRounding = true;

        _nav = Kit.Pills(_pages.Select((p, n) => (p.Title, n)).ToArray(), 0, n => Show(_pages[n]));
        _nav.Orientation = Orientation.Vertical;
        foreach (RadioButton b in _nav.Children)
        {
            b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
        }
        var side = new Border
        {
            Width = 200, Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(16, 20, 16, 20), Child = Kit.Stack(18, Kit.T("Lifeboat", 20, bold: true), _nav)
        };
        _scroll.Content = new Border { Padding = new Thickness(28, 22, 28, 28), Child = Kit.Stack(18, _title, _shown) };
        var all = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        all.Children.Add(side);
        all.Children.Add(_scroll);
        Content = all;

        _page = _pages[0];
        Show(_page);
        // Back from the tray, the page is brought up to date; hidden, it does not tick.
        IsVisibleChanged += (_, _) => { if (IsVisible) _page.Shown(); };
        _ = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => { if (IsVisible) _page.Tick(); }, Dispatcher);
    }

    private void Show(PageBase p)
    {
        // Checking the page's pill comes back here through its Checked event.
        var pill = (RadioButton)_nav.Children[Array.IndexOf(_pages, p)];
        if (pill.IsChecked != true) { pill.IsChecked = true; return; }
        _page = p;
        _title.Text = p.Title;
        _shown.Content = p;
        _scroll.ScrollToTop();
        p.Shown();
    }

    /// <summary>History, for one server.</summary>
    public void OpenHistory(string serverId)
    {
        var history = (HistoryPage)_pages[2];
        history.Choose(serverId);
        Show(history);
    }
}
