/*
 * Shows a one-button launcher window that, on Play, loads the friend-build settings, brings the
 * install up to date off the UI thread and then starts the game. The constructor builds a five-row
 * layout and wires the button's Click to UpdateAndPlay. UpdateAndPlay reports progress through a
 * Progress<int> created on the UI thread, so bar and status updates made from the worker thread
 * are posted back to the UI thread.
 */
namespace TaigaLauncher;

internal sealed class FriendLauncherForm : System.Windows.Forms.Form
{
	private readonly System.Windows.Forms.Button play = new() { Text = "Play", Width = 144, Height = 40, Anchor = System.Windows.Forms.AnchorStyles.None };
	private readonly System.Windows.Forms.Label status = new() { Text = "Ready to play.", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, AutoEllipsis = true };
	private readonly System.Windows.Forms.ProgressBar progress = new() { Dock = System.Windows.Forms.DockStyle.Fill, Minimum = 0, Maximum = 100, Height = 8 };
	public FriendLauncherForm()
	{
		Text = "Taiga Playtest";
		ClientSize = new(440, 246);
		Font = new("Segoe UI", 11F);
		BackColor = System.Drawing.Color.FromArgb(26, 31, 38);
		ForeColor = System.Drawing.Color.FromArgb(238, 228, 205);
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		var panel = new System.Windows.Forms.TableLayoutPanel
		{
			Dock = System.Windows.Forms.DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 5,
			Padding = new(32, 16, 32, 22)
		};
		panel.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 66));
		panel.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 40));
		panel.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 8));
		// This percent row takes whatever height the fixed rows leave, which keeps the Play button
		// pinned to the bottom.
		panel.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
		panel.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 46));
		panel.Controls.Add(new System.Windows.Forms.Label
		{
			Text = "TAIGA",
			Dock = System.Windows.Forms.DockStyle.Fill,
			Font = new("Segoe UI Semibold", 28F),
			TextAlign = System.Drawing.ContentAlignment.MiddleCenter
		}, 0, 0);
		panel.Controls.Add(status, 0, 1);
		panel.Controls.Add(progress, 0, 2);
		panel.Controls.Add(play, 0, 4);
		play.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
		play.BackColor = System.Drawing.Color.FromArgb(214, 172, 104);
		play.ForeColor = System.Drawing.Color.FromArgb(26, 31, 38);
		play.Click += UpdateAndPlay;
		// Enter presses Play, so it goes through the same guarded handler as a click.
		AcceptButton = play;
		Controls.Add(panel);
	}
	private async void UpdateAndPlay(object sender, System.EventArgs e)
	{
		// The button stays disabled until the finally block, so a second Click during an update
		// returns here.
		if (!play.Enabled) return;
		play.Enabled = false;
		progress.Value = 0;
		status.Text = "Checking for updates…";
		// Any failure in settings, update or launch ends in the catch below, which shows one
		// generic message and drops the exception.
		try {
			var settings = LauncherSettings.LoadFriend();
			// Created here on the UI thread, so its callback runs on that thread even though the
			// updater reports from the Task.Run thread.
			var uiProgress = new System.Progress<int>(percent => {
				// ProgressBar.Value throws outside Minimum..Maximum, so out-of-range reports are
				// clamped to 0..100.
				progress.Value = System.Math.Clamp(percent, 0, 100);
				if (percent < 100) status.Text = "Installing update…";
			});
			// The updater's callback also passes a message; this adapter forwards only the
			// percentage.
			using var updater = new LauncherUpdater(settings, (percent, _) => ((System.IProgress<int>)uiProgress).Report(percent));
			// Hashing and file copying inside UpdateAsync are synchronous, so it runs on the
			// thread pool; Launch then runs back on the UI thread.
			await System.Threading.Tasks.Task.Run(updater.UpdateAsync);
			updater.Launch();
			status.Text = "Game launched.";
		}
		catch { status.Text = "Couldn't start Taiga. Try again in a moment."; }
		finally { play.Enabled = true; }
	}
}
