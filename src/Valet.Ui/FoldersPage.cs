/*
 * Builds the Folders page: one card per watched folder with its status, its watch options and its
 * rules listed in the order they are tried. Update rebuilds the whole list only when the LiveData
 * version differs from the last one drawn, and Shown clears that memory so the page always redraws
 * on return. Every control writes its change through App.Data and then calls App.Reload. AddFolder
 * is public: it runs a chain of checks (licence, path normalisation, Guard, duplicate, existence)
 * before showing a confirmation dialog, and only then stores the folder and, if chosen, its
 * starter rules.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// The folders Valet watches, and the rules each one has. Each folder is a card
/// with its rules listed under it; a rule can be switched on or off, turned
/// automatic or confirmed, edited, previewed, reordered or removed. Rule order
/// is the order Valet tries them in.
/// </summary>
public sealed class FoldersPage : PageBase
{
    public override string Title => "Folders";

    private readonly StackPanel _list = new();
    /// <summary>
    /// Last LiveData version drawn; -1 stands for nothing drawn yet, so the first Update always
    /// rebuilds.
    /// </summary>
    private long _seen = -1;

    public FoldersPage()
    {
        var add = Kit.Btn("Watch a folder…", () => AddFolder(null));
        var intro = Kit.T(
            "Valet looks after the folders listed here. Each has its own rules, " +
            "tried from the top: the first that matches a file wins.", 13, Kit.Dim,
            wrap: true);

        var head = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        add.VerticalAlignment = VerticalAlignment.Top;
        add.Margin = new Thickness(14, 0, 0, 0);
        head.Children.Add(add);
        head.Children.Add(intro);

        Content = Kit.Stack(14, head, _list);
    }

    /// <summary>
    /// Forgets the drawn version so the first Update after the page reappears rebuilds even if the
    /// data version has not moved.
    /// </summary>
    public override void Shown() => _seen = -1;

    public override void Update(LiveData d)
    {
        // Redraws once per version: two Updates carrying version 5 rebuild the list only on the
        // first.
        if (d.Version == _seen) return;
        _seen = d.Version;
        Refresh();
    }

    private void Refresh()
    {
        // Every card is discarded and built again from App.Data.Folders(), so the handlers below
        // always close over the folder and rule objects of the latest rebuild.
        _list.Children.Clear();
        var folders = App.Data.Folders();
        if (folders.Count == 0)
        {
            // When Places.Get returns null the suggestion becomes "", and AddFolder treats an
            // empty suggestion like none and opens the folder picker instead.
            string downloads = Places.Get("Downloads") ?? "";
            _list.Children.Add(Kit.Card(Kit.Stack(12,
                Kit.T("No folder is being watched", 16, bold: true),
                Kit.T("Most people start with Downloads. Nothing is watched until " +
                      "you confirm, and the starter rules arrive switched off and in " +
                      "ask-first mode, for you to read and edit.", 13, Kit.Dim,
                      wrap: true),
                Kit.Line_(10,
                    Kit.Btn("Watch my Downloads folder…", () => AddFolder(downloads)),
                    Ux.Ghost("Choose another folder…", () => AddFolder(null))))));
            return;
        }
        foreach (var w in folders)
        {
            var card = Kit.Card(FolderBody(w, folders));
            card.Margin = new Thickness(0, 0, 0, 14);
            _list.Children.Add(card);
        }
    }

    /// <summary>
    /// all is the full folder list, needed so a subfolder change can be tested against every other
    /// watched folder.
    /// </summary>
    private UIElement FolderBody(Watched folder, List<Watched> all)
    {
        bool exists = Directory.Exists(folder.Path);
        // A Guard refusal takes precedence over a missing folder, both for the status chip and for
        // the banner further down.
        string refusal = Guard.WatchRefusal(folder.Path);

        // Header: the path with its status chip, and the folder's actions beside them.
        var header = new DockPanel();
        // The chip text is chosen in this order: Refused, then Not found, then Watching or Off;
        // refused and missing folders share the Kit.Watch brush.
        var status = Kit.Tag(
            refusal != null ? "Refused" : !exists ? "Not found" : folder.Enabled ? "Watching" : "Off",
            refusal != null || !exists ? Kit.Watch : folder.Enabled ? Kit.Good : Kit.Grey);
        status.Margin = new Thickness(12, 0, 0, 0);
        var actions = Kit.Line_(16,
            Kit.Link("Preview / run now…", () => Preview(folder, 0)),
            Kit.Link("Add a rule…", () => Edit(folder, new Rule { FolderId = folder.Id })),
            Kit.Link("Starter rules", () => AddStarters(folder)),
            Kit.Link("Stop watching…", () => Remove(folder)));
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        var path = Kit.T(folder.Path, 15, bold: true);
        path.ToolTip = folder.Path;
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(path);
        top.Children.Add(status);
        header.Children.Add(top);

        var on = Kit.Check("Watch this folder");
        on.IsChecked = folder.Enabled;
        // The flag is written straight onto this folder object before it is saved and the app
        // reloaded.
        on.Click += (_, _) => { folder.Enabled = on.IsChecked == true; App.Data.UpdateFolder(folder); App.Reload(); };
        var deep = Kit.Check("Include its subfolders");
        deep.IsChecked = folder.Subfolders;
        deep.Click += (_, _) =>
        {
            // By the time Click fires, IsChecked already holds the new value, so this is the state
            // being asked for.
            bool turning = deep.IsChecked == true;
            // Test the new value against the other folders before anything is
            // written.
            var trial = new Watched
            {
                Id = folder.Id,
                Path = folder.Path,
                Subfolders = turning,
                Enabled = folder.Enabled,
                Rules = folder.Rules,
            };
            // A copy of the list with this folder swapped for the trial, so Guard sees the
            // proposed subfolder setting while the stored folder stays unchanged until the check
            // passes.
            var others = all.Select(f => f.Id == folder.Id ? trial : f).ToList();
            // The first rule Guard refuses under the trial settings; when none is refused,
            // FirstOrDefault yields the default tuple, whose why is null.
            var clash = folder.Rules.Select(r => (r, why: Guard.RuleRefusal(trial, r, others)))
                                    .FirstOrDefault(x => x.why != null);
            // Only switching subfolders on is checked; switching them off is always saved.
            if (turning && clash.why != null)
            {
                // The click has already ticked the box, so it is unticked again to match the
                // unchanged stored value.
                deep.IsChecked = false;
                Flow.Inform("Subfolders cannot be included",
                    $"The rule “{clash.r.Name}” stands in the way. {clash.why}");
                return;
            }
            folder.Subfolders = turning;
            App.Data.UpdateFolder(folder);
            App.Reload();
        };

        var options = Kit.Line_(24, on, deep);
        options.Margin = new Thickness(0, 10, 0, 0);

        var body = new StackPanel();
        body.Children.Add(header);
        body.Children.Add(options);
        // At most one banner is shown: a refusal replaces the not-found message.
        if (refusal != null)
            body.Children.Add(Pad(Ux.Banner(refusal, Kit.Watch), 10));
        else if (!exists)
            body.Children.Add(Pad(Ux.Banner(
                "This folder is not there at the moment (a drive that is not plugged in, " +
                "perhaps). Valet starts watching it again when it is back.", Kit.Watch), 10));

        var rules = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (folder.Rules.Count == 0)
            rules.Children.Add(Kit.T(
                "No rules yet. Add one, or add the starter rules and switch on the ones you want.",
                12.5, Kit.Faint, wrap: true));
        // The index drives both the number shown beside the rule and which reorder arrows are
        // live.
        for (int i = 0; i < folder.Rules.Count; i++)
            rules.Children.Add(RuleRow(folder, folder.Rules[i], i));
        body.Children.Add(rules);
        return body;
    }

    private static FrameworkElement Pad(FrameworkElement e, double top)
    {
        e.Margin = new Thickness(0, top, 0, 0);
        return e;
    }

    private UIElement RuleRow(Watched folder, Rule rule, int index)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 0) };

        var order = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Two arrows per row, up first; an arrow that cannot move the rule is drawn in the panel
        // colour and has no handler.
        foreach (bool up in new[] { true, false })
        {
            // With three rules, index 0 can only move down and index 2 can only move up.
            bool possible = up ? index > 0 : index < folder.Rules.Count - 1;
            var mark = Kit.Glyph(up ? "\uE70E" : "\uE70D", 10, possible ? Kit.Dim : Kit.Panel2);
            mark.Padding = new Thickness(4, 3, 4, 3);
            if (possible)
            {
                mark.Cursor = System.Windows.Input.Cursors.Hand;
                mark.ToolTip = up ? "Try this rule earlier" : "Try this rule later";
                mark.MouseLeftButtonUp += (_, e) =>
                {
                    // Marks the click as handled so it is not routed further up the tree.
                    e.Handled = true;
                    // The full id list is sent with the two neighbours swapped: ids [7, 9, 4] with
                    // index 1 moved down become [7, 4, 9].
                    var ids = folder.Rules.Select(r => r.Id).ToList();
                    int to = index + (up ? -1 : 1);
                    (ids[index], ids[to]) = (ids[to], ids[index]);
                    App.Data.OrderRules(ids);
                    App.Reload();
                };
            }
            order.Children.Add(mark);
        }
        DockPanel.SetDock(order, Dock.Left);
        row.Children.Add(order);

        // Auto or confirm, ON/OFF and the actions for this rule, kept together.
        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var on = new Chip(rule.Enabled ? "On" : "Off", rule.Enabled)
        {
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Switch this rule on or off",
        };
        // The rule object itself is changed, then saved and the app reloaded, as with the mode
        // picker below.
        on.Toggled += () => { rule.Enabled = on.On; App.Data.SaveRule(rule); App.Reload(); };
        var mode = new Picker(140)
        {
            Margin = new Thickness(0, 0, 14, 0),
            ToolTip = "Ask first: Valet shows what it wants to do and waits for Apply or Skip. " +
                      "Automatic: it just does it.",
        };
        // Option 0 is Ask first and option 1 is Automatic; the starting selection comes from
        // rule.Auto, and picking index 1 sets Auto.
        mode.SetOptions(new[] { ("Ask first", (System.Windows.Media.Brush)Kit.Watch),
                                ("Automatic", (System.Windows.Media.Brush)Kit.Good) },
                        rule.Auto ? 1 : 0);
        mode.Picked += i => { rule.Auto = i == 1; App.Data.SaveRule(rule); App.Reload(); };
        controls.Children.Add(on);
        controls.Children.Add(mode);
        controls.Children.Add(Kit.Line_(14,
            Kit.Link("Preview", () => Preview(folder, rule.Id)),
            Kit.Link("Edit", () => Edit(folder, rule.Clone())),
            Kit.Link("Delete", () =>
            {
                if (!Dialog.Confirm("Delete this rule?",
                        $"“{rule.Name}” will be removed. The files it has handled stay where " +
                        "they are, and the activity log keeps its record of them.",
                        "Delete rule")) return;
                App.Data.RemoveRule(rule.Id);
                App.Reload();
            })));
        DockPanel.SetDock(controls, Dock.Right);
        row.Children.Add(controls);

        // An empty name is shown as a placeholder, and a rule with Continue set is marked as
        // letting later rules run too.
        string name = rule.Name.Length > 0 ? rule.Name : "(unnamed rule)";
        var label = Kit.Stack(3,
            Kit.T($"{index + 1}.  {name}{(rule.Continue ? "   ↓ and continue" : "")}",
                  13.5, rule.Enabled ? Kit.Fg : Kit.Dim, bold: true),
            Kit.T(Describe.Rule(rule), 12.5, Kit.Dim, wrap: true));
        label.Margin = new Thickness(0, 0, 14, 0);
        row.Children.Add(label);

        var w = new Border
        {
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 10),
            Opacity = rule.Enabled ? 1 : 0.8,
        };
        w.Child = row;
        return w;
    }

    // ------------------------------------------------------------------ rules

    private static void Edit(Watched folder, Rule rule)
    {
        if (!Licensing.Full) return;
        new RuleEditor(folder, rule).ShowDialog();
    }

    private static void Preview(Watched folder, long ruleId)
    {
        if (!Licensing.Full) return;
        // A ruleId of 0 previews the whole folder; otherwise the title names that rule, and if no
        // rule has the id the null name makes the quotes empty.
        string title = ruleId == 0
            ? "Preview of " + folder.Path
            : "Preview of “" + folder.Rules.FirstOrDefault(r => r.Id == ruleId)?.Name + "”";
        string note = (ruleId == 0
            ? "What Valet would do with the files in this folder right now, every rule that is " +
              "switched on taken into account."
            : "What this rule alone would do with the files in its folder right now.")
            + " Nothing has been done. \"Run now\" does exactly what is listed, ask-first rules included; " +
              "click a file to see its details and why each rule did or did not match.";
        // The engine's own Watched with the same id is surveyed when there is one, with this
        // page's object as the fallback; the survey runs through the delegate, so PreviewWindow
        // can call it again.
        var live = App.Engine.Folders.FirstOrDefault(f => f.Id == folder.Id) ?? folder;
        new PreviewWindow(title, note, () => App.Engine.Survey(live, ruleId), true).ShowDialog();
        // A run may have acted on files: refresh everything.
        App.Bump();
    }

    private static void AddStarters(Watched folder)
    {
        // Starter.AddTo returns how many rules it added; 0 means the folder already had all of
        // them.
        int n = Starter.AddTo(App.Data, folder);
        App.Reload();
        Flow.Inform("Starter rules", n == 0
            ? "This folder already has all the starter rules."
            : Fmt.Count(n, "starter rule was", "starter rules were") +
              " added: pictures to Pictures, videos to Videos, music to Music, documents by year, " +
              "bin installers after 30 days, bin partial downloads abandoned for 7 days, extract archives.\n\n" +
              "They are switched off and in ask-first mode. Read them, edit them, try their Preview, " +
              "and switch on the ones you want.");
    }

    private static void Remove(Watched folder)
    {
        // The message counts the rules that will go with the folder; nothing is removed unless the
        // user confirms.
        if (!Dialog.Confirm("Stop watching this folder?",
                $"Valet will stop watching {folder.Path} and its " +
                $"{Fmt.Count(folder.Rules.Count, "rule", "rules")} will be removed (export them first in " +
                "Settings if you may want them back). No file is touched, and the activity log keeps its record.",
                "Stop watching")) return;
        App.Data.RemoveFolder(folder.Id);
        App.Reload();
    }

    public static void AddFolder(string suggested)
    {
        if (!Licensing.Full) return;
        // A non-empty suggestion skips the folder picker entirely.
        string path = suggested;
        if (string.IsNullOrEmpty(path))
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Folder for Valet to watch",
            };
            if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return;
            path = dialog.FolderName;
        }
        // Only these three exception types are turned into an invalid-path message; anything else
        // Paths.Norm throws propagates.
        try { path = Paths.Norm(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            Flow.Inform("That folder cannot be watched", "It is not a valid folder path.");
            return;
        }

        // Guard decides what may be watched.
        string refused = Guard.WatchRefusal(path);
        if (refused != null)
        {
            Flow.Inform("That folder cannot be watched", refused);
            return;
        }
        // Duplicates are matched on the normalised path, ignoring case.
        if (App.Data.Folders().Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
        {
            Flow.Inform("Already watched", $"{path} is already in the list.");
            return;
        }
        // Existence is tested after Guard and the duplicate check; a listed folder may later go
        // missing and show "Not found", but a new one must be present now.
        if (!Directory.Exists(path))
        {
            Flow.Inform("That folder cannot be watched", path + " is not there.");
            return;
        }

        var confirm = new WatchConfirm(path);
        confirm.ShowDialog();
        if (!confirm.Confirmed) return;

        // The folder is re-read by its new id so the starter rules are added to the stored
        // Watched.
        long id = App.Data.AddFolder(path, confirm.Subfolders);
        if (confirm.Starters)
        {
            var added = App.Data.Folders().First(f => f.Id == id);
            Starter.AddTo(App.Data, added);
        }
        App.Reload();
        // Kit.Navigate may be unset, in which case the page is simply not switched.
        Kit.Navigate?.Invoke("Folders");
    }

    // The confirmation shown before a folder is watched.
    private sealed class WatchConfirm : Dialog
    {
        public bool Confirmed { get; private set; }
        /// <summary>
        /// Both properties read their check boxes when they are called, so they reflect the user's
        /// choice once the dialog has closed.
        /// </summary>
        public bool Subfolders => _deep.IsChecked == true;
        public bool Starters => _starters.IsChecked == true;

        private readonly CheckBox _deep = Kit.Check("Include its subfolders");
        private readonly CheckBox _starters = Kit.Check(
            "Add the starter rules (switched off, for me to look through)");

        public WatchConfirm(string path) : base("Watch this folder?", 560)
        {
            // Starter rules are ticked by default.
            _starters.IsChecked = true;
            Add(Kit.T(path, 16, null, bold: true, wrap: true), 0);
            Add(Kit.T(
                "Valet will watch this folder for new and changed files. It does nothing to any " +
                "file until a rule that is switched on matches it, and a new rule asks before it " +
                "acts until you make it automatic.", 13, Kit.Dim, wrap: true), 10);
            Add(_deep, 16);
            Add(_starters, 10);
            AddCancel();
            // Only this button sets Confirmed; closing the dialog any other way leaves it false,
            // and AddFolder then returns without adding anything.
            AddButton("Watch this folder", () => { Confirmed = true; Close(); });
        }
    }
}
