using System.Windows;
using System.Windows.Controls;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// Details of one handled file.
/// </summary>
public sealed class FileDetails : Dialog
{
    // Adds one labelled row to the facts grid.
    private void Field(Grid facts, string label, string value,
                       UIElement extra = null)
    {
        if (value.Length == 0) return;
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

    private static Watched FolderOf(string path)
        => App.Engine.Folders.Where(w => w.Covers(path))
                             .OrderByDescending(w => w.Path.Length)
                             .FirstOrDefault();

    // "From the site it came from": a new rule that files anything from that
    // site into Documents\<site>\<year>, opened in the rule editor.
    private void RuleFromSite(Facts f, Origin origin)
    {
        Watched folder = FolderOf(f.Path);
        if (folder == null || !Licensing.Full) return;
        string site = Matcher.SiteOf(origin.Host);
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
        Close();
        new RuleEditor(folder, rule).ShowDialog();
    }
}
