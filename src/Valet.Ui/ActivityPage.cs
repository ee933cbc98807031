/*
 * Shows the action log as a filterable list and lets the user undo single entries or everything
 * matching the filters. Refresh reads rule names and matching entries from App.Data and rebuilds
 * the rule picker only when those names change. It keeps up to 2,000 matches in _shown and paints
 * at most 300 of them as rows. UndoOne and UndoShown turn entries into undo chains, confirm with
 * the user and pass the list to Run, which works off the UI thread. Run and Update share _busy, so
 * a live-data push does not repaint in the middle of an undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valet.Core;

namespace Valet.Ui;

public sealed class ActivityPage : PageBase
{
    readonly TextBox _search = Ux.Input("", 260);
    /// <summary>
    /// In _kind the index matches KindOptions. In _rule, index 0 is "All rules" and index i stands
    /// for _rules[i - 1].
    /// </summary>
    Picker _kind = new(170), _rule = new(230);
    StackPanel _rows = new(), _periods = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim), _note = Kit.T("", 12.5, Kit.Good, italic: true);
    /// <summary>
    /// Rule names last loaded into the _rule picker; each Refresh compares against this list to
    /// decide whether the picker needs rebuilding.
    /// </summary>
    List<string> _rules = new();
    /// <summary>
    /// Index of the selected period pill: 0 today, 1 seven days, 2 thirty days, 3 all time. The
    /// page starts on seven days.
    /// </summary>
    int _period = 1;
    /// <summary>
    /// Entries from the last search. UndoShown works from this list, so it covers every match and
    /// not only the 300 painted rows.
    /// </summary>
    List<LogEntry> _shown = new();
    bool _busy;
    readonly bool _locked;
    readonly Border _undoAll;
    /// <summary>
    /// Key is the kind filter handed to the log search, and an empty key means no filter. The order
    /// must match the picker, because Refresh indexes this array by _kind.Selected.
    /// </summary>
    static readonly (string Key, string Label)[] KindOptions =
    {
        ("", "All actions"), ("move", "Moved"), ("copy", "Copied"), ("rename", "Renamed"),
        ("recycle", "Sent to the Recycle Bin"), ("extract", "Extracted"), ("problem", "Problems")
    };

    public override string Title => "Activity";

    public ActivityPage(bool locked)
    {
        // When locked is true, Run skips App.Bump after an undo.
        _locked = locked;
        _kind.SetOptions(KindOptions.Select(k => (k.Label, (Brush?)null)), 0);
        _kind.Picked += _ => Refresh();
        _rule.Picked += _ => Refresh();
        _search.TextChanged += (_, _) => Refresh();
        _search.ToolTip = "Search file names, folders and rule names";
        _periods.Children.Add(Kit.Pills(new[] { ("Today", 0), ("7 days", 1), ("30 days", 2), ("All time", 3) },
                                       _period, v => { _period = v; Refresh(); }));
        _undoAll = Ux.Ghost("Undo everything shown…", UndoShown);
        _undoAll.Margin = new Thickness(0);
        _undoAll.ToolTip = "Choose a rule and a period above, then undo all of it at once.";
        _note.Visibility = Visibility.Collapsed;

        var filters = Ux.Wrap(Ux.Field("Search", _search), Ux.Field("Action", _kind), Ux.Field("Rule", _rule),
                              Ux.Field("Period", _periods));
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_undoAll, Dock.Right);
        bar.Children.Add(_undoAll);
        _count.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(_count);
        Content = Kit.Stack(10, Kit.Card(Kit.Stack(4, filters, bar, _note), 16), Kit.Card(_rows, 8));
    }

    /// <summary>
    /// Setting _seen to -1 makes the next Update repaint even if the data version has not moved,
    /// and any note left from an earlier visit is hidden.
    /// </summary>
    public override void Shown() { _seen = -1; _note.Visibility = Visibility.Collapsed; }
    long _seen = -1;
    /// <summary>
    /// Repaints only when the data version has changed and no undo is running. While _busy is set,
    /// _seen keeps its old value, so the first Update after the undo still repaints.
    /// </summary>
    public override void Update(LiveData d) { if (d.Version != _seen && !_busy) { _seen = d.Version; Refresh(); } }

    /// <summary>Read the log and paint it.</summary>
    public void Refresh()
    {
        var db = App.Data;
        var rules = db.LogRuleNames();
        if (!rules.SequenceEqual(_rules))
        {
            // Remembers the selected rule name before the list is replaced, so the same rule stays
            // selected after the rebuild. If that rule is gone, IndexOf gives -1, plus 1 gives 0,
            // which is "All rules".
            var keep = _rule.Selected > 0 && _rule.Selected - 1 < _rules.Count ? _rules[_rule.Selected - 1] : "";
            _rules = rules;
            _rule.SetOptions(new[] { "All rules" }.Concat(rules).Select(n => (n, (Brush?)null)),
                             Math.Max(0, rules.IndexOf(keep) + 1));
        }
        // Index 0 or an out-of-range index yields an empty name, which means all rules.
        var rule = _rule.Selected > 0 && _rule.Selected - 1 < _rules.Count ? _rules[_rule.Selected - 1] : "";
        // Start of the period in milliseconds. Today means local midnight converted to UTC. Seven
        // days means now minus 604,800,000 (7 × 86,400,000), and all time means 0.
        long since = _period switch { 0 => Fmt.Ms(DateTime.Today.ToUniversalTime()), 1 => Fmt.NowMs - 7L * 86400000L,
                                      2 => Fmt.NowMs - 30L * 86400000L, _ => 0 };

        // Math.Max turns a -1 selection into "All actions". At most 2,000 entries are asked for,
        // with no upper time bound. When exactly 2,000 come back, the count text says only the
        // newest are shown.
        _shown = db.LogSearch(_search.Text.Trim(), KindOptions[Math.Max(0, _kind.Selected)].Key,
                              rule, since, long.MaxValue, 2000);
        var undoable = _shown.Count(e => e.Undoable);
        _count.Text = _shown.Count == 0 ? "Nothing matches."
            : $"{Fmt.Count(_shown.Count, "entry", "entries")}{(_shown.Count == 2000 ? " (the newest 2,000)" : "")}, " +
              $"{undoable:N0} of which can be undone.";
        _undoAll.IsEnabled = undoable > 0;
        // Every row is rebuilt from scratch on each refresh. Only the first 300 entries get a row,
        // and the rest are summed up in a closing line.
        _rows.Children.Clear();
        foreach (var e in _shown.Take(300))
        {
            var grid = new Grid();
            // Five star-sized columns: time, action tag, file and place, rule, undo link.
            foreach (var w in new[] { 1.5, 1.6, 6, 2.4, 1.3 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            // Aligns each cell to the top, gives every column but the first a 10-unit left gap,
            // and places the cell in column col.
            void Put(UIElement el, int col) { if (el is FrameworkElement f) { f.VerticalAlignment = VerticalAlignment.Top; f.Margin = new Thickness(col == 0 ? 0 : 10, 0, 0, 0); } Grid.SetColumn(el, col); grid.Children.Add(el); }

            Put(Kit.T(Fmt.When(e.Ts), 12.5, Kit.Dim), 0);
            // The tag colour is chosen in order: problem, then undone, then recycle, then info,
            // and accent otherwise. So a recycled entry that has since been undone shows grey, not
            // the recycle colour.
            Put(Kit.Tag(HomePage.What(e), e.State == LogEntry.Problem ? Kit.Watch : e.State == LogEntry.Undone ? Kit.Grey
                        : e.Kind == "recycle" ? Kit.Bad : e.State == LogEntry.Info ? Kit.Grey : Kit.Accent), 1);
            // What it did on one line and the place on the next: "moved" and a whole path
            // in one sentence left the path overlapping the rule next to it.
            var where = e.Kind switch
            {
                "move" or "copy" => "from " + Path.GetDirectoryName(e.Src) + "\nto " + e.Dst,
                "rename" => "in " + Path.GetDirectoryName(e.Src) + "\nnow " + Path.GetFileName(e.Dst),
                "extract" => "from " + Path.GetDirectoryName(e.Src) + "\ninto " + e.Dst,
                _ => "in " + Path.GetDirectoryName(e.Src),
            };
            // A note, if the entry has one, goes on its own line under the place.
            if (e.Note.Length > 0) where += "\n" + e.Note;
            Put(Kit.Stack(2, Kit.T(Path.GetFileName(e.Src), 13, Kit.Fg, true),
                             Kit.T(where, 12, e.State == LogEntry.Problem ? Kit.Watch : Kit.Dim,
                                   italic: true)), 2);
            Put(Kit.T(e.RuleName, 12.5, Kit.Dim, italic: true), 3);
            if (e.Undoable)
            {
                // The lambda captures this iteration's e, so each link undoes its own entry.
                var u = Kit.Link("Undo", () => UndoOne(e));
                u.HorizontalAlignment = HorizontalAlignment.Right;
                Put(u, 4);
            }
            var row = Flow.Row(grid);
            row.BorderBrush = Kit.Line;
            row.BorderThickness = new Thickness(0, 0, 0, _rows.Children.Count < 0 ? 0 : 1);
            row.CornerRadius = new CornerRadius(0);
            _rows.Children.Add(row);
        }
        // For example, 2,000 results give a closing line of "…and 1,700 older entries".
        if (_shown.Count > 300)
            _rows.Children.Add(Flow.Row(Kit.T($"…and {_shown.Count - 300:N0} older entries. Narrow the search or the period to see them; " +
                "\"Undo everything shown\" covers them all the same.", 12.5, Kit.Faint, italic: true)));
        if (_shown.Count == 0)
            _rows.Children.Add(Flow.Row(Kit.T("Nothing to show. Everything Valet does is recorded here: the time, the file, where it was, " +
                "where it went and the rule responsible.", 12.5, Kit.Faint, italic: true)));
    }

    /// <summary>
    /// Empty text hides the note; problem switches it to the warning colour.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Watch : Kit.Good;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Undo one entry, after asking, and say plainly what it did.</summary>
    void UndoOne(LogEntry e)
    {
        // The chain holds every entry that must be undone together with e. Its count decides
        // whether the dialog mentions several steps.
        var chain = Undo.Chain(App.Data, e);
        var steps = chain.Count > 1 ? $"This file was handled in {chain.Count} steps; they are undone together, last first." : "";
        // Moves and renames fall to the default text, which describes putting Dst back as Src.
        var what = e.Kind switch
        {
            "recycle" => $"Bring {Path.GetFileName(e.Src)} back out of the Recycle Bin, to {Path.GetDirectoryName(e.Src)}?",
            "copy" => $"Send the copy at {e.Dst} to the Recycle Bin? The original is not touched.",
            "extract" => $"Send the extracted folder {e.Dst} to the Recycle Bin? The archive is not touched.",
            _ => $"Put {Path.GetFileName(e.Dst)} back as {e.Src}?",
        };
        // Trim removes the trailing space when steps is empty.
        if (!Dialog.Confirm("Undo this?", (what + " " + steps).Trim(), "Undo")) return;
        Run(chain);
    }

    /// <summary>Undo everything on screen, after asking how many it is.</summary>
    void UndoShown()
    {
        var shown = _shown.Where(e => e.Undoable).ToList();
        if (shown.Count == 0) return;
        // Chains of different shown entries can overlap, so after flattening only the first entry
        // per Id is kept. For example, two shown entries from the same three-step chain give three
        // actions, not six.
        var chains = shown.SelectMany(e => Undo.Chain(App.Data, e)).GroupBy(e => e.Id).Select(g => g.First()).ToList();
        // Counts actions that Undo.Problem flags right now, for the warning in the message. They
        // are still passed to Run.
        var hopeless = chains.Count(e => Undo.Problem(e) != null);
        var msg = "This undoes " + Fmt.Count(chains.Count, "action", "actions") +
                  ": files go back where they were, copies and extracted folders go to the Recycle Bin, and binned files come back out of it." +
                  (hopeless > 0 ? $" {hopeless:N0} of them cannot be undone as things stand; those are left alone and listed afterwards." : " All of them can be undone as things stand.");
        if (!Dialog.Confirm("Undo everything shown?", msg, $"Undo {chains.Count:N0}")) return;
        Run(chains);
    }

    async void Run(List<LogEntry> entries)
    {
        // Ignores a second request while an undo is running; _busy also holds Update off during
        // that time.
        if (_busy) return;
        _busy = true;
        Say("Undoing…");
        UndoReport report;
        // Undo.Run executes on a thread-pool thread, and the await resumes on the UI thread so
        // controls can be updated. On an exception the code logs it, clears _busy, shows the
        // message and returns without refreshing.
        try { report = await Task.Run(() => Undo.Run(App.Data, entries)); }
        catch (Exception ex) { Log.Write("Undo: " + ex); _busy = false; Say("Something went wrong: " + ex.Message, true); return; }
        _busy = false;
        // The note turns to the warning colour when report.Left has any entries.
        Say(report.Summary, report.Left.Count > 0);
        Refresh();
        if (!_locked) App.Bump();
        Flow.ShowUndo(report);
    }
}
