/*
 * Checks for a newer version of the application through Velopack, then finds the attached device
 * and asks it to check for its own upgrades, writing progress lines into the read-only log and
 * percentages into the progress bar. A check click clears the log, runs the application update
 * check, searches for the device, runs the device upgrade check, and finally shows the
 * configuration button if that device offers one. Pressing Ctrl+Shift reveals the hidden advanced
 * and channel buttons. The channel button reruns the application check against the other release
 * channel.
 */
using System;
using System.Text;
using System.Threading;
using Velopack;
using jalviRa.USB;
using jalviRa;
using TelreNex.USB;
using Velopack.Locators;

namespace TelreNex;

public partial class AutoUpgraderForm : Form
{
    /// <summary>
    /// Keeps a copy of every line written to the log, and is cleared together with the text box at
    /// the start of each check.
    /// </summary>
    readonly StringBuilder _report = new StringBuilder();
    /// <summary>
    /// Replaced with a fresh source before each device upgrade check, and its token is handed to
    /// that check.
    /// </summary>
    CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Starts as a NullDevice, so _device is never null before the first search.
    /// </summary>
    TortaRoDevice _device = new NullDevice();

    public AutoUpgraderForm()
    {
        InitializeComponent();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        jalviRa.Resources.Test();

        var locator = VelopackLocator.CreateDefaultForPlatform();
        versionLabel.Text = $"Build: 2026/04/03 12:12:15, Ver: {locator.CurrentlyInstalledVersion}";
    }

    private async void checkVersionButton_Click(object sender, EventArgs e)
    {
        try
        {
            ClearProgress();
            // The application check runs first; if the user accepts an update,
            // ApplyUpdatesAndRestart restarts the program, so the device steps below run only when
            // no update was installed.
            await CheckForAppUpdates();

            var progress = BuildProgressReporter();
            // The device search reports through the same progress reporter; the StringBuilder
            // passed here is not kept.
            _device = DeviceFinder.FindDevice(progress, new StringBuilder());
            deviceType.Text = _device.DeviceName;
            _cts = new CancellationTokenSource();
            await _device.CheckForUpgrades(progress, _cts.Token);

            // The configuration button appears only after a completed check, and only for a device
            // that offers it.
            configurationButton.Visible = _device.OfferConfigurationForm;
        }
        catch (TortaRoException nex)
        {
            // The diagnostics are put on the clipboard so the user can paste them elsewhere.
            Clipboard.SetText(nex.Diagnostics);
            MessageBox.Show(nex.Message);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error checking for updates: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps null to null, so no channel is named and the update manager keeps the installed one;
    /// false maps to "stable" and true to "beta".
    /// </summary>
    private string? GetChannelName(bool? explicitBeta)
    {
        if (explicitBeta is not null)
            return explicitBeta == false ? "stable" : "beta";

        return null;
    }

    private async Task CheckForAppUpdates(bool? explicitBeta = null)
    {
        // Downgrades are allowed only when a channel is named, so moving from beta to stable can
        // install a lower version.
        var mgr = new UpdateManager("https://updates.example/tortaro/", new UpdateOptions() { ExplicitChannel = GetChannelName(explicitBeta), AllowVersionDowngrade = explicitBeta != null });

        // check if app is installed
        if (!mgr.IsInstalled)
        {
            ReportProgress("Not checking for updates to telreNex - not installed");
            return;
        }

        // connect to server
        UpdateInfo? newVersion = await mgr.CheckForUpdatesAsync();
        if (newVersion == null)
        {
            ReportProgress($"You have the latest version of TelreNex ({mgr.CurrentVersion})");
            return;
        }

        // Any answer other than Yes skips the download.
        if (MessageBox.Show($"There's a new version ({newVersion.TargetFullRelease.Version}) of telreNex available. Would you like to install it?", "Upgrade Available", MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            ReportProgress("Upgrade skipped");
            return;
        }

        ReportProgress("Downloading...");
        await mgr.DownloadUpdatesAsync(newVersion);
        ReportProgress("Installing...");
        mgr.ApplyUpdatesAndRestart(newVersion);
    }

    private Progress<ProgressReport> BuildProgressReporter()
    {
        // A Progress created here on the UI thread posts each callback back to that thread, so the
        // handler can touch controls directly.
        return new Progress<ProgressReport>(rpt =>
        {
            if (rpt.Text is not null)
                ReportProgress(rpt.Text);
            if (rpt.Percentage is not null)
                progressBar.Value = rpt.Percentage.Value;
        });
    }

    void ReportProgress(string text)
    {
        _report.AppendLine(text);
        progressText.AppendText(text + Environment.NewLine);
    }

    void ClearProgress()
    {
        _report.Clear();
        progressText.Clear();
    }

    private void advancedViewButton_Click(object sender, EventArgs e)
    {
        using var advForm = new AdvancedUpgraderForm();
        advForm.ShowDialog(this);
    }

    private void AutoUpgraderForm_KeyDown(object sender, KeyEventArgs e)
    {
        // The designer sets KeyPreview, so the form sees this combination even when a child
        // control has focus.
        if (e.Control && e.Shift)
        {
            advancedViewButton.Visible = true;
            channelSwitchButton.Visible = true;
        }
    }

    private void configurationButton_Click(object sender, EventArgs e)
    {
        // The dialog edits this same object in place, and the device is written back only if the
        // user closes it with OK.
        var config = _device.ReadConfiguration();
        using var cfgForm = new ConfigurationForm() { Configuration = config };
        var result = cfgForm.ShowDialog();
        if (result == DialogResult.OK)
            _device.WriteConfiguration(config, BuildProgressReporter());
    }

    private async void channelSwitchButton_Click(object sender, EventArgs e)
    {
        try
        {
            // If the current channel is "beta" the check targets stable; for any other channel it
            // targets beta.
            var currentChannel = VelopackLocator.CreateDefaultForPlatform().Channel;
            if (currentChannel == "beta")
                await CheckForAppUpdates(explicitBeta: false);
            else
                await CheckForAppUpdates(explicitBeta: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error checking for new version: " + ex.Message);
        }
    }
}
