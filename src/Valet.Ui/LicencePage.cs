/*
 * Shows the licence state and update status and runs the licence and update actions. Render
 * recomputes the state text, colour, details and which button row is visible from
 * Licensing.Status. It runs when the page is built, whenever Licensing raises Changed, and when
 * the page is shown. Every button handler goes through Busy, so only one action runs at a time and
 * an unexpected exception is logged and shown in the note line. An update check stores what it
 * found in Licensing.PendingUpdate, and ShowPendingUpdate and Install read it later in the same
 * run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Valet.Core;

namespace Valet.Ui;

/// <summary>The licence, activation and updates.</summary>
public sealed class LicencePage : PageBase
{
	private readonly TextBlock _state, _message, _detail, _note;
	private readonly TextBox _key;
	private readonly Button _activate, _buy, _check, _deactivate, _manage;
	private readonly StackPanel _keyPanel, _ownerPanel;
	private readonly TextBlock _updateText;
	private readonly Button _updateCheck, _install;
	/// <summary>
	/// Set and cleared only by Busy; while it is true, every other action returns at once.
	/// </summary>
	private bool _busy;

	public override string Title => "Licence";

	/// <summary>
	/// The right margin of 10 spaces out buttons placed side by side in a Line row.
	/// </summary>
	private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

	private static StackPanel Line(params UIElement[] kids)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var kid in kids)
		{
			// Centring each child vertically lines up the text box and buttons, which differ in
			// height.
			if (kid is FrameworkElement f)
				f.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(kid);
		}
		return row;
	}

	public LicencePage()
	{
		_state = Kit.T("", 24, bold: true);
		_message = Kit.T("", 13.5, wrap: true);
		_detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
		_note = Kit.T("", 12.5, Kit.Dim, wrap: true);
		// CharacterCasing.Upper turns typed letters into capitals, so Activate always reads an
		// upper-case key.
		_key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
		_activate = Btn("Activate");
		_buy = Btn("Buy a licence");
		_check = Btn("Check licence now");
		_deactivate = Btn("Deactivate this PC");
		_manage = Btn("Manage licence online");
		_updateText = Kit.T("", 13, wrap: true);
		_updateCheck = Btn("Check for updates");
		_install = Btn("Download and install");
		_key.Margin = new Thickness(0, 0, 10, 0);

		_keyPanel = Kit.Stack(12,
			Kit.T("Enter the licence key from your purchase email to use Valet on this PC.", 13, Kit.Dim, wrap: true),
			Line(_key, _activate, _buy));
		_activate.Content = "Enter licence key";
		_ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

		_activate.Click += async (_, _) => await Activate();
		// Pressing Enter in the key box runs the same activation as the button; Busy ignores a
		// second press while the first is still running.
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
		_buy.Click += (_, _) => Open(Licensing.StoreUrl);
		_manage.Click += (_, _) => Open(Licensing.ManageUrl);
		_check.Click += async (_, _) => await Check();
		_deactivate.Click += async (_, _) => await Deactivate();
		_updateCheck.Click += async (_, _) => await CheckUpdate();
		_install.Click += async (_, _) => await Install();

		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8, _state, _message, _detail)),
			Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
			Kit.Titled("How the licence works", Kit.Stack(10,
				Kit.T("Valet needs a licence. The 14-day trial has everything; when it ends "
					+ "without a licence, Valet stops: no folder is watched, no sweep runs and no file is "
					+ "moved, renamed or binned, and the window shows only a screen for entering a key. "
					+ "Two things still work there, so nobody is left hunting for a file: seeing where "
					+ "Valet put your files, with undo, and exporting your rules. Nothing is deleted: your "
					+ "rules and the activity log stay on this PC and work again as soon as a licence is "
					+ "active. Files that arrived in the meantime are then shown in a preview first, never "
					+ "swept up by themselves.", 12.5, Kit.Dim, wrap: true),
				Kit.T("A licence is a one-time purchase for one PC and covers every version released in the "
					+ "following 12 months. The version you have keeps working after that.", 12.5, Kit.Dim, wrap: true))),
			Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

		_updateText.Text = "You have version " + Licensing.Version + ".";
		_install.Visibility = Visibility.Collapsed;

		// Render runs once now and again each time Licensing raises Changed.
		Licensing.Changed += Render;
		Render();
	}

	public override void Shown()
	{
		// The old note is cleared before Render, so Render collapses the note line when the page
		// reappears.
		_note.Text = "";
		Render();
		ShowPendingUpdate();
	}

	private void Render()
	{
		var s = Licensing.Status;
		_state.Text = Licensing.ShortLabel(s);
		// Colour: licensed is good, any other state that can still run uses the accent colour, and
		// everything else uses the watch colour.
		_state.Foreground = s.State == LicenceState.Licensed ? Kit.Good
			: s.CanRun ? Kit.Accent : Kit.Watch;
		_message.Text = s.State switch
		{
			LicenceState.Licensed => s.Message,
			LicenceState.Trial => "Everything is unlocked during the trial. When it ends, Valet stops "
				+ "sorting and shows only a screen for entering a licence key.",
			_ => s.Message,
		};
		var bits = new List<string>();
		if (s.Licence is { } li)
		{
			bits.Add("Covers versions released until " + $"{li.UpdatesUntil:d MMM yyyy}" + ".");
			// With no OfflineUntil value, the details say the licence works offline indefinitely.
			bits.Add(li.OfflineUntil is { } off
				? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
				: "Works without reaching the licence server indefinitely.");
		}
		if (s.LicenceFileRejected)
			bits.Add("A licence file on this PC was not genuine and was ignored.");
		_detail.Text = string.Join(" ", bits);
		_detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

		// Exactly one of the two panels shows, chosen by whether a Licence object exists rather
		// than by State.
		var hasLicence = s.Licence is not null;
		_keyPanel.Visibility = hasLicence ? Visibility.Collapsed : Visibility.Visible;
		_ownerPanel.Visibility = hasLicence ? Visibility.Visible : Visibility.Collapsed;
		// Render can run after Say, so the note's visibility is recomputed from its current text.
		_note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Say(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = problem ? Kit.Bad : Kit.Good;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void Open(string url)
	{
		try
		{
			// UseShellExecute must be true for a URL to open in the default browser on .NET Core
			// and later. The returned Process is disposed at once, and a failure is only logged.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception e) { Log.Write("Open link: " + e.Message); }
	}

	/// <summary>Runs one action at a time and reports errors.</summary>
	private async Task Busy(Func<Task> action)
	{
		// A second click while an action runs returns silently. The finally block resets _busy
		// even when the action throws, so the page never stays locked.
		if (_busy) return;
		_busy = true;
		try { await action(); }
		catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
		finally { _busy = false; }
	}

	private Task Activate() => Busy(async () =>
	{
		// Surrounding whitespace is dropped, and an empty key is refused before any call to the
		// licence server.
		var key = _key.Text.Trim();
		if (key == "") { Say("Enter your licence key first.", true); return; }
		Say("");
		var result = await Licensing.Client.ActivateAsync(key);
		// The key is cleared only on success, so a mistyped key stays in the box to be corrected.
		if (result.Success) _key.Clear();
		// Licensing.Set receives the returned status whether activation succeeded or not.
		Licensing.Set(result.Status);
		Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
	});

	private Task Check() => Busy(async () =>
	{
		var check = await Licensing.Client.RefreshAsync(force: true);
		Licensing.Set(check.Status);
		// Any outcome other than these three leaves the note as it was.
		switch (check.Outcome)
		{
			case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
			case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
			case CheckOutcome.Rejected: Say(check.Status.Message, true); break;
		}
	});

	private Task Deactivate() => Busy(async () =>
	{
		// Cancelling returns before any call to the licence server; Busy's finally block still
		// releases the lock.
		if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
				"Valet", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
			return;
		var ok = await Licensing.Client.DeactivateAsync();
		// Reload runs first, so Set publishes the status as it stands after the reload.
		Licensing.Reload();
		Licensing.Set(Licensing.Status);
		Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
			   : "The licence server could not be reached, so this PC is still activated.", !ok);
	});

	/// <summary>Switch "Install" on if an update was found earlier in this run, without another check.</summary>
	private void ShowPendingUpdate()
	{
		if (Licensing.PendingUpdate is not { } u) return;
		// Size is in bytes; for example, 15,728,640 / 1,048,576 = 15.0 MB. TrimEnd removes the
		// trailing newline when the notes are empty.
		_updateText.Text = $"Version {u.Version} is available ({u.Size / (1024.0 * 1024):0.0} MB). "
			+ $"You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task CheckUpdate() => Busy(async () =>
	{
		// Any earlier update is dropped first, so a check that fails or finds nothing leaves no
		// stale Install button behind.
		_install.Visibility = Visibility.Collapsed;
		Licensing.PendingUpdate = null;
		try
		{
			var check = await Licensing.Client.CheckForUpdateAsync();
			Licensing.PendingUpdate = check.Update;
			if (check.Update is not null) { ShowPendingUpdate(); return; }
			// The update exists but the licence does not cover it, so the message points to
			// renewal instead of offering Install.
			if (!check.Entitled)
				_updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. "
					+ $"Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
			else
				_updateText.Text = "You have the latest version (" + Licensing.Version + ").";
		}
		catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
	});

	private Task Install() => Busy(async () =>
	{
		// Install does nothing unless a check earlier in this run stored an update.
		if (Licensing.PendingUpdate is not { } update) return;
		try
		{
			// A Progress created on the UI thread posts its callbacks back to that thread, so the
			// text can be set here. p is a fraction: 0.42 shows 42%.
			var progress = new Progress<double>(p => _updateText.Text =
				$"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
			_updateText.Text = "Verified. Installing…";
			// The installer is started silently, with message boxes suppressed and no restart, and
			// without requesting administrator rights.
			Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", runAsAdmin: false);
			// The installer needs this process to be gone before it can replace the files.
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
		catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
	});
}
