/*
 * Settings page for theme, starting at sign-in, notifications, safety limits and rule import and
 * export. Shown copies stored settings into the controls with _loading set. Later edits go through
 * SaveSettings, which loads fresh settings, overwrites only this page's fields, saves and calls
 * App.Reload. Start at sign-in is not part of the settings; it is a value under the current user's
 * Run registry key, read by Autostart and written by SetAutostart. ExportRules is static so other
 * windows can call it without this page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Valet.Core;

namespace Valet.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Windows runs the command stored under each value of this per-user key when the user signs
    /// in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    CheckBox _autostart = null!, _toasts = null!, _weekly = null!;
    TextBox _limit = null!, _sweep = null!;
    TextBlock _note = null!;
    StackPanel _themes = null!;
    /// <summary>
    /// Set only while Shown fills the controls; SaveSettings returns at once while it is true.
    /// </summary>
    bool _loading;

    public override string Title => "Settings";

    public SettingsPage()
    {
        _autostart = Kit.Check("Start Valet when I sign in to Windows (in the notification area)");
        _toasts = Kit.Check("Show a notification when a rule has a \"show a notification\" action");
        _weekly = Kit.Check("Show the weekly summary on Monday");
        _limit = Ux.Input("", 70);
        _sweep = Ux.Input("", 70);
        _note = Kit.T("", 12.5, Kit.Good, italic: true);
        _themes = new StackPanel { Orientation = Orientation.Horizontal };
        _note.Visibility = Visibility.Collapsed;

        // Check boxes save on click, and the number boxes save when they lose focus.
        _toasts.Click += (_, _) => SaveSettings();
        _weekly.Click += (_, _) => SaveSettings();
        _limit.LostFocus += (_, _) => SaveSettings();
        _sweep.LostFocus += (_, _) => SaveSettings();
        // Writes the registry straight away instead of going through SaveSettings.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Running",
                Kit.Stack(12,
                    _autostart,
                    Kit.T("Valet needs no administrator rights and runs no Windows service. " +
                          "Closing its window leaves it at work in the notification area; Exit in the icon's menu stops it.",
                        12.5, Kit.Dim, italic: true),
                    _toasts, _weekly)),
            Kit.Titled("Safety",
                Kit.Stack(12,
                    Kit.Line_(8, "Pause a rule and ask when it is about to act on more than", _limit, "files at once"),
                    Kit.Line_(8, "Look over the watched folders every", _sweep, "minutes, for rules that depend on age and for anything missed"),
                    Kit.T("These cannot be changed: Valet never deletes anything for good (delete always means the Recycle Bin), never overwrites a " +
                          "file, never touches a file that is still arriving or in use, and refuses to watch or file into Windows, Program Files, " +
                          "ProgramData, AppData, the root of the system drive or a whole user profile.", 12.5, Kit.Dim, italic: true))),
            Kit.Titled("Rules as a file",
                Kit.Stack(12,
                    Kit.T("Export all your folders' rules to a file, to back them up or use them on another PC. Imported rules arrive in " +
                          "ask-first mode, and a folder that comes with them is not watched until you switch it on.", 12.5, Kit.Dim, italic: true),
                    Kit.Line_(10, Kit.Btn("Export rules…", Export), Ux.Ghost("Import rules…", Import)),
                    _note)),
            Kit.Titled("About", Kit.Stack(8,
                Kit.T("Valet " + Licensing.Version, 13.5, bold: true),
                Kit.T("Valet talks to nothing on the network except the Mintmark store, to check the licence and look for a new version. File names and contents never leave this PC.", 12.5, Kit.Dim, italic: true),
                Kit.Line_(18, Kit.Link("Open the data folder", () => Kit.Open(Paths.DataDir)),
                          Kit.Link("Licences of the libraries Valet uses", () => Kit.Open(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"))))))
        );
    }

    public override void Shown()
    {
        _loading = true;
        var s = App.Data.LoadSettings();
        _toasts.IsChecked = s.Toasts;
        _weekly.IsChecked = s.WeeklyToast;
        _limit.Text = s.RunawayLimit.ToString();
        _sweep.Text = s.SweepMinutes.ToString();
        // Read from the registry, so a value removed outside Valet shows as unchecked.
        _autostart.IsChecked = Autostart;
        _themes.Children.Clear();
        var themes = new[] { "system", "light", "dark" };
        // Rebuilt on each Shown so the pills match the stored theme. An unknown theme gives
        // IndexOf -1, and Math.Max turns that into 0, "Follow Windows".
        _themes.Children.Add(Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
            Math.Max(0, Array.IndexOf(themes, s.Theme)),
            v => { var st = App.Data.LoadSettings(); st.Theme = themes[v]; App.Data.SaveSettings(st); App.ThemeChanged(); }));
        _note.Visibility = Visibility.Collapsed;
        _loading = false;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Watch : Kit.Good;
        _note.Visibility = Visibility.Visible;
    }

    void Export()
    {
        // A null result means the dialog was cancelled, and no note is shown.
        if (ExportRules(Window.GetWindow(this)) is { } said) Say(said.Text, said.Problem);
    }

    /// <summary>Asks where, writes every folder's rules there, and says how it went. The locked window exports with it too.</summary>
    internal static (string Text, bool Problem)? ExportRules(Window? owner)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Export rules",
            FileName = $"Valet rules {DateTime.Now:yyyy-MM-dd}",
            DefaultExt = ".valetrules",
            Filter = "Valet rules|*.valetrules",
        };
        if (dlg.ShowDialog(owner) != true) return null;
        try
        {
            // Only I/O and access errors become a problem message; any other exception propagates
            // to the caller.
            var n = RuleFile.Export(App.Data.Folders(), dlg.FileName);
            return (Fmt.Count(n, "rule", "rules") + " saved to " + dlg.FileName + ".", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ("Could not save there: " + ex.Message, true); }
    }

    void Import()
    {
        // Import does nothing at all unless Licensing.Full is true.
        if (!Licensing.Full) return;
        var dlg = new OpenFileDialog { Title = "Import rules", Filter = "Valet rules|*.valetrules|All files|*.*" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var r = RuleFile.Import(App.Data, dlg.FileName, 0L);
            App.Reload();
            // The summary lists at most 12 refused items, one per line, and turns to the warning
            // colour if anything was refused.
            Say(r.Summary + (r.Refused.Count > 0 ? "\n" + string.Join("\n", r.Refused.Take(12)) : ""), r.Refused.Count > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Could not read that file: " + ex.Message, true); }
    }

    /// <summary>
    /// The process path is quoted so a path with spaces still runs, followed by --tray.
    /// </summary>
    static string Command => "\"" + Environment.ProcessPath + "\" --tray";

    static bool Autostart
    {
        // True only when a string value named Valet exists; any registry failure reads as off.
        get { try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("Valet") is string; } catch { return false; } }
    }

    static void SetAutostart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // Passing false to DeleteValue avoids an exception when the value is already missing.
            // Failures are only logged, so the check box can disagree with the registry until the
            // next Shown.
            if (on) k.SetValue("Valet", Command); else k.DeleteValue("Valet", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// <summary>Run once, on the first start: start with Windows is on by default.</summary>
    public static void AutostartFirstRun()
    {
        var s = App.Data.LoadSettings();
        // FirstRunDone is saved before the registry write, so this runs once even if that write
        // fails. Autostart is skipped when Paths.Overridden is true.
        if (s.FirstRunDone) return;
        s.FirstRunDone = true;
        App.Data.SaveSettings(s);
        if (!Paths.Overridden) SetAutostart(true);
    }

    void SaveSettings()
    {
        if (_loading) return;
        // Loads fresh settings so fields this page does not show, such as Theme and FirstRunDone,
        // keep their stored values.
        var s = App.Data.LoadSettings();
        s.Toasts = _toasts.IsChecked == true;
        s.WeeklyToast = _weekly.IsChecked == true;
        // Each box is read through Ux.Int with the stored value and the range 1 to 100,000 for the
        // limit and 1 to 240 minutes for the sweep.
        s.RunawayLimit = Ux.Int(_limit, s.RunawayLimit, 1, 100_000);
        s.SweepMinutes = Ux.Int(_sweep, s.SweepMinutes, 1, 240);
        App.Data.SaveSettings(s);
        App.Reload();
    }
}
