using System.Windows;
using System.Windows.Controls;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// Details of one handled file.
/// </summary>
public sealed class FileDetails : Dialog
{
    // What Valet knows about the file, then each rule in the order they are tried with how each of its
    // conditions came out and why, then what it would do.
    public FileDetails(FileReport report) : base(report.Facts.Name, 720, 660)
    {
        // Field drops any row whose value is empty, so only facts with text get a row. Rows appear
        // in the order of these calls.
        var f = report.Facts;
        var facts = new Grid();
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        Field(facts, "Name", f.Name);
        Field(facts, "Folder", f.Folder);
        Field(facts, "Kind", Kinds.Name(f.Kind));
        Field(facts, "Size", Fmt.Size(f.Size));
        Field(facts, "Arrived", Fmt.When(Fmt.Ms(f.ArrivedUtc)));
        Field(facts, "Created", Fmt.When(Fmt.Ms(f.CreatedUtc)));
        Field(facts, "Modified", Fmt.When(Fmt.Ms(f.ModifiedUtc)));
        Field(facts, "Last opened", Fmt.When(Fmt.Ms(f.AccessedUtc)));
        if (f.Origin.Known)
        {
            string site = Matcher.SiteOf(f.Origin.Host);
            // An empty site means there is nothing for a source condition to match, so no rule
            // link is offered for this file.
            if (site.Length > 0)
                Field(facts, "Downloaded from", f.Origin.HostUrl,
                      Kit.Link("A rule for everything from " + site + "…", () => RuleFromSite(f, f.Origin)));
            else Field(facts, "Downloaded from", f.Origin.HostUrl);
            Field(facts, "From the page", f.Origin.ReferrerUrl);
        }
        // A width above zero is taken as the sign that picture data exists. Height is not checked
        // on its own.
        if (f.Picture.Width > 0) Field(facts, "Picture", $"{f.Picture.Width} × {f.Picture.Height} px");
        // The date taken is turned to UTC first, so it goes through the same Fmt.Ms path as the
        // UTC file times above.
        if (f.Picture.Taken is { } taken) Field(facts, "Taken", Fmt.When(Fmt.Ms(taken.ToUniversalTime())));

        var body = Kit.Stack(6, facts);
        if (report.Review)
            body.Children.Add(Ux.Banner("This file arrived while Valet had no licence. It is held for review: nothing " +
                                        "is done to it until it is run from a preview.", Kit.Accent));
        if (report.Rules.Count > 0)
            body.Children.Add(Kit.Title("The rules, in the order they are tried",
                report.Rules.Select(n => RuleNoteView(n)).ToArray()));
        body.Children.Add(Kit.Title("What Valet would do", Kit.T(report.Verdict, 13, Kit.Fg)));

        Add(body, 0);
        AddCancel("Close");
    }

    // One rule: whether it matches, its note, and each condition with a tick, a cross, or a dash when it
    // was not needed.
    private static StackPanel RuleNoteView(RuleNote n)
    {
        // A rule that was passed over has a null Trace, and "== true" makes that read as "Does not
        // match".
        var view = Kit.Stack(4, Kit.Line_(10,
            Kit.T(n.Rule.Name, 13.5, Kit.Fg, bold: true),
            Kit.Tag(n.Trace?.Matched == true ? "Matches" : "Does not match", n.Trace?.Matched == true ? Kit.Good : Kit.Grey)));
        view.Margin = new Thickness(0, 8, 0, 0);
        if (n.Note.Length > 0) view.Children.Add(Kit.T(n.Note, 12.5, Kit.Dim, italic: true));
        // A rule that was passed over (switched off, done already) was never tested and has no trace.
        foreach (var c in n.Trace?.Results ?? [])
        {
            // Ok has three states: true gets a tick, false a cross, and null (condition not
            // needed) a dash.
            var mark = Kit.Glyph(c.Ok == true ? "\uE73E" : c.Ok == false ? "\uE711" : "\uE738", 11,
                                 c.Ok == true ? Kit.Good : c.Ok == false ? Kit.Bad : Kit.Faint);
            mark.Margin = new Thickness(0, 2, 8, 0);
            mark.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(mark, Dock.Left);
            var line = new DockPanel();
            line.Children.Add(mark);
            line.Children.Add(Kit.T(Describe.Condition(c.Condition) + (c.Why.Length > 0 ? ": " + c.Why : ""), 12.5, Kit.Fg));
            view.Children.Add(line);
        }
        return view;
    }

    // Adds one labelled row to the facts grid.
    private void Field(Grid facts, string label, string value,
                       UIElement extra = null)
    {
        // An empty value adds no row at all. A null value would throw here.
        if (value.Length == 0) return;
        // The new row's index is the current row count, so each call appends below the last.
        int row = facts.RowDefinitions.Count;
        facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var head = Kit.T(label, 12.5, Kit.Dim);
        head.Margin = new Thickness(0, 3, 0, 3);
        Grid.SetRow(head, row);
        facts.Children.Add(head);
        var cell = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };
        cell.Children.Add(Kit.T(value, 12.5, Kit.Fg, wrap: true));
        if (extra != null) cell.Children.Add(extra);
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, 1);
        facts.Children.Add(cell);
    }

    /// <summary>
    /// When a folder and one of its subfolders both cover the path, the longer (deeper) path wins.
    /// Returns null if no watched folder covers it.
    /// </summary>
    private static Watched FolderOf(string path)
        => App.Engine.Folders.Where(w => w.Covers(path))
                             .OrderByDescending(w => w.Path.Length)
                             .FirstOrDefault();

    // "From the site it came from": a new rule that files anything from that
    // site into Documents\<site>\<year>, opened in the rule editor.
    private void RuleFromSite(Facts f, Origin origin)
    {
        Watched folder = FolderOf(f.Path);
        // With no covering folder or no full licence, the link does nothing and says nothing.
        if (folder == null || !Licensing.Full) return;
        string site = Matcher.SiteOf(origin.Host);
        // This builds the rule in memory and hands it to the editor. Nothing in this method stores
        // it. The move target uses template pieces that are filled in for each file.
        var rule = new Rule
        {
            FolderId = folder.Id,
            Name = "From " + site,
            Conditions = new List<Condition>
            {
                new() { Kind = "source", Op = "is", Text = site },
            },
            Steps = new List<Step>
            {
                new() { Kind = "move", Target = "{Documents}\\{site}\\{year}" },
            },
        };
        // The details dialog closes before the modal editor opens, so the two never stack.
        Close();
        new RuleEditor(folder, rule).ShowDialog();
    }
}
