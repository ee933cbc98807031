/*
 * Builds a read-only Help page once, in the constructor: a vertical stack of titled sections made
 * of fixed paragraphs, closing with a two-column table of the pieces available for destinations
 * and names. The paragraphs are literal text and nothing refreshes them afterwards. The piece
 * table is the only part drawn from data, taken from Template.Tokens each time a HelpPage is
 * constructed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valet.Core;

namespace Valet.Ui;

/// <summary>The Help page: an explanation of the pieces.</summary>
public sealed class HelpPage : PageBase
{
    /// <summary>
    /// The page's name, supplied through the PageBase override.
    /// </summary>
    public override string Title => "Help";

    /// <summary>
    /// All content is assigned to Content here, in one expression. The sections appear in the order
    /// they are passed to the outer Kit.Stack.
    /// </summary>
    public HelpPage()
    {
        // Every paragraph goes through this local helper, so all of them share size 12.5, the dim
        // colour and the same two flags passed to Kit.T. Changing the style here restyles every
        // paragraph on the page at once.
        UIElement P(string text) => Kit.T(text, 12.5, Kit.Dim, false, true);

        // The first number given to each Kit.Stack differs by level: 14 for the outer list of
        // sections, 10 inside each section and 6 in the command-line section.
        Content = Kit.Stack(14,
            Kit.Titled("How Valet works", Kit.Stack(10,
                P("You choose folders to watch, and give each an ordered list of rules: \"if a file matches these conditions, do these actions\". When a file arrives, Valet waits until it has finished arriving, then tries the rules from the top. The first one that matches wins, unless that rule says \"and continue\"."),
                P("A new rule starts in ask-first mode: Valet shows what it wants to do, with Apply and Skip, and does nothing until you answer. When you trust a rule, switch it to automatic."),
                P("Every rule and every folder has a Preview that lists exactly what would happen to the files there right now, without doing anything. \"Run now\" in that preview is how to tidy a folder that is already a mess."))),
            Kit.Titled("What Valet will never do", Kit.Stack(10,
                P("Delete anything for good. \"Delete\" always means the Recycle Bin, and a file that cannot go there (too big for it, or on a drive without one) is left where it is."),
                P("Overwrite a file. When a name is taken, a rule adds a number, leaves the newcomer, or leaves it only if it is identical."),
                P("Touch a file that is still arriving: browser partial-download files, a file whose size is still changing, a file another program has open. Nor hidden or system files, shortcuts, or cloud files that are online-only (it never triggers a download)."),
                P("Watch or file into Windows, Program Files, ProgramData, AppData, the root of the system drive or a whole user profile; or accept a rule that would move a folder into itself or bounce files between two watched folders."),
                P("Lose a file half-moved. Across drives it copies, checks the copy against the original, and only then removes the original. If the destination is missing or full, the file stays and the log says so."))),
            Kit.Titled("Undo", Kit.Stack(10,
                P("Everything Valet does is in Activity, with the time, the file, where it was, where it went and the rule responsible. Any action can be undone there, or everything a rule did in a period: choose the rule and the period, then \"Undo everything shown\"."),
                P("Undo checks first. A file that has been changed or moved on since, or whose old place has been taken, is left alone and listed with the reason; the rest is undone. A file Valet put back is not taken again by the same rule."))),
            Kit.Titled("Good to know", Kit.Stack(10,
                P("\"Downloaded from\" uses the website address Windows keeps with files a browser downloads. A file's details (click it in a preview) show that address, and why each rule did or did not match."),
                P("\"Contains the words\" reads the real text of PDFs, Word and OpenDocument files, and plain text files. A scanned page is a picture of text and has none to read. Each file is read once and the result remembered."),
                P("\"Last opened\" relies on Windows updating that date, which it does not always do promptly."),
                P("Extraction handles .zip, .tar, .tar.gz and .tgz archives. Others, such as .7z and .rar, can be moved or binned like any file but not extracted."),
                P("A rule about partial downloads only ever acts on one that has lain untouched for at least a day."))),
            Kit.Titled("Pieces for destinations and names", Kit.Stack(10,
                P("Type them in a destination or a new name, or use \"Pieces\" beside the box. A piece that has no value for a file (no website on record, no date taken) means the rule leaves that file and says why."),
                PieceTable())),
            Kit.Titled("From the command line", Kit.Stack(6,
                P("Valet.exe --run-now        look over every watched folder now"),
                P("Valet.exe --pause 60       pause for that many minutes;  --resume  ends the pause"),
                P("Valet.exe --activate KEY   license this PC without opening the window"),
                P("Valet.exe --quit           finish what it is doing and close"))));
    }

    /// <summary>
    /// Makes one row per entry of Template.Tokens, in the order that list gives. The token goes in
    /// the first column and its description in the second, so adding a token there adds a row here
    /// with no change to this page.
    /// </summary>
    private static FrameworkElement PieceTable()
    {
        // Each column is declared by a header, a width value (1.4 and 3) and the same false flag.
        var table = new Table(("Piece", 1.4, false), ("What it becomes", 3, false));
        // The projection is turned into a list before it is handed over. The string passed last
        // goes with an empty list of rows.
        table.SetRows(Template.Tokens.Select(t => new[] { t.token, t.says }).ToList(), null, "Nothing to show yet.");
        return table;
    }
}
