/*
 * Edits one rule of one watched folder in a dialog. The constructor copies the rule into controls,
 * giving each condition and action row its own clone, which that row's controls then change in
 * place. Collect builds a fresh Rule from a clone of the original plus the current control values.
 * Preview and Save both call Collect and then Refuse, which checks the name and runs
 * Guard.RuleRefusal against every folder, before surveying the draft or storing it. RowKit
 * supplies the shared pickers and boxes, and ConditionRow rebuilds its own controls whenever a
 * choice changes which fields it needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// Adding or changing a rule: one "if" per condition, any of them when the
/// rule says "any", then the things it does.
/// </summary>
public sealed class RuleEditor : Dialog
{
    /// <summary>
    /// The folder the rule belongs to. Both the guard check and the preview survey run against it.
    /// </summary>
    private readonly Watched _folder;
    /// <summary>
    /// The rule as it was opened, never edited here. Collect clones it, and Save compares against
    /// it.
    /// </summary>
    private readonly Rule _rule;
    private readonly TextBox _name;
    private readonly TextBox _delay;
    /// <summary>
    /// The option indices are read back by number. For _all, 0 means every condition and 1 means
    /// any. For _delayUnit, 0, 1 and 2 are minutes, hours and days, matching Units. For _how, 0
    /// means ask first and 1 means automatic.
    /// </summary>
    private readonly Picker _all, _delayUnit, _how;
    private readonly StackPanel _conditions, _steps;
    private readonly CheckBox _continue;
    private readonly TextBlock _problem;

    /// <summary>
    /// True only after Save has stored the rule, so a caller can check it once the dialog has
    /// closed.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// An Id of 0 marks a rule not yet stored, which picks the "Add a rule" title.
    /// </summary>
    public RuleEditor(Watched folder, Rule rule)
        : base(rule.Id == 0 ? "Add a rule" : "Rule", 820, 640)
    {
        _folder = folder;
        _rule = rule;

        _name = Ux.Input(rule.Name);
        _name.Margin = new Thickness(0, 0, 0, 16);

        _all = new Picker(400);
        _all.SetOptions(new[] { ("If the file matches every condition", (Brush?)null), ("If the file matches any one of the conditions", null) }, rule.Any ? 1 : 0);
        _all.Margin = new Thickness(0, 0, 0, 8);

        // a delay in a unit Valet itself shows back, not thousands of seconds
        var (shown, unit) = (rule.DelaySeconds % 3600 == 0 && rule.DelaySeconds > 0) ? (rule.DelaySeconds / 3600, 1)
                          : (rule.DelaySeconds % 60 == 0 && rule.DelaySeconds > 0) ? (rule.DelaySeconds / 60, 0)
                          : (rule.DelaySeconds / 86400, 2);
        // Whole hours are tested before whole minutes, so 7200 seconds shows as 2 hours and 86400
        // as 24 hours. 300 seconds shows as 5 minutes. Any other count, such as 90, falls through
        // to days: 90 / 86400 = 0, and 0 leaves the box empty.
        _delay = Ux.Input(shown == 0 ? "" : shown.ToString(CultureInfo.InvariantCulture), 70);

        _delayUnit = new Picker(110);
        _delayUnit.SetOptions(new[] { ("minutes", (Brush?)null), ("hours", null), ("days", null) }, unit);

        _how = new Picker(360);
        _how.SetOptions(new[] { ("Ask me first, then do it", (Brush?)null), ("Do it automatically", null) }, rule.Auto ? 1 : 0);

        _conditions = new StackPanel();
        // The rows get copies, so that _rule stays as it was opened and Save can tell what changed.
        foreach (var c in rule.Conditions) AddCondition(c.Clone());

        var add = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        add.Children.Add(Kit.Link("  Add a condition", "\uE710", AddNewCondition));

        _steps = new StackPanel();
        // Actions get clones for the same reason as the conditions above.
        foreach (var s in rule.Steps) AddStep(s.Clone());

        var addStep = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        addStep.Children.Add(Kit.Link("  Add an action", "\uE710", AddNewStep));

        _continue = Ux.Check("Also go on to the next rules when this one has done something", rule.Continue);
        _continue.Margin = new Thickness(0, 14, 0, 0);

        // Stays collapsed until Refuse finds a problem.
        _problem = Kit.T("", 12, Kit.Bad);
        _problem.Margin = new Thickness(0, 10, 0, 0);
        _problem.Visibility = Visibility.Collapsed;

        var preview = Ux.Button("Preview", run: false);
        preview.Click += (_, _) => Preview();
        var save = Ux.Button("Save rule");
        save.Click += (_, _) => Save();

        Body.Children.Add(Kit.Page("Rule", null,
            Kit.Section("A name for this rule", _name,
                Kit.Title("Conditions",
                    Kit.T("A file arrives, is given time to prove it has finished, and is then judged by the rules in turn. The first rule that matches does its actions; a new rule asks first, and does nothing until you answer. Rules with no conditions match every file, which is how an \"Others\" rule is made.", 12, Kit.Dim),
                    _all, _conditions, add),
                Kit.Title("Then", _steps, addStep, _continue),
                Kit.Title("Wait this long first",
                    Kit.T("Leave it at none for a file that is already finished, such as a download. A scan, for instance, may show up before it has been filled, so it can wait until its size has stopped changing.", 12, Kit.Dim),
                    Kit.Wrap(12, 0, 0, 0, _delay, _delayUnit)),
                Kit.Title("How it runs", _how))),
            Kit.Band(_problem), Kit.Band(null, preview, save));

        // Runs once the dialog is on screen.
        Loaded += FocusName;
    }

    /// <summary>
    /// A new condition starts as "name contains", with empty text.
    /// </summary>
    private void AddNewCondition() => AddCondition(new Condition { Kind = "name", Op = "contains" });

    /// <summary>
    /// Collect reads the rows straight from _conditions, so removing a row from the panel is enough
    /// to drop that condition from the rule.
    /// </summary>
    private void AddCondition(Condition c)
    {
        var row = new ConditionRow(c);
        row.Removed += () => _conditions.Children.Remove(row);
        _conditions.Children.Add(row);
    }

    /// <summary>
    /// A new action starts as a move.
    /// </summary>
    private void AddNewStep() => AddStep(new Step { Kind = "move" });

    private void AddStep(Step s)
    {
        var row = new StepRow(s);
        row.Removed += () => _steps.Children.Remove(row);
        // The panel order is the order Collect saves. A request past either end is ignored: for
        // example, the top row at index 0 moving up gives j = -1, and nothing happens.
        row.Moved += up =>
        {
            var i = _steps.Children.IndexOf(row);
            var j = i + (up ? -1 : 1);
            if (j < 0 || j >= _steps.Children.Count) return;
            _steps.Children.RemoveAt(i);
            _steps.Children.Insert(j, row);
        };
        _steps.Children.Add(row);
    }

    /// <summary>
    /// Only an empty name takes the focus, which in practice means a new rule.
    /// </summary>
    private void FocusName(object sender, RoutedEventArgs e)
    {
        if (_name.Text.Length == 0) _name.Focus();
    }

    /// <summary>
    /// The index into this array is the _delayUnit selection, so its order must match that picker's
    /// options.
    /// </summary>
    private static readonly (string Unit, long Seconds)[] Units = { ("minutes", 60), ("hours", 3600), ("days", 86400) };

    /// <summary>
    /// Starting from a clone of _rule carries over fields these controls never show, such as Id.
    /// Each row's Value is a further clone, so the result shares no condition or step with the
    /// rows.
    /// </summary>
    private Rule Collect()
    {
        var r = _rule.Clone();
        r.Name = _name.Text.Trim();
        r.Any = _all.Selected == 1;
        r.Conditions = _conditions.Children.OfType<ConditionRow>().Select(x => x.Value).ToList();
        r.Steps = _steps.Children.OfType<StepRow>().Select(x => x.Value).ToList();
        // Text that does not parse leaves d at 0, meaning no delay.
        long.TryParse(_delay.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long d);
        // The count is clamped to 0–36500 before it is multiplied. For example, "2" with hours
        // gives 7200 seconds, and "-5" gives 0. Math.Max turns a selection of -1 into minutes.
        r.DelaySeconds = Math.Clamp(d, 0, 36500) * Units[Math.Max(0, _delayUnit.Selected)].Seconds;
        r.Auto = _how.Selected == 1;
        r.Continue = _continue.IsChecked == true;
        return r;
    }

    /// <summary>What is wrong with the rule as it stands, or null.</summary>
    private string? Problem(Rule rule)
    {
        // The name is checked first. Only a named rule goes on to the folder checks.
        if (rule.Name.Length == 0) return "Give the rule a name, so the activity log can say which rule did what.";
        return Guard.RuleRefusal(_folder, rule, App.Data.Folders());
    }

    /// <summary>
    /// Returns true when there is a problem. It also shows the message, or hides it again once the
    /// problem is gone.
    /// </summary>
    private bool Refuse(Rule rule)
    {
        var p = Problem(rule);
        _problem.Text = p ?? "";
        _problem.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        return p != null;
    }

    /// <summary>
    /// Surveys the unsaved draft. Nothing is stored and no file is touched.
    /// </summary>
    private void Preview()
    {
        var rule = Collect();
        if (Refuse(rule)) return;
        new PreviewWindow("Preview of “" + rule.Name + "”",
            "What this rule, as it stands here, would do with the files in " + _folder.Path + " right now. Nothing is done, and the rule has not been saved.",
            () => App.Engine.SurveyDraft(_folder, rule), false).ShowDialog();
    }

    private void Save()
    {
        // Without a full license the dialog closes without saving, and Saved stays false.
        if (!Licensing.Full) { Close(); return; }
        var rule = Collect();
        if (Refuse(rule)) return;

        // Changing what a rule matches or does means the old answers no
        // longer apply, and files it judged once get judged afresh.
        var changed = _rule.Id != 0 && (Describe.Rule(rule) != Describe.Rule(_rule) || rule.Any != _rule.Any);
        App.Data.SaveRule(rule);
        // This runs after SaveRule, using the Id carried over from the original rule.
        if (changed) App.Data.ForgetHandled(rule.Id);

        // Saved is set before Reload and Close, so it already holds when the dialog returns.
        Saved = true;
        App.Reload();
        Close();
    }
}

/// <summary>Rows for the two kinds of thing a rule is made of.</summary>
internal static class RowKit
{
    /// <summary>
    /// Maps between stored values and picker positions. For example, a size condition whose Op is
    /// "" shows "is bigger than", and once queued, "bigger" is written back. Every later pick
    /// writes that option's Value through set.
    /// </summary>
    public static Picker Pick((string Value, string Text)[] options, string current, Action<string> set, double width)
    {
        var picker = new Picker(width) { Margin = new Thickness(0, 0, 8, 6) };
        var at = Array.FindIndex(options, o => o.Value == current);
        // A value that is none of the options shows as the first one, so the rule is given that one: what is on the
        // screen is what it holds. Once the row is built, since some of these build the row again.
        if (at < 0) picker.Dispatcher.BeginInvoke(() => set(options[0].Value));
        picker.SetOptions(options.Select(o => (o.Text, (Brush?)null)), Math.Max(0, at));
        picker.Picked += i => set(options[i].Value);
        return picker;
    }

    /// <summary>
    /// Every change to the text is written straight back through set. This box does no checking of
    /// its own.
    /// </summary>
    public static TextBox Box(string text, double width, Action<string> set, string tip = "")
    {
        var box = Ux.Input(text, width);
        box.Margin = new Thickness(0, 0, 8, 6);
        if (tip.Length > 0) box.ToolTip = tip;
        box.TextChanged += (_, _) => set(box.Text);
        return box;
    }

    public static TextBlock Label(string text)
    {
        var t = Kit.T(text, 12.5, Kit.Dim);
        t.Margin = new Thickness(0, 0, 8, 6);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Shows up to two decimals and drops trailing zeros: 3 gives "3", 2.5 gives "2.5" and 1.234
    /// gives "1.23".
    /// </summary>
    public static string Num(double n) => n.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma is accepted as the decimal mark, so "1,5" gives 1.5. Text that does not parse, or
    /// any negative number, gives 0.
    /// </summary>
    public static double Parse(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : 0;

    /// <summary>
    /// Marks the mouse event handled before acting, so the click goes no further up the element
    /// tree.
    /// </summary>
    public static TextBlock Remove(Action click)
    {
        var b = Kit.Glyph("\uE711", 11, Kit.Dim);
        b.Cursor = Cursors.Hand;
        b.Padding = new Thickness(6, 4, 6, 4);
        b.Margin = new Thickness(0, 0, 0, 6);
        b.ToolTip = "Remove";
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }
}

/// <summary>One condition, written out in a sentence you fill in.</summary>
internal sealed class ConditionRow : WrapPanel
{
    /// <summary>
    /// The row's working copy, changed in place by its controls. Value hands out clones, so a
    /// collected rule never shares this object.
    /// </summary>
    private readonly Condition _c;
    public event Action? Removed;
    public Condition Value => _c.Clone();

    /// <summary>
    /// The first entry, "kind", is what the picker shows for a Kind it does not know, and Pick then
    /// writes it back.
    /// </summary>
    private static readonly (string Value, string Text)[] What =
    {
        ("kind", "is a kind of file"),
        ("ext", "has the extension"),
        ("name", "name"),
        ("size", "size"),
        ("age", "age"),
        ("source", "downloaded from"),
        ("words", "contains the words"),
        ("picture", "picture"),
        ("duplicate", "is a duplicate"),
    };

    public ConditionRow(Condition c) { _c = c; Margin = new Thickness(0, 0, 0, 2); Build(); }

    /// <summary>
    /// Clears the row and recreates every control from _c. Values already entered survive a rebuild
    /// because they live in _c, not in the controls.
    /// </summary>
    private void Build()
    {
        Children.Clear();

        var not = new Chip("not", _c.Not) { ToolTip = "Turn the condition round: the file must NOT match it." };
        not.Margin = new Thickness(0, 0, 8, 6);
        not.Toggled += () => _c.Not = not.On;
        Children.Add(not);
        // Picking a kind clears Op, Text, Number and Unit, so no values from the previous kind
        // carry over. The rebuilt pickers then write back their first options.
        Children.Add(RowKit.Pick(What, _c.Kind, k => { _c.Kind = k; _c.Op = _c.Text = ""; _c.Number = 0; _c.Unit = ""; Build(); }, 170));

        switch (_c.Kind)
        {
            case "kind":
                Children.Add(RowKit.Pick(Valet.Core.Kinds.All.Select(k => (k.Key, k.Name)).ToArray(), _c.Text, v => _c.Text = v, 190));
                break;
            case "ext":
                Children.Add(RowKit.Box(_c.Text, 260, v => _c.Text = v, "One or more extensions, separated by commas: pdf, docx"));
                Children.Add(RowKit.Label("for example: pdf, docx"));
                break;
            case "name":
                // Picking an op rebuilds the row, so the box's tooltip and the pattern label
                // follow the chosen op.
                Children.Add(RowKit.Pick(new[] { ("contains", "contains"), ("starts", "starts with"), ("ends", "ends with"), ("pattern", "matches the pattern"), ("regex", "matches the regular expression") }, _c.Op, v => { _c.Op = v; Build(); }, 230));
                Children.Add(RowKit.Box(_c.Text, 260, v => _c.Text = v, _c.Op == "pattern" ? "* stands for any text, ? for one character: invoice-*.pdf" : _c.Op == "regex" ? "What its brackets catch can be used in a destination as {match:1}" : "Capital and small letters count as the same"));
                if (_c.Op == "pattern") Children.Add(RowKit.Label("* any text, ? one character"));
                break;
            case "size":
                Children.Add(RowKit.Pick(new[] { ("bigger", "is bigger than"), ("smaller", "is smaller than") }, _c.Op, v => _c.Op = v, 160));
                // Numbers are shown through Num and read back through Parse.
                Children.Add(RowKit.Box(RowKit.Num(_c.Number), 70, v => _c.Number = RowKit.Parse(v)));
                Children.Add(RowKit.Pick(new[] { ("KB", "KB"), ("MB", "MB"), ("GB", "GB") }, _c.Unit, v => _c.Unit = v, 80));
                break;
            case "age":
                Children.Add(RowKit.Pick(new[] { ("downloaded", "was downloaded"), ("created", "was created"), ("modified", "was modified"), ("opened", "was last opened") }, _c.Text, v => _c.Text = v, 170));
                Children.Add(RowKit.Pick(new[] { ("older", "more than"), ("newer", "less than") }, _c.Op, v => _c.Op = v, 120));
                Children.Add(RowKit.Box(RowKit.Num(_c.Number), 60, v => _c.Number = RowKit.Parse(v)));
                Children.Add(RowKit.Pick(new[] { ("minutes", "minutes"), ("hours", "hours"), ("days", "days") }, _c.Unit, v => _c.Unit = v, 100));
                Children.Add(RowKit.Label("ago"));
                break;
            case "source":
                // With "any" the text box is left out of the row, and _c.Text keeps whatever it
                // held.
                Children.Add(RowKit.Pick(new[] { ("is", "the website"), ("contains", "an address containing"), ("any", "any website") }, _c.Op, v => { _c.Op = v; Build(); }, 210));
                if (_c.Op != "any") Children.Add(RowKit.Box(_c.Text, 260, v => _c.Text = v, "For example mybank.com. A file's details show the website Windows recorded for it."));
                break;
            case "words":
                Children.Add(RowKit.Pick(new[] { ("any", "any of"), ("all", "all of") }, _c.Op, v => _c.Op = v, 100));
                Children.Add(RowKit.Box(_c.Text, 300, v => _c.Text = v, "Words or phrases separated by commas: invoice, statement. Read from PDFs and text documents; real text only, a scan has none."));
                Children.Add(RowKit.Label("in PDFs and text documents"));
                break;
            case "picture":
                // This is computed from the op before the picker is built. A pick then rebuilds
                // the row, so it is worked out again.
                var needs = _c.Op is "wider" or "narrower" or "taller" or "shorter" or "takenolder" or "takennewer";
                Children.Add(RowKit.Pick(new[] { ("screenshot", "is a screenshot (by its name)"), ("wider", "is at least this wide"), ("narrower", "is less than this wide"), ("taller", "is at least this tall"), ("shorter", "is less than this tall"), ("hasdate", "has a date taken"), ("takenolder", "was taken more than"), ("takennewer", "was taken less than") }, _c.Op, v => { _c.Op = v; Build(); }, 250));
                if (needs)
                {
                    Children.Add(RowKit.Box(RowKit.Num(_c.Number), 70, v => _c.Number = RowKit.Parse(v)));
                    // The two date-taken ops count in days. The size ops count in pixels.
                    Children.Add(RowKit.Label(_c.Op.StartsWith("taken") ? "days ago" : "pixels"));
                }
                break;
            case "duplicate":
                Children.Add(RowKit.Label("of a file already in"));
                // An empty folder here means the destination of this same rule.
                Children.Add(RowKit.Box(_c.Text, 330, v => _c.Text = v, "Leave empty to compare with the folder this rule moves or copies to. Same content, by checksum, whatever the names."));
                Children.Add(RowKit.Label("(empty = this rule's destination)"));
                break;
        }

        // The remove button always comes last, after whatever controls the kind added.
        Children.Add(RowKit.Remove(() => Removed?.Invoke()));
    }
}
