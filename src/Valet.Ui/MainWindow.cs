using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valet.Core;

namespace Valet.Ui;

/// <summary>The pages down the side and the one shown. Closing it leaves Valet at work in the notification area.</summary>
public sealed class MainWindow : Window
{
    readonly StackPanel _nav = new() { Width = 190, Margin = new(12, 20, 12, 12) };
    readonly ScrollViewer _body = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(28, 22, 28, 22) };
    readonly TextBlock _heading = Kit.T("", 22, bold: true);
    readonly Border _page = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    List<PageBase> _pages = [];
    PageBase? _shown;
    bool _full;

    public MainWindow()
    {
        Title = "Valet";
        Width = 1080;
        Height = 760;
        MinWidth = 760;
        MinHeight = 520;
        Background = Kit.Panel2;
        var root = new DockPanel();
        DockPanel.SetDock(_nav, Dock.Left);
        root.Children.Add(_nav);
        root.Children.Add(_body);
        _body.Content = Kit.Stack(16, _heading, _page);
        Content = root;

        Kit.Navigate = Go;
        // Locked and licensed are two different windows, so the pages are made again when the licence changes which it is.
        Licensing.Changed += () => { if (Licensing.Full != _full) Build(); };
        // The trial ends by the clock, with no event, so the timer looks too.
        _timer.Tick += (_, _) =>
        {
            if (Licensing.Full != _full) Build();
            else if (IsVisible) _shown?.Update(App.Live);
        };
        _timer.Start();
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        Build();
    }

    void Build()
    {
        _full = Licensing.Full;
        _pages = _full
            ? [new HomePage(), new FoldersPage(), new ActivityPage(locked: false), new SettingsPage(), new LicencePage(), new HelpPage()]
            : [new LicencePage(), new ActivityPage(locked: true)];
        _nav.Children.Clear();
        foreach (var p in _pages) _nav.Children.Add(Kit.Link(p.Title, () => Go(p.Title)));
        // Without a licence, rules can still be taken away.
        if (!_full) _nav.Children.Add(Kit.Link("Export rules…", Export));
        foreach (FrameworkElement link in _nav.Children) link.Margin = new(0, 0, 0, 14);
        Go(_pages[0].Title);
    }

    void Go(string title)
    {
        if (_pages.FirstOrDefault(p => p.Title == title) is not { } page) return;
        _shown = page;
        _heading.Text = title;
        _page.Child = page;
        page.Shown();
        page.Update(App.Live);
    }

    void Export()
    {
        if (SettingsPage.ExportRules(this) is { } said) Flow.Inform("Export rules", said.Text);
    }
}
