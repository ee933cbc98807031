using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valet.Ui;

/// <summary>
/// The controls a page takes input with, and the banners it speaks up with.
/// </summary>
public static class Ux
{
    // A button that is only its face: the look is Kit's, the keyboard and the Click are WPF's.
    static readonly ControlTemplate Bare = new(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    /// <summary>A text box; without a width it takes the room it is given.</summary>
    public static TextBox Input(string text, double width = double.NaN) => new()
    {
        Text = text,
        Width = width,
        FontSize = 13,
        Padding = new Thickness(4, 3, 4, 3),
        Background = Kit.Panel,
        Foreground = Kit.Fg,
        CaretBrush = Kit.Fg,
        BorderBrush = Kit.Line,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static CheckBox Check(string text, bool on)
    {
        var check = Kit.Check(text);
        check.IsChecked = on;
        return check;
    }

    /// <summary>A dialog's button. The one that runs the dialog's business is filled, and Enter presses it.</summary>
    public static Button Button(string text, bool run = true) => new()
    {
        Content = Kit.Face(text, run),
        Template = Bare,
        IsDefault = run,
        Cursor = Cursors.Hand,
    };

    /// <summary>A button for the lesser choice, outlined rather than filled.</summary>
    public static Border Ghost(string text, Action click) => Kit.Face(text, false, click);

    /// <summary>A control with its label above it.</summary>
    public static StackPanel Field(string label, UIElement control) => Kit.Stack(4, Kit.T(label, 12, Kit.Dim), control);

    /// <summary>Fields side by side, going on to the next line when the window is narrow.</summary>
    public static WrapPanel Wrap(params UIElement[] items)
    {
        var wrap = new WrapPanel();
        foreach (var item in items)
        {
            Kit.Spaced(item, 0, 0, 18, 8);
            wrap.Children.Add(item);
        }
        return wrap;
    }

    /// <summary>A message across the page in a colour that says how much it matters, with what to do about it.</summary>
    public static Border Banner(string text, Brush color, UIElement? action = null)
    {
        var line = new DockPanel();
        var mark = Kit.Glyph("\uE946", 16, color);
        mark.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(mark, Dock.Left);
        line.Children.Add(mark);
        if (action != null)
        {
            if (action is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            Kit.Spaced(action, 14, 0);
            DockPanel.SetDock(action, Dock.Right);
            line.Children.Add(action);
        }
        var says = Kit.T(text, 13, Kit.Fg);
        says.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(says);
        return new Border
        {
            Child = line,
            Background = Kit.Panel,
            BorderBrush = color,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
        };
    }

    /// <summary>The whole number in a box, kept within min and max; the box is set to what was kept, and a
    /// box that holds no number keeps the old value.</summary>
    public static int Int(TextBox box, int old, int min, int max)
    {
        int n = int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var typed)
            ? Math.Clamp(typed, min, max) : old;
        box.Text = n.ToString(CultureInfo.CurrentCulture);
        return n;
    }
}
