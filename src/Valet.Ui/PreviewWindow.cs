/*
 * Shows what a survey of files would do without doing it, then lets the person run exactly that.
 * When the window loads, Look runs the survey off the window's thread and hands the reports to
 * Fill, which writes the summary and one row per file. Fill also keeps every Act item in _acts.
 * Run gives those items to the engine, shows the outcome in the _done panel through Said, then
 * calls Look again so the list shows what is left. _busy is set while a survey or a run is under
 * way.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// What Valet would do with each file right now, without doing it: every file the survey finds, with what
/// would happen to it and the files held for review marked. A click on a file shows its details. "Run now"
/// does exactly what is listed, says what was done and what was left and why, then looks again.
/// </summary>
public sealed class PreviewWindow : Dialog
{
    /// <summary>
    /// Called on a pool thread each time Look runs, so it must not touch any control.
    /// </summary>
    private readonly Func<List<FileReport>> _survey;
    private readonly TextBlock _summary = Kit.T("", 13, Kit.Fg);
    private readonly StackPanel _done = new() { Visibility = Visibility.Collapsed };
    private readonly StackPanel _rows = new();
    private readonly Button? _run;
    /// <summary>
    /// The Act items from the last survey, across all files; empty until the first Fill, so Run
    /// does nothing before then.
    /// </summary>
    private List<PlanItem> _acts = new();
    private bool _busy;

    public PreviewWindow(string title, string note, Func<List<FileReport>> survey, bool canRun = true)
        : base(title, 900, 640)
    {
        _survey = survey;
        Add(Kit.T(note, 12.5, Kit.Dim), 0);
        Add(_summary, 14);
        Add(_done, 10);
        Add(_rows, 10);
        AddCancel("Close");
        if (canRun)
        {
            _run = AddButton("Run now", Run);
            // Enter does not run it: running is a decision, not a keystroke.
            _run.IsDefault = false;
            // Stays off until a survey finds at least one thing to do.
            _run.IsEnabled = false;
        }
        Loaded += (_, _) => Look();
    }

    // The survey reads every file and may take a while: it runs off the window's thread.
    private async void Look()
    {
        _busy = true;
        if (_run != null) _run.IsEnabled = false;
        _summary.Text = "Looking at the files…";
        List<FileReport> reports;
        try { reports = await Task.Run(_survey); }
        catch (Exception e)
        {
            Log.Write("Preview: " + e);
            _summary.Text = "The files could not be looked at: " + e.Message;
            // The Run button is left disabled here, so an _acts list from an earlier survey cannot
            // be run after a failed one.
            _busy = false;
            return;
        }
        _busy = false;
        Fill(reports);
    }

    private void Fill(List<FileReport> reports)
    {
        // A file with two Act items and another with none give two items here, but an acting count
        // of one.
        _acts = reports.SelectMany(r => r.Items).Where(i => i.Verdict == PlanItem.Act).ToList();
        int acting = reports.Count(r => r.Items.Any(i => i.Verdict == PlanItem.Act));
        int held = reports.Count(r => r.Review);
        _summary.Text = reports.Count == 0 ? "There are no files here."
            : $"{Fmt.Count(reports.Count, "file", "files")}, {acting:N0} of which would be handled now" +
              (held > 0 ? $"; {held:N0} held for review" : "") + ".";
        if (_run != null) _run.IsEnabled = _acts.Count > 0;

        _rows.Children.Clear();
        foreach (var r in reports)
        {
            bool acts = r.Items.Any(i => i.Verdict == PlanItem.Act);
            var line = new DockPanel();
            // The tag is added first because a DockPanel's last child fills the room left over,
            // and the name and verdict must be that child.
            if (r.Review)
            {
                var tag = Kit.Tag("Held for review", Kit.Accent);
                tag.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(tag, Dock.Right);
                line.Children.Add(tag);
            }
            line.Children.Add(Kit.Stack(2,
                Kit.T(r.Facts.Name, 13, Kit.Fg, bold: true),
                Kit.T(r.Verdict, 12.5, acts ? Kit.Good : r.Items.Any(i => i.Verdict == PlanItem.Problem) ? Kit.Watch : Kit.Dim)));
            var row = Flow.Row(line);
            row.BorderBrush = Kit.Line;
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.CornerRadius = new CornerRadius(0);
            row.Cursor = Cursors.Hand;
            row.ToolTip = r.Facts.Path;
            // Each handler captures its own report, so a click opens that file's details.
            row.MouseLeftButtonUp += (_, e) => { e.Handled = true; new FileDetails(r).ShowDialog(); };
            _rows.Children.Add(row);
        }
    }

    private async void Run()
    {
        // Guards against a second press while a run or survey is still going.
        if (_busy || _acts.Count == 0) return;
        _busy = true;
        _run!.IsEnabled = false;
        _summary.Text = "Doing it…";
        // Look assigns a new list to _acts rather than changing this one, so the run keeps the
        // items it started with.
        var items = _acts;
        RunReport report;
        try { report = await Task.Run(() => App.Engine.Run(items)); }
        catch (Exception e)
        {
            Log.Write("Run now: " + e);
            _busy = false;
            Said(Kit.T("Something went wrong: " + e.Message, 13, Kit.Bad));
            // Looks again even after a failure, since some files may already have been handled.
            Look();
            return;
        }
        _busy = false;

        string done = report.Acted == 0 && report.Left.Count == 0 ? "Nothing was done."
            : Fmt.Count(report.Acted, "file was handled", "files were handled") +
              (report.Left.Count > 0 ? $"; {report.Left.Count:N0} left as they are:" : ".");
        Said(Kit.T(done, 13, report.Left.Count > 0 ? Kit.Watch : Kit.Good, bold: true));
        if (report.Left.Count > 0)
        {
            var left = new Table(("File", 2, false), ("Why", 3, false));
            left.SetRows(report.Left.Select(l => new[] { Path.GetFileName(l.Path), l.Reason }).ToList(), null, "");
            _done.Children.Add(new ScrollViewer { Content = left, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        // The result stays in view because Look never touches _done.
        Look();
    }

    private void Said(UIElement first)
    {
        // Clears the previous run's message and table before the new one is shown.
        _done.Children.Clear();
        _done.Children.Add(first);
        _done.Visibility = Visibility.Visible;
    }
}
