using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valet.Core;

namespace Valet.Ui;

/// <summary>
/// Telling the person something, and the rows lists are made of.
/// </summary>
public static class Flow
{
    /// <summary>A message with an OK.</summary>
    public static void Inform(string title, string text)
    {
        var d = new Dialog(title, 480);
        d.Add(Kit.T(text, 13, Kit.Fg), 0);
        d.AddButton("OK", d.Close);
        d.ShowDialog();
    }

    /// <summary>One row of a list.</summary>
    public static Border Row(UIElement content) => new()
    {
        Child = content,
        Background = Brushes.Transparent,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 8, 10, 8),
    };

    /// <summary>After an undo: each file that was left as it is, and why. Nothing to show when all was undone.</summary>
    public static void ShowUndo(UndoReport report)
    {
        if (report.Left.Count == 0) return;
        var d = new Dialog("Not everything could be undone", 640);
        d.Add(Kit.T(report.Summary + " These were left as they are:", 13, Kit.Fg), 0);
        var left = new Table(("File", 2, false), ("Why", 3, false));
        left.SetRows(report.Left.Select(l => new[] { Path.GetFileName(l.Item1.Src), l.Reason }).ToList(), null, "");
        d.Add(new ScrollViewer { Content = left, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 12);
        d.AddButton("OK", d.Close);
        d.ShowDialog();
    }
}
