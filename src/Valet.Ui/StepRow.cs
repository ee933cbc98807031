using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valet.Core;

namespace Valet.Ui;

/// <summary>One step of a recipe: what to do, where to, and how to name it when there's already a file there. The destination box shows what each <c>{token}</c> stands for in a tooltip.</summary>
internal sealed class StepRow : WrapPanel
{
    private static readonly (string Value, string Label)[] What =
    [
        ("move", "Move to the folder"), ("copy", "Copy to the folder"), ("rename", "Rename to"), ("recycle", "Send to the Recycle Bin"),
        ("extract", "Extract the archive into"), ("open", "Open the file"), ("reveal", "Open its folder"), ("toast", "Show a notification"), ("run", "Run a program with it"),
    ];

    private readonly Step _s;
    public event System.Action? Removed;
    public event System.Action<bool>? Moved;

    public StepRow(Step s)
    {
        _s = s;
        Margin = new(0, 0, 0, 2);
        Build();
    }

    private void Build()
    {
        Children.Clear();
        // Which controls the row holds depends on the kind, so a new kind rebuilds the whole row.
        // Kinds with no destination drop the stored Target so an old path can't linger.
        Children.Add(RowKit.Pick(What, _s.Kind, k => { _s.Kind = k; if (k is "recycle" or "open" or "reveal") _s.Target = ""; Build(); }, 210));

        // The folder kinds take a destination folder. "pieces" marks the kinds whose text can hold
        // tokens, which leaves "run" with a box but no Pieces menu.
        bool folder = _s.Kind is "move" or "copy" or "extract";
        bool pieces = folder || _s.Kind is "rename" or "toast";
        if (folder || _s.Kind is "rename" or "toast" or "run")
        {
            var box = RowKit.Box(_s.Target, _s.Kind is "rename" ? 280 : 330, v => _s.Target = v,
                _s.Kind switch
                {
                    "rename" => "The new name without the extension, which is always kept. Add {counter} to keep several files apart.",
                    "extract" => "Empty = a new folder beside the archive. The files go into a folder named after the archive.",
                    "toast" => "What the notification says. Empty = the file's name.",
                    "run" => "The program's full path. It is started with the file as its only argument.",
                    _ => "A full path. Pieces in braces are filled in for each file: {Documents}\\Invoices\\{year}",
                });
            Children.Add(box);

            if (folder || _s.Kind == "run")
            {
                var browse = Kit.Link("Browse…", () =>
                {
                    if (_s.Kind == "run")
                    {
                        var program = new Microsoft.Win32.OpenFileDialog { Title = "Program to run", Filter = "Programs|*.exe;*.bat;*.cmd|All files|*.*" };
                        if (program.ShowDialog(Window.GetWindow(this)) == true) box.Text = program.FileName;
                    }
                    else
                    {
                        var pick = new Microsoft.Win32.OpenFolderDialog { Title = "Destination folder" };
                        if (pick.ShowDialog(Window.GetWindow(this)) == true) box.Text = pick.FolderName;
                    }
                });
                browse.Margin = new(0, 0, 10, 6);
                browse.VerticalAlignment = VerticalAlignment.Center;
                Children.Add(browse);
            }

            // The pieces are inserted, not described: "{" can't be typed on every layout, clicking a place browses instead of helping, and a piece that makes no sense here is hidden rather than left to send the file to a literal folder called {counter}.
            if (pieces)
            {
                // Declared before it is assigned so the click handler can use the link itself as
                // the menu's PlacementTarget.
                TextBlock? link = null;
                link = Kit.Link("Pieces ▾", () =>
                {
                    var menu = new ContextMenu { PlacementTarget = link, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                    foreach (var (token, says) in Template.Tokens)
                    {
                        // A token that Places resolves names a folder, so it only makes sense for
                        // kinds that put the file somewhere.
                        if (!folder && Places.Get(token.Trim('{', '}')) != null) continue;   // Downloads means nothing when there's nothing to put a file into
                        if (_s.Kind != "rename" && token.StartsWith("{counter")) continue;  // only a new name has use for the counter
                        var item = new MenuItem { Header = token + "    " + says };
                        item.Click += (_, _) =>
                        {
                            // Inserts at the caret rather than appending, then puts the caret
                            // after the token. Two clicks in a row therefore give "{year}{month}"
                            // in that order.
                            var at = box.CaretIndex;
                            box.Text = box.Text.Insert(at, token);
                            box.CaretIndex = at + token.Length;
                            box.Focus();
                        };
                        menu.Items.Add(item);
                    }
                    menu.IsOpen = true;
                });
                link.ToolTip = "Insert a piece that is filled in for each file: the year, the kind of file, the website it came from…";
                link.Margin = new(0, 0, 10, 6);
                link.VerticalAlignment = VerticalAlignment.Center;
                Children.Add(link);
            }
        }

        // What "another file with this name" costs. Hidden when that can't happen.
        if (_s.Kind is "move" or "copy" or "rename")
        {
            // The list of clash choices is the same for move, copy and rename; only the stored
            // value differs per step.
            var clash = RowKit.Pick([("number", "name taken: add a number"), ("skip", "name taken: leave the file"), ("identical", "name taken: leave if identical")],
                _s.Clash, v => _s.Clash = v, 235);
            clash.ToolTip = "What to do when a file with that name is already there. Nothing is ever overwritten. \"Leave if identical\" numbers the file when the contents differ.";
            Children.Add(clash);
        }

        // Turning a download into a recipe means using it as an example; taking it back apart shouldn't be one more click away.
        if (_s.Kind == "extract")
        {
            var bin = Kit.Check("then send the archive to the Recycle Bin");
            bin.IsChecked = _s.BinAfter;
            bin.Margin = new(0, 0, 8, 6);
            // Both events are needed: Checked alone would never turn BinAfter back off.
            bin.Checked += (_, _) => _s.BinAfter = true;
            bin.Unchecked += (_, _) => _s.BinAfter = false;
            Children.Add(bin);
        }

        // Reordering is clicking an arrow, not dragging: dragging fights the scrolling of the list it's in, and a series of clicks can be tried without looking.
        foreach (var up in new[] { true, false })
        {
            var arrow = Kit.Glyph(up ? "\uE70E" : "\uE70D", 10, Kit.Dim);
            arrow.Cursor = Cursors.Hand;
            arrow.Padding = new(5, 4, 5, 4);
            arrow.Margin = new(0, 0, 0, 6);
            arrow.ToolTip = up ? "Do this earlier" : "Do this later";
            // Handled stops the click from reaching the row's parent. true means "earlier"; the
            // owner of the list does the actual reordering.
            arrow.MouseLeftButtonUp += (_, e) => { e.Handled = true; Moved?.Invoke(up); };
            Children.Add(arrow);
        }

        // The row never removes itself; it only reports, and whoever holds it takes it out.
        Children.Add(RowKit.Remove(() => Removed?.Invoke()));
    }

    /// <summary>
    /// Hands out _s.Clone() rather than _s, while the row's controls keep editing _s.
    /// </summary>
    public Step Value => _s.Clone();
}
