using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Valet.Ui;

/// <summary>
/// A drop-down list of choices, each in its own colour if it has one, and the chosen one shown in that
/// colour. Drawn with Kit's colours, so that it reads in the dark theme too, which a ComboBox does not.
/// </summary>
public sealed class Picker : Border
{
    private readonly TextBlock _shown = Kit.T("", 13, wrap: false);
    private readonly StackPanel _list = new();
    private readonly Popup _popup;
    private readonly List<(string Text, Brush? Color)> _options = new();

    /// <summary>Raised with the index of what the person chose; not when the page sets it.</summary>
    public event Action<int>? Picked;

    public int Selected { get; private set; } = -1;

    public Picker(double width)
    {
        Width = width;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(8, 4, 8, 5);
        Cursor = Cursors.Hand;
        VerticalAlignment = VerticalAlignment.Center;

        var chevron = Kit.Glyph("\uE70D", 9, Kit.Dim);
        chevron.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(chevron, Dock.Right);
        Child = new DockPanel { Children = { chevron, _shown } };

        _popup = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = Kit.Panel,
                BorderBrush = Kit.Line,
                BorderThickness = new Thickness(1),
                MinWidth = width,
                Child = new ScrollViewer { Content = _list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = true; };
    }

    public void SetOptions(IEnumerable<(string Text, Brush? Color)> options, int selected)
    {
        _options.Clear();
        _options.AddRange(options);
        _list.Children.Clear();
        for (int i = 0; i < _options.Count; i++)
        {
            int at = i;
            var item = new Border
            {
                Child = Kit.T(_options[i].Text, 13, _options[i].Color, wrap: false),
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 5, 8, 5),
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _popup.IsOpen = false;
                Show(at);
                Picked?.Invoke(at);
            };
            _list.Children.Add(item);
        }
        Show(selected);
    }

    private void Show(int at)
    {
        Selected = at;
        _shown.Text = _options[at].Text;
        _shown.Foreground = _options[at].Color ?? Kit.Fg;
    }
}

/// <summary>A small switch that reads as a word: filled when on, outlined when off.</summary>
public sealed class Chip : Border
{
    private readonly TextBlock _text;
    private bool _on;

    /// <summary>Raised when the person clicks it, after On has changed.</summary>
    public event Action? Toggled;

    public bool On
    {
        get => _on;
        set
        {
            _on = value;
            Background = value ? Kit.Accent : Brushes.Transparent;
            BorderBrush = value ? Kit.Accent : Kit.Line;
            _text.Foreground = value ? Brushes.White : Kit.Dim;
        }
    }

    public Chip(string text, bool on)
    {
        _text = Kit.T(text, 12, wrap: false);
        Child = _text;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(11);
        Padding = new Thickness(10, 2, 10, 3);
        Cursor = Cursors.Hand;
        VerticalAlignment = VerticalAlignment.Center;
        On = on;
        MouseLeftButtonUp += (_, e) => { e.Handled = true; On = !On; Toggled?.Invoke(); };
    }
}

/// <summary>One figure on a tile: what it counts, the figure, and a line under it when there is one.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _note = Kit.T("", 12, Kit.Dim);

    public Stat(string label, double size)
    {
        _value = Kit.T("–", size, Kit.Fg, bold: true);
        _note.Visibility = Visibility.Collapsed;
        Children.Add(Kit.T(label, 12.5, Kit.Dim));
        Children.Add(_value);
        Children.Add(_note);
    }

    public void Set(string value, string? note = null)
    {
        _value.Text = value;
        _note.Text = note ?? "";
        _note.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Rows of text under a header, in columns whose widths are shares of the whole; Right puts a
/// column's text against its right edge.</summary>
public sealed class Table : Grid
{
    private readonly (string Head, double Width, bool Right)[] _columns;

    public Table(params (string Head, double Width, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
    }

    /// <summary>Shows these rows. color gives a cell its own colour by row and column (null: the usual);
    /// empty is what is said when there are none.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        if (rows.Count == 0)
        {
            Put(Kit.T(empty, 12.5, Kit.Faint, italic: true), 0, 0, _columns.Length);
            return;
        }
        for (int c = 0; c < _columns.Length; c++)
            Put(Cell(_columns[c].Head, c, Kit.Dim, true), 0, c);
        for (int r = 0; r < rows.Count; r++)
        {
            Put(new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0) }, r + 1, 0, _columns.Length);
            for (int c = 0; c < _columns.Length; c++)
                Put(Cell(rows[r][c], c, color?.Invoke(r, c) ?? Kit.Fg, false), r + 1, c);
        }
    }

    private TextBlock Cell(string text, int column, Brush color, bool head)
    {
        var cell = Kit.T(text, head ? 12 : 12.5, color, bold: head);
        cell.Margin = new Thickness(column == 0 ? 0 : 12, 6, 0, 6);
        if (_columns[column].Right) cell.TextAlignment = TextAlignment.Right;
        return cell;
    }

    private void Put(UIElement item, int row, int column, int span = 1)
    {
        while (RowDefinitions.Count <= row) RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SetRow(item, row);
        SetColumn(item, column);
        SetColumnSpan(item, span);
        Children.Add(item);
    }
}
