using jalviRa.Comms;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace TelreNex.TortaRoDiagnostics;

/// <summary>
/// Screen for NetDiagnostics: the receivers heard on the tortaRo network, the cue sets they report,
/// unicast polling and short addresses, with an optional log pane.
/// </summary>
public partial class NetDiagnoserForm : Form
{
    /// <summary>
    /// Listens for the form's whole lifetime and is disposed when the form closes.
    /// </summary>
    private readonly NetDiagnostics _diagnostics = new NetDiagnostics();
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private ILogger? _previousLogger;
    private uint? _shownSerial;

    public NetDiagnoserForm()
    {
        InitializeComponent();
    }

    public bool ShowConsole { get; set; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        consoleText.Visible = ShowConsole;
        if (ShowConsole)
        {
            // The global logger is swapped while the form is open and put back in OnFormClosing,
            // so the original is kept here.
            _previousLogger = Log.Logger;
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new ConsoleSink(this)).CreateLogger();
        }
        else
        {
            // Without the log pane, the cue set list grows to fill its space.
            cueSetsList.Height += consoleText.Height;
        }

        // The listen task is not awaited; it ends through _cts when the form closes.
        _ = _diagnostics.StartListening(_cts.Token);
        refreshTimer.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The timer stops before the diagnostics are disposed, so no later tick reads a disposed
        // object.
        refreshTimer.Stop();
        _cts.Cancel();
        _diagnostics.Dispose();
        if (_previousLogger is not null)
            Log.Logger = _previousLogger;
        base.OnFormClosing(e);
    }

    private TortaRoDiagnosticDevice? SelectedDevice => devicesList.SelectedItems.Count > 0
        ? devicesList.SelectedItems[0].Tag as TortaRoDiagnosticDevice
        : null;

    private void refreshTimer_Tick(object sender, EventArgs e)
    {
        var devices = _diagnostics.AllDevices.OrderBy(d => d.Serial).ToList();
        // Items are rebuilt on every tick, so the selection is carried over by serial.
        var selectedSerial = SelectedDevice?.Serial;
        devicesList.BeginUpdate();
        devicesList.Items.Clear();
        foreach (var device in devices)
        {
            var item = new ListViewItem([
                device.SerialString, device.DeviceType.ToString(), device.ShortAddress.ToString(),
                device.RemoteEndpoint.Address.ToString(), device.Rssi.ToString(), device.LastHelloAt.ToLocalTime().ToString("HH:mm:ss.fff"),
                device.LastCue?.ToString() ?? "", device.Multicast ? "Yes" : "No", device.SendingAddressSets ? "Yes" : "No",
                _diagnostics.DeviceIsUnicast(device) ? "Yes" : "No"
            ]) { Tag = device, Selected = device.Serial == selectedSerial };
            devicesList.Items.Add(item);
        }
        devicesList.EndUpdate();

        // Rows are inserted at the top, newest first, and kept across ticks.
        foreach (var cueSet in _diagnostics.ExtractCueSets(devices.Count).Where(cueSet => cueSet.Cues.Count > 0))
        {
            cueSetsList.Items.Insert(0, new ListViewItem([
                cueSet.HandsetSerial, cueSet.CueType, cueSet.RingCounter, cueSet.Cues.Count.ToString(),
                cueSet.OriginalTime.ToLocalTime().ToString("HH:mm:ss.fff")
            ]));
        }

        // A default time means no cue has been heard yet, and the label keeps its designer text.
        if (_diagnostics.LastCueAt != default)
            lastCueLabel.Text = $"Last cue: {_diagnostics.LastCueAt.ToLocalTime():HH:mm:ss.fff}";
    }

    private void devicesList_SelectedIndexChanged(object sender, EventArgs e)
    {
        var device = SelectedDevice;
        unicastCheckBox.Enabled = setAddressButton.Enabled = device is not null;
        // The list is rebuilt on every refresh; what the user entered stays while the selection does.
        if (device is null || device.Serial == _shownSerial)
            return;
        _shownSerial = device.Serial;
        unicastCheckBox.Checked = _diagnostics.DeviceIsUnicast(device);
        // Clamped to the control's range of 0 to 62, so a reported address of 63 shows as 62.
        shortAddress.Value = Math.Max(shortAddress.Minimum, Math.Min(shortAddress.Maximum, device.ShortAddress));
    }

    private void unicastCheckBox_Click(object sender, EventArgs e)
    {
        if (SelectedDevice is { } device)
            _diagnostics.AdjustUnicastList(device, unicastCheckBox.Checked);
    }

    private void setAddressButton_Click(object sender, EventArgs e)
    {
        if (SelectedDevice is { } device)
            _diagnostics.SetDeviceShortAddress(device, (byte)shortAddress.Value);
    }

    private void AppendLog(string line)
    {
        consoleText.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Sends the log to the console pane on the form's own thread.
    /// </summary>
    private class ConsoleSink(NetDiagnoserForm form) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var line = $"{logEvent.Timestamp:HH:mm:ss.fff} [{logEvent.Level}] {logEvent.RenderMessage()}";
            if (logEvent.Exception is not null)
                line += Environment.NewLine + logEvent.Exception;
            // Events that arrive before the handle exists or after disposal are dropped.
            // BeginInvoke passes the line to the UI thread without blocking the logging thread.
            if (form.IsHandleCreated && !form.IsDisposed)
                form.BeginInvoke(() => form.AppendLog(line));
        }
    }
}
