using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valet.Ui;

/// <summary>
/// A window on top of the one in use: its content from the top down, scrolling when it is longer than the
/// window, and its buttons along the foot. Without a height it is as tall as what is in it.
/// </summary>
public class Dialog : Window
{
    /// <summary>The content, from the top down.</summary>
    public StackPanel Body { get; } = new();

    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    public Dialog(string title, double width, double height = double.NaN)
    {
        Title = title;
        Width = width;
        if (double.IsNaN(height))
        {
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
        }
        else Height = height;
        ShowInTaskbar = false;
        Background = Kit.Panel;
        Foreground = Kit.Fg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Over the window it was opened from; a dialog opened from the tray has none and goes mid-screen.
        var from = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (from != null) Owner = from;
        WindowStartupLocation = from != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

        DockPanel.SetDock(_buttons, Dock.Bottom);
        var scroll = new ScrollViewer
        {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Content = new DockPanel { Margin = new Thickness(24, 20, 24, 20), Children = { _buttons, scroll } };
    }

    /// <summary>Adds something under what is there, this far below it.</summary>
    public void Add(UIElement item, double top)
    {
        if (item is FrameworkElement f) f.Margin = new Thickness(0, top, 0, 0);
        Body.Children.Add(item);
    }

    /// <summary>The button that does what the dialog is for.</summary>
    public Button AddButton(string text, Action click)
    {
        var button = Ux.Button(text);
        button.Click += (_, _) => click();
        Foot(button);
        return button;
    }

    /// <summary>The button that closes the dialog without doing anything; Esc presses it.</summary>
    public void AddCancel(string text = "Cancel")
    {
        var button = Ux.Button(text, run: false);
        button.IsCancel = true;
        Foot(button);
    }

    private void Foot(Button button)
    {
        if (_buttons.Children.Count > 0) button.Margin = new Thickness(10, 0, 0, 0);
        _buttons.Margin = new Thickness(0, 20, 0, 0);
        _buttons.Children.Add(button);
    }

    /// <summary>Asks before something is done; true when the person chose the button that does it.</summary>
    public static bool Confirm(string title, string text, string button)
    {
        bool yes = false;
        var d = new Dialog(title, 480);
        d.Add(Kit.T(text, 13, Kit.Fg), 0);
        d.AddCancel();
        d.AddButton(button, () => { yes = true; d.Close(); });
        d.ShowDialog();
        return yes;
    }
}
