using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// The start: one copy per data folder, the engine, the notifications, the tray icon, the window, and the command
/// line, whether it was given to this copy or handed over by a later start.
/// </summary>
public sealed class App : Application
{
    public static Db Data { get; private set; } = null!;
    public static Engine Engine { get; private set; } = null!;

    /// <summary>What the pages are handed; a new version tells them something changed.</summary>
    public static LiveData Live { get; private set; } = new();

    static Mutex? _one;
    static Tray _tray = null!;
    static MainWindow? _window;

    // The mutex lives in the session, a pipe in the whole machine: the session keeps two people's copies apart.
    static string PipeName => Paths.Kernel("Commands").Replace('\\', '.') + "." + Process.GetCurrentProcess().SessionId;

    [STAThread]
    public static void Main(string[] args)
    {
        Paths.Init(args);
        // Held until this copy ends; a later start that cannot own it hands its command line over and leaves.
        _one = new Mutex(true, Paths.Kernel("Running"), out var first);
        if (!first) { HandOver(args); return; }
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => Begin(args);
        app.Run();
    }

    static void HandOver(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The first copy may still be starting, so give its pipe a moment to appear.
            pipe.Connect(5000);
            using var w = new StreamWriter(pipe);
            w.Write(string.Join("\n", args));
        }
        catch (Exception e) when (e is IOException or TimeoutException) { Log.Write("Could not reach the running copy: " + e.Message); }
    }

    static void Begin(string[] args)
    {
        Data = new Db();
        ThemeChanged();
        Engine = new Engine(Data) { Allowed = () => Licensing.Full };
        Engine.Exec.Toast += (title, text) => OnUi(() => { if (Engine.Cfg.Toasts) Toast.Show(title, text, clicked: ShowWindow); });
        Engine.Asked += made => OnUi(() => Ask(made));
        Engine.Changed += () => OnUi(Bump);
        // A licence that comes back takes effect now rather than at the engine's next look.
        Licensing.Changed += Engine.Wake;
        Engine.Start();
        SettingsPage.AutostartFirstRun();
        _tray = new Tray();
        // Midnight empties the badge and Monday brings the summary, with nobody touching anything.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        clock.Tick += (_, _) => { _tray.Update(); Weekly(); };
        clock.Start();
        Weekly();
        _ = Listen();
        Command(args);
    }

    static void OnUi(Action act) => Current.Dispatcher.BeginInvoke(act);

    /// <summary>Takes the command lines of later starts, one at a time, for as long as this copy runs.</summary>
    static async Task Listen()
    {
        while (true)
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var r = new StreamReader(pipe);
                Command((await r.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (IOException e) { Log.Write("Command line from another start: " + e.Message); await Task.Delay(5000); }
    }

    /// <summary>Does what a command line asks. A plain start (nothing but --data) opens the window; a switch does its job without it.</summary>
    static async void Command(string[] args)
    {
        string? After(string flag) => Array.IndexOf(args, flag) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (args.Contains("--quit")) { Quit(); return; }
        if (args.Contains("--resume")) Engine.Resume();
        if (After("--pause") is { } n && int.TryParse(n, out var minutes) && minutes > 0) Engine.Pause(DateTime.UtcNow.AddMinutes(minutes));
        if (args.Contains("--run-now")) Engine.SweepNow();
        if (args.All(a => !a.StartsWith("--") || a == "--data")) ShowWindow();
        if (After("--activate") is { } key)
        {
            var r = await Licensing.Client.ActivateAsync(key);
            Licensing.Set(r.Status);
            Log.Write("Activation from the command line: " + r.Message);
            Toast.Show(r.Success ? "Valet is activated" : "Valet is not activated", r.Message);
        }
    }

    public static void ShowWindow()
    {
        if (_window is null) Current.MainWindow = _window = new MainWindow();
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public static void Quit()
    {
        Engine.Dispose();
        _tray.Dispose();
        Data.Dispose();
        Current.Shutdown();
    }

    /// <summary>The installer replaces the program's files, which it cannot do while this copy runs.</summary>
    public static void QuitForUpdate() => Quit();

    /// <summary>Called after the folders, rules or settings change.</summary>
    public static void Reload()
    {
        Engine.Reload();
        Bump();
    }

    public static void Bump()
    {
        Live = new LiveData { Version = Live.Version + 1 };
        _tray.Update();
    }

    /// <summary>How many actions were taken since local midnight.</summary>
    public static long Today => Data.ActionsSince(Fmt.Ms(DateTime.Today.ToUniversalTime()));

    public static void ThemeChanged() => Kit.ApplyTheme(Data.LoadSettings().Theme);

    /// <summary>One notification per rule with new questions, answered from the notification itself.</summary>
    static void Ask(IReadOnlyList<Pending> made)
    {
        foreach (var g in made.GroupBy(p => (p.Kind, p.RuleId)))
        {
            var list = g.ToList();
            var name = Path.GetFileName(list[0].Path);
            if (g.Key.Kind == "runaway")
                Toast.Show($"“{list[0].RuleName}” is paused",
                    $"It was about to handle {Fmt.Count(list.Count, "file", "files")} at once.",
                    [("Go ahead", () => Answer(list, true)), ("Skip", () => Answer(list, false))], ShowWindow, 30);
            else
                Toast.Show($"“{list[0].RuleName}” asks first",
                    list.Count == 1 ? $"{name}: {list[0].Summary}" : $"{Fmt.Count(list.Count, "file", "files")}, such as {name}: {list[0].Summary}",
                    [("Apply", () => Answer(list, true)), ("Skip", () => Answer(list, false))], ShowWindow, 30);
        }
    }

    /// <summary>Apply or skip waiting proposals, and say which files were left and why.</summary>
    public static async void Answer(IReadOnlyList<Pending> pendings, bool apply)
    {
        try
        {
            if (!apply) Engine.SkipPending(pendings);
            else
            {
                var r = await Task.Run(() => Engine.ApplyPending(pendings));
                if (r.Left.Count > 0)
                    Toast.Show(Fmt.Count(r.Left.Count, "file was", "files were") + " left alone",
                        string.Join("\n", r.Left.Take(5).Select(l => Path.GetFileName(l.Path) + ": " + l.Reason)), clicked: ShowWindow);
            }
        }
        catch (Exception e) { Log.Write("Answer: " + e); }
        Bump();
    }

    /// <summary>On Monday, last week's numbers, once.</summary>
    static void Weekly()
    {
        var s = Data.LoadSettings();
        var monday = DateTime.Today;
        var week = monday.ToString("yyyy-MM-dd");
        if (monday.DayOfWeek != DayOfWeek.Monday || !s.WeeklyToast || s.LastWeekly == week) return;
        var (files, bytes, top, topFiles) = Data.Week(Fmt.Ms(monday.AddDays(-7).ToUniversalTime()), Fmt.Ms(monday.ToUniversalTime()));
        Toast.Show("Last week", files == 0 ? "Nothing was sorted."
            : Fmt.Count(files, "file", "files") + " sorted"
              + (bytes > 0 ? ", " + Fmt.Size(bytes) + " sent to the Recycle Bin" : "")
              + (top != "" ? $". The busiest rule was “{top}” ({Fmt.Count(topFiles, "file", "files")})." : "."),
            clicked: ShowWindow, seconds: 30);
        s.LastWeekly = week;
        Data.SaveSettings(s);
    }
}
