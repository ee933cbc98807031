/*
 * Shows small notification windows that sit above the taskbar, never take focus, and close
 * themselves when their timer runs out. Show builds a Toast, adds it to the shared Open list,
 * shows it and then starts its timer. Place positions a toast by adding up the heights of the
 * toasts before it in Open, so the list order is the stacking order from the bottom up. When a
 * toast closes, it stops its timer, leaves Open and makes the others re-place themselves so the
 * gap closes. A fifth toast first closes the oldest one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// The "wait, why did that move?" notification. Stacks above the taskbar, expires, and never takes focus: a permission prompt
/// has to appear without interrupting whatever you were typing.
/// </summary>
public sealed class Toast : Window
{
    /// <summary>
    /// Every toast shown and not yet closed, oldest first; Place depends on this order.
    /// </summary>
    private static readonly List<Toast> Open = [];
    private readonly DispatcherTimer _timer = new();

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    /// <summary>
    /// NOACTIVATE keeps a click from activating the window, and TOOLWINDOW keeps it out of Alt+Tab.
    /// </summary>
    private const int GwlExStyle = -20, WsExNoActivate = 0x08000000, WsExToolWindow = 0x00000080;

    private Toast(string title, string text, (string Label, System.Action Do)[] buttons, System.Action? clicked, int seconds)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Stops showing the window from taking focus; the extended style set at SourceInitialized
        // covers clicks.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Height follows the content, so Place can only read ActualHeight once layout has run.
        SizeToContent = SizeToContent.Height;
        Width = 380;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        var head = new DockPanel();
        var x = Kit.Glyph("\uE8BB", 9, Kit.Dim); x.Padding = new(8, 4, 2, 4); x.Cursor = Cursors.Hand;
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        var app = Kit.T("Valet", 11.5, Kit.Accent, true); app.Margin = new(0, 0, 8, 0);
        head.Children.Add(app);

        var body = Kit.Stack(6, head, Kit.T(title, 13.5, Kit.Fg, true, true), Kit.T(text, 12.5, Kit.Dim, false, true));
        if (buttons.Length > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
            for (var i = 0; i < buttons.Length; i++)
            {
                var (label, act) = buttons[i];
                // The first button is drawn as the main one and the rest as ghosts; each closes
                // the toast before running its action.
                FrameworkElement b = i == 0 ? Kit.Btn(label, () => { Close(); act(); }) : Ux.Ghost(label, () => { Close(); act(); });
                b.Margin = new(0, 0, 8, 0);
                row.Children.Add(b);
            }
            body.Children.Add(row);
        }

        var card = new Border { Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(10),
            Padding = new(16, 12, 14, 14), Margin = new(10),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.35 }, Child = body };
        Content = card;

        // Clicking the card closes it and does what it was about.
        if (clicked != null) { Cursor = Cursors.Hand; MouseLeftButtonUp += (_, _) => { Close(); clicked(); }; }

        // The native handle only exists from SourceInitialized, which comes before the window
        // first appears.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };
        Loaded += (_, _) => Place();
        // Iterates a copy because Close removes toasts from Open.
        Closed += (_, _) => { _timer.Stop(); Open.Remove(this); foreach (var o in Open.ToList()) o.Place(); };

        _timer.Interval = System.TimeSpan.FromSeconds(seconds);
        _timer.Tick += (_, _) => Close();
        MouseEnter += (_, _) => _timer.Stop();   // hovering is reading; don't rush it
        // Restarting counts the full interval again from zero.
        MouseLeave += (_, _) => _timer.Start();
    }

    /// <summary>Toasts stack upwards from the taskbar, each one on top of the last.</summary>
    private void Place()
    {
        var work = SystemParameters.WorkArea;
        // Worked example: with work.Bottom 1040 and a first toast 120 high, y = 1034 and Top =
        // 914. The next toast subtracts 120 first, so it sits directly above.
        var y = work.Bottom - 6;
        foreach (var other in Open)
        {
            if (ReferenceEquals(other, this)) break;
            y -= other.ActualHeight;
        }
        Left = work.Right - Width - 6;
        Top = y - ActualHeight;
    }

    public static void Show(string title, string text, (string Label, System.Action Do)[]? buttons = null, System.Action? clicked = null, int seconds = 12)
    {
        try
        {
            // Closing removes it from Open, which brings the count back under four.
            if (Open.Count >= 4) Open[0].Close();   // a pile of them is a screen of them; the oldest has had a fair look
            // No buttons becomes an empty array, so the constructor adds no button row.
            var t = new Toast(title, text, buttons ?? [], clicked, seconds);
            Open.Add(t);
            t.Show();
            // The countdown starts only after the window is shown.
            t._timer.Start();
        }
        catch (System.Exception ex) { Log.Write("Toast: " + ex.Message); }
    }

    /// <summary>
    /// Iterates a copy because each Close removes itself from Open.
    /// </summary>
    public static void CloseAll() { foreach (var t in Open.ToList()) t.Close(); }
    public static int Count => Open.Count;
}
