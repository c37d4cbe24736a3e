/*
 * Lets the user edit the launcher settings, saves them, and then installs, updates or launches the
 * game through LauncherUpdater. One LauncherSettings object is loaded at construction and copied
 * into the fields. Each action copies the fields back, saves them, and builds an updater from that
 * same object. Updates run on a worker thread, and their progress calls are sent back to the UI
 * thread. Any exception from either action goes to the status label and a message box.
 */
using System.Drawing;

namespace TaigaLauncher;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// This single instance is changed by SaveFieldsIntoSettings and passed to every updater, so
    /// each updater sees the latest saved values.
    /// </summary>
    private readonly LauncherSettings settings;
    private readonly TextBox installDirectoryBox = new();
    private readonly TextBox baseUrlBox = new();
    private readonly TextBox backendUrlBox = new();
    private readonly TextBox channelBox = new();
    private readonly TextBox serverAddressBox = new();
    private readonly NumericUpDown serverPortBox = new();
    private readonly ProgressBar progressBar = new();
    private readonly Label statusLabel = new();
    private readonly Button updateButton = new();
    private readonly Button launchButton = new();
    private readonly Button browseButton = new();

    public LauncherForm()
    {
        settings = LauncherSettings.Load();
        Text = "Taiga Launcher";
        Width = 640;
        Height = 400;
        MinimumSize = new Size(560, 365);
        StartPosition = FormStartPosition.CenterScreen;
        BuildLayout();
        // This must follow BuildLayout, because setting the port Value before Maximum is raised to
        // 65535 would throw for ports above the NumericUpDown default of 100.
        LoadSettingsIntoFields();
    }

    private void BuildLayout()
    {
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 9, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        AddLabel(layout, "Install directory", 0);
        installDirectoryBox.Dock = DockStyle.Fill;
        layout.Controls.Add(installDirectoryBox, 1, 0);
        browseButton.Text = "Browse";
        browseButton.Dock = DockStyle.Fill;
        browseButton.Click += BrowseInstallDirectory;
        layout.Controls.Add(browseButton, 2, 0);
        AddLabel(layout, "Update URL", 1);
        baseUrlBox.Dock = DockStyle.Fill;
        layout.Controls.Add(baseUrlBox, 1, 1);
        layout.SetColumnSpan(baseUrlBox, 2);
        // The backend row is placed at row 8, below the button row 7, so it appears at the bottom;
        // RowCount 9 covers rows 0 to 8.
        AddLabel(layout, "Game backend (optional)", 8);
        backendUrlBox.Dock = DockStyle.Fill;
        layout.Controls.Add(backendUrlBox, 1, 8);
        layout.SetColumnSpan(backendUrlBox, 2);
        AddLabel(layout, "Channel", 2);
        channelBox.Dock = DockStyle.Fill;
        layout.Controls.Add(channelBox, 1, 2);
        layout.SetColumnSpan(channelBox, 2);
        AddLabel(layout, "Server address", 3);
        serverAddressBox.Dock = DockStyle.Fill;
        layout.Controls.Add(serverAddressBox, 1, 3);
        layout.SetColumnSpan(serverAddressBox, 2);
        AddLabel(layout, "Server port", 4);
        // Docking left keeps the numeric box at its own width instead of stretching it across the
        // spanned columns.
        serverPortBox.Dock = DockStyle.Left;
        serverPortBox.Minimum = 1;
        serverPortBox.Maximum = 65535;
        layout.Controls.Add(serverPortBox, 1, 4);
        layout.SetColumnSpan(serverPortBox, 2);
        progressBar.Dock = DockStyle.Fill;
        progressBar.Minimum = 0;
        progressBar.Maximum = 100;
        layout.Controls.Add(progressBar, 0, 5);
        layout.SetColumnSpan(progressBar, 3);
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.AutoEllipsis = true;
        statusLabel.Text = "Ready.";
        layout.Controls.Add(statusLabel, 0, 6);
        layout.SetColumnSpan(statusLabel, 3);
        // With right-to-left flow the first control added, launchButton, sits at the far right and
        // updateButton sits to its left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        launchButton.Text = "Play installed";
        launchButton.Width = 110;
        launchButton.Click += LaunchGame;
        updateButton.Text = "Install / Update";
        updateButton.Width = 110;
        updateButton.Click += UpdateGame;
        buttons.Controls.Add(launchButton);
        buttons.Controls.Add(updateButton);
        layout.Controls.Add(buttons, 0, 7);
        layout.SetColumnSpan(buttons, 3);
        Controls.Add(layout);
    }

    private static void AddLabel(TableLayoutPanel layout, string text, int row)
    {
        Label label = new() { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        layout.Controls.Add(label, 0, row);
    }

    private void LoadSettingsIntoFields()
    {
        installDirectoryBox.Text = settings.InstallDirectory;
        baseUrlBox.Text = settings.BaseUrl;
        backendUrlBox.Text = settings.BackendUrl;
        channelBox.Text = settings.Channel;
        serverAddressBox.Text = settings.ServerAddress;
        // NumericUpDown throws when Value is outside its range, so a saved port of 0 becomes 1 and
        // 70000 becomes 65535.
        serverPortBox.Value = Math.Clamp(settings.ServerPort, 1, 65535);
    }

    private void SaveFieldsIntoSettings()
    {
        settings.InstallDirectory = installDirectoryBox.Text.Trim();
        settings.BaseUrl = baseUrlBox.Text.Trim();
        settings.BackendUrl = backendUrlBox.Text.Trim();
        settings.Channel = string.IsNullOrWhiteSpace(channelBox.Text) ? "playtest" : channelBox.Text.Trim();
        settings.ServerAddress = string.IsNullOrWhiteSpace(serverAddressBox.Text) ? "127.0.0.1" : serverAddressBox.Text.Trim();
        // Value is a decimal held between 1 and 65535, so the int cast cannot overflow.
        settings.ServerPort = (int)serverPortBox.Value;
        settings.Save();
    }

    /// <summary>
    /// The dialog opens at the typed path if it exists, otherwise at the saved InstallDirectory;
    /// the text box changes only on OK, and nothing is saved until an action runs.
    /// </summary>
    private void BrowseInstallDirectory(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Choose the Taiga game install directory",
            SelectedPath = Directory.Exists(installDirectoryBox.Text) ? installDirectoryBox.Text : settings.InstallDirectory,
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            installDirectoryBox.Text = dialog.SelectedPath;
        }
    }

    private async void UpdateGame(object? sender, EventArgs e)
    {
        await RunLauncherAction(async () =>
        {
            // Saving first lets the updater see the current field values, and it keeps them even
            // if the update later fails.
            SaveFieldsIntoSettings();
            using LauncherUpdater updater = new(settings, ReportProgress);
            // Task.Run keeps UpdateAsync off the UI thread; the await resumes on the UI context,
            // so statusLabel is set directly.
            UpdateResult result = await Task.Run(updater.UpdateAsync);
            statusLabel.Text = result.Message;
        });
    }

    private async void LaunchGame(object? sender, EventArgs e)
    {
        await RunLauncherAction(() =>
        {
            SaveFieldsIntoSettings();
            using LauncherUpdater updater = new(settings, ReportProgress);
            // Launch runs synchronously on the UI thread, and a completed task is returned to fit
            // RunLauncherAction's Func<Task>.
            updater.Launch();
            statusLabel.Text = "Game launched.";
            return Task.CompletedTask;
        });
    }

    private async Task RunLauncherAction(Func<Task> action)
    {
        // The finally block re-enables the buttons after success or failure, and the catch keeps
        // exceptions from escaping the async void handlers.
        SetBusy(true);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            statusLabel.Text = ex.Message;
            _ = MessageBox.Show(this, ex.Message, "Taiga Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ReportProgress(int percent, string message)
    {
        // During UpdateAsync this runs on a worker thread, so BeginInvoke queues the same call on
        // the UI thread without blocking the worker.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ReportProgress(percent, message)));
            return;
        }
        // ProgressBar.Value throws outside 0 to 100, so a report of 120 shows as 100 and -5 shows
        // as 0.
        progressBar.Value = Math.Clamp(percent, 0, 100);
        statusLabel.Text = message;
    }

    private void SetBusy(bool busy)
    {
        updateButton.Enabled = !busy;
        launchButton.Enabled = !busy;
        browseButton.Enabled = !busy;
        // The marquee animation does not draw Value, so the last reported percent becomes visible
        // when the style returns to Blocks.
        progressBar.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
    }
}
