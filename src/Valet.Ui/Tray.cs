using System.Windows.Forms;
using Valet.Core;

namespace Valet.Ui;

/// <summary>The icon in the notification area: today's count or a "?" on it, greyed when Valet is not at work, and its menu.</summary>
public sealed class Tray : IDisposable
{
    readonly NotifyIcon _icon = new() { Text = "Valet" };
    readonly TrayIcons _icons = new();
    readonly ToolStripMenuItem _pause = new();

    public Tray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Valet", null, (_, _) => App.ShowWindow());
        menu.Items.Add("Run now", null, (_, _) => App.Engine.SweepNow());
        menu.Items.Add(_pause);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => App.Quit());
        // The pause item says what it will do, so it is worded when the menu opens.
        menu.Opening += (_, _) => _pause.Text = App.Engine.Paused ? "Resume" : "Pause for an hour";
        _pause.Click += (_, _) =>
        {
            if (App.Engine.Paused) App.Engine.Resume();
            else App.Engine.Pause(DateTime.UtcNow.AddHours(1));
        };
        _icon.ContextMenuStrip = menu;
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) App.ShowWindow(); };
        Update();
        _icon.Visible = true;
    }

    public void Update()
    {
        var e = App.Engine;
        var state = !Licensing.Full || !e.Folders.Any(f => f.Enabled) ? TrayIcons.Off
            : e.Paused ? TrayIcons.Paused : TrayIcons.Working;
        _icon.Icon = _icons.Get(state, App.Today, App.Data.PendingCount() > 0);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _icons.Dispose();
    }
}
