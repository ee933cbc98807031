/*
 * Builds the home page and redraws it when the shared live data reports a new version: Update
 * compares LiveData.Version with the last version drawn and calls Refresh only on a change, and
 * Shown resets that marker so the page redraws when it is displayed again. Refresh clears and
 * refills everything: banners for folder setup, a pause and files left over from a licence lapse;
 * the four weekly tiles; one card per group of pending decisions; and the recent-activity table.
 * Buttons that change state call App.Bump after the change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valet.Core;

namespace Valet.Ui;

/// <summary>Home: whether the watcher is on, this week's numbers, waiting decisions and the latest activity.</summary>
public sealed class HomePage : PageBase
{
	private readonly StackPanel _banners = new();
	private readonly StackPanel _waiting = new();
	private readonly Border _waitingCard;
	private readonly Stat _today = new("Today", 24);
	private readonly Stat _week = new("Sorted in the last 7 days", 24);
	private readonly Stat _binned = new("Sent to the Recycle Bin, 7 days", 24);
	private readonly Stat _busiest = new("Busiest rule, 7 days", 24);
	private readonly Table _recent = new(("When", 1.4, false), ("What", 1.2, false), ("File", 3.2, false), ("Rule", 2.2, false));
	/// <summary>
	/// Version last drawn, with -1 meaning nothing has been drawn yet; Shown sets it back to -1 so
	/// the next Update redraws even if the data has not changed.
	/// </summary>
	private long _seen = -1;

	public override string Title => "Home";

	public HomePage()
	{
		_waitingCard = Kit.Titled("Waiting for you", _waiting);
		var recentCard = Kit.Stack(10, _recent, Kit.Link("Open the activity log", () => Kit.Navigate?.Invoke("Activity")));
		Content = Kit.Stack(14,
			_banners,
			Kit.Tiles(_today, _week, _binned, _busiest),
			_waitingCard,
			Kit.Titled("Latest activity", recentCard));
	}

	public override void Shown() => _seen = -1;

	public override void Update(LiveData d)
	{
		// Refresh clears and recreates every banner, card and table row, so calling it again for
		// an unchanged version would rebuild all of them for nothing.
		if (d.Version == _seen) return;
		_seen = d.Version;
		Refresh();
	}

	private void Refresh()
	{
		var engine = App.Engine;
		var db = App.Data;

		// Banners are rebuilt from scratch on each refresh, so a condition that has cleared drops
		// its banner.
		_banners.Children.Clear();
		// Only one of the two folder banners can show. An empty list also has no enabled folder,
		// so the else-if keeps "no folder at all" from being followed by a second "none switched
		// on" banner.
		if (engine.Folders.Count == 0)
		{
			// The common first-run trap: Valet is on but nothing is watched, so nothing happens and
			// the window says nothing. Most people want Downloads, and nothing runs until the rules are read.
			var downloads = Places.Get("Downloads") ?? "";
			// Places.Get can return null; the empty string is then what the button passes to
			// FoldersPage.AddFolder.
			Banner(Ux.Banner(
				"Valet is not watching any folder yet, so nothing is being sorted. Most people start with "
				+ "Downloads. Nothing is watched until you say so, and the starter rules arrive switched off "
				+ "for you to read first.",
				Kit.Accent, Kit.Btn("Watch my Downloads folder…", () => FoldersPage.AddFolder(downloads))));
		}
		else if (!engine.Folders.Any(f => f.Enabled))
		{
			Banner(Ux.Banner("No folder is switched on, so nothing is being sorted.", Kit.Watch,
				Kit.Btn("Go to Folders", () => Kit.Navigate?.Invoke("Folders"))));
		}
		// The pause banner is independent of the folder banners and can appear alongside either of
		// them. PausedUntil is shown as a weekday name and a 24-hour time.
		if (engine.Paused)
			Banner(Ux.Banner(
				$"Valet is paused until {Fmt.Local(engine.Cfg.PausedUntil):dddd HH:mm}. Files keep arriving; "
				+ "they are looked at when the pause ends.", Kit.Watch,
				Kit.Btn("Resume now", () => { engine.Resume(); App.Bump(); })));
		// The wording follows the count: with 1 file it reads "It is … leave it", and with more it
		// reads "They are … leave them".
		var pending = db.ReviewCount();
		if (pending > 0)
		{
			var buttons = Kit.Line_(0.0, Kit.Btn("Preview…", ReviewNow), Spacer(),
				Ux.Ghost("Leave them", () => { engine.DismissReview(); App.Bump(); }));
			Banner(Ux.Banner(
				$"{Fmt.Count(pending, "file", "files")} arrived while Valet had no licence. "
				+ $"{(pending == 1 ? "It is" : "They are")} not swept up automatically: look at the preview first, "
				+ $"then run it or leave {(pending == 1 ? "it" : "them")}.",
				Kit.Accent, buttons));
		}
		// If no banner was added, the panel is collapsed so it takes no space in the page stack.
		_banners.Visibility = _banners.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

		var now = Fmt.NowMs;
		// The window starts 7 × 86,400,000 ms (exactly seven days) before now and ends one second
		// after now.
		var (week, wbytes, busiest, busiestN) = db.Week(now - 86400000L * 7, now + 1000);
		// The Today tile comes from App.Today, not from the Week query.
		_today.Set(Fmt.Count(App.Today, "action", "actions"));
		_week.Set(Fmt.Count(week, "file", "files"));
		_binned.Set(wbytes > 0 ? Fmt.Size(wbytes) : "Nothing");
		// When there is no busiest rule name, the tile shows a dash and no file-count line.
		_busiest.Set(busiest != "" ? busiest : "–", busiest != "" ? Fmt.Count(busiestN, "file", "files") : null);

		// Decisions waiting. One card per rule+kind, never one per file: a thousand PDFs are a thousand
		// pending rows and, unmerged, a thousand cards.
		var all = db.PendingAll();
		_waiting.Children.Clear();
		// Pending rows are grouped on the (Kind, RuleId) pair. For example, 1000 pending rows for
		// one rule and kind make a single card naming the first file and "999 others".
		foreach (var grp in all.GroupBy(p => (p.Kind, p.RuleId)))
		{
			var list = grp.ToList();
			// A runaway group changes the heading text, its colour and the confirm button, which
			// reads "Go ahead".
			var runaway = grp.Key.Kind == "runaway";
			var head = runaway
				? $"“{list[0].RuleName}” is paused: it was about to handle {Fmt.Count(list.Count, "file", "files")} at once"
				: list.Count == 1
					? $"“{list[0].RuleName}” wants to handle {System.IO.Path.GetFileName(list[0].Path)}"
					: $"“{list[0].RuleName}” wants to handle {Fmt.Count(list.Count, "file", "files")}";
			// For a group of 3, the detail reads "first-file-name: its summary, and 2 others."
			var detail = list.Count == 1
				? list[0].Summary
				: $"{System.IO.Path.GetFileName(list[0].Path)}: {list[0].Summary}, and {Fmt.Count(list.Count - 1, "other", "others")}.";
			var card = Kit.Stack(3, Kit.T(head, 13.5, runaway ? Kit.Watch : Kit.Fg, bold: true, wrap: true),
				Kit.T(detail, 12.5, Kit.Dim, wrap: true));
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			// Every button captures the whole group list, so one click on Skip all or Apply all
			// answers every pending row in the group.
			buttons.Children.Add(Ux.Ghost("Review…", () => ReviewPending(list)));
			buttons.Children.Add(Ux.Ghost(list.Count == 1 ? "Skip" : "Skip all", () => App.Answer(list, false)));
			buttons.Children.Add(Kit.Btn(runaway ? "Go ahead" : list.Count == 1 ? "Apply" : "Apply all", () => App.Answer(list, true)));
			var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
			// The buttons are docked right and added first, so the card, added last, fills the
			// remaining width as the DockPanel's last child.
			DockPanel.SetDock(buttons, Dock.Right);
			row.Children.Add(buttons);
			row.Children.Add(card);
			_waiting.Children.Add(row);
		}
		// Hiding depends on the row count, not the group count; both are zero in the same case.
		_waitingCard.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

		var latest = db.LogSearch("", "", "", 0, long.MaxValue, 8);
		// The cells follow the column order When, What, File, Rule. The colour callback tints only
		// column 1: problems get the watch colour, undone entries get the faint colour, and null
		// leaves everything else at the default.
		_recent.SetRows(latest.Select(e => new[] { Fmt.When(e.Ts), What(e), System.IO.Path.GetFileName(e.Src), e.RuleName }).ToList(),
			(r, c) => c == 1 && latest[r].State == LogEntry.Problem ? Kit.Watch
				: c == 1 && latest[r].State == LogEntry.Undone ? Kit.Faint : null,
			"Nothing yet. When Valet handles a file, it shows here.");
	}

	private void Banner(UIElement b)
	{
		if (b is FrameworkElement f) f.Margin = new Thickness(0, 0, 0, _banners.Children.Count >= 0 ? 10 : 0);
		_banners.Children.Add(b);
	}

	private static FrameworkElement Spacer() => new Border { Width = 10 };

	/// <summary>
	/// Problem takes precedence over the action kind; an undone entry gets " (undone)" appended to
	/// its action text.
	/// </summary>
	public static string What(LogEntry e) => e.State == LogEntry.Problem ? "Problem"
		: Describe.Action(e.Kind) + (e.State == LogEntry.Undone ? " (undone)" : "");

	/// <summary>Opens the preview for one group of waiting files.</summary>
	private static void ReviewPending(List<Pending> list)
	{
		// The whole group is taken to share the first row's folder. If that folder no longer
		// exists, nothing opens.
		var folder = App.Engine.Folders.FirstOrDefault(f => f.Id == list[0].FolderId);
		if (folder is null) return;
		// Paths are compared case-insensitively, matching Windows file names. Survey receives this
		// set together with the group's rule id.
		var paths = list.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var dlg = new PreviewWindow("What “" + list[0].RuleName + "” wants to do",
			"These files matched the rule. Nothing has been done yet; \"Run now\" does exactly what is listed.",
			() => App.Engine.Survey(folder, list[0].RuleId, paths, ignoreHandled: false));
		// ShowDialog blocks until the preview closes; App.Bump then runs so the page can pick up
		// whatever the dialog changed.
		dlg.ShowDialog();
		App.Bump();
	}

	/// <summary>Previews what the rules would do now to everything the licence lapse left for review.</summary>
	private static void ReviewNow()
	{
		var dlg = new PreviewWindow("Files that arrived while Valet had no licence",
			"What your rules would do with them right now. Nothing has been done; "
				+ "\"Run now\" does exactly what is listed, and \"Close\" leaves everything as it is.",
			() => App.Engine.SurveyReview());
		dlg.ShowDialog();
		// As in ReviewPending, App.Bump runs only after the modal preview has closed.
		App.Bump();
	}
}
