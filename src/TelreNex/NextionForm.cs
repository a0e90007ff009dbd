/*
 * Console for a display reached through the device's bootloader interface. The constructor finds
 * the device and opens the interface, and OnLoad starts a background loop that polls trace text
 * and passes it to the UI thread. The reset button sends a display command, and the upload button
 * starts an unawaited reprogram task from a chosen file. Closing the form cancels the trace loop
 * and any upload, waits up to a second, then disposes the interface.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using jalviRa.USB;
using TelreNex.USB;

namespace TelreNex;

public partial class NextionForm : Form
{
    /// <summary>
    /// Shared by the trace loop, display commands and uploads, and disposed when the form closes.
    /// </summary>
    readonly TortaRoBootloaderInterface _ifc;
    CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Stops the trace loop; it is kept apart from _cts, which is replaced for each upload.
    /// </summary>
    readonly CancellationTokenSource _traceCts = new CancellationTokenSource();
    /// <summary>
    /// Lets the upload button refuse a second upload and lets closing wait for the running one.
    /// </summary>
    Task? _reprogramTask = null;

    public NextionForm()
    {
        InitializeComponent();
        var device = DeviceFinder.FindDevice(null, new StringBuilder());
        _ifc = device.CreateInterface(new Progress<ProgressReport>());
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Polling runs on the thread pool so that its sleeps never block the UI.
        Task.Run(() => FetchTrace(_traceCts.Token));
    }

    void FetchTrace(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string traceString = _ifc.ReadTrace();
            // An empty read sleeps for 10 ms before polling again, so the loop does not spin.
            if (traceString.Length == 0)
            {
                Thread.Sleep(10);
                continue;
            }

            try
            {
                // Exceptions are swallowed so the loop survives, for example when Invoke fails
                // because the window handle is gone during closing.
                Invoke(() => AddText(traceString));
            }
            catch
            {
            }
        }
    }

    void AddText(string traceString)
    {
        // Bare newlines become CRLF so that the multiline TextBox breaks lines.
        text.AppendText(traceString.Replace("\n", "\r\n"));
    }

    private void resetButton_Click(object sender, EventArgs e)
    {
        SendNextionCommand("rest");
    }

    private void SendNextionCommand(string command)
    {
        // For example, "rest" becomes four ASCII bytes followed by 0xFF 0xFF 0xFF, seven bytes in
        // all.
        byte[] cmd = Encoding.ASCII.GetBytes(command);
        byte[] nextionEnd = [0xff, 0xff, 0xff];
        byte[] buffer = new byte[cmd.Length + nextionEnd.Length];
        cmd.CopyTo(buffer, 0);
        nextionEnd.CopyTo(buffer, cmd.Length);
        _ifc.RunDisplayCommand(9600, buffer);
    }

    private void buttonUploadTft_Click(object sender, EventArgs e)
    {
        // One upload at a time, since a second would drive the same display alongside it.
        if (_reprogramTask is { IsCompleted: false })
        {
            ReportProgress(new ProgressReport("An upload is already running"));
            return;
        }
        using var getFileDialog = new OpenFileDialog()
        {
            Filter = "TFT Files (*.tft)|*.tft|All Files (*.*)|*.*",
            DefaultExt = "tft"
        };
        if(getFileDialog.ShowDialog(this) == DialogResult.OK)
        {
            _cts = new CancellationTokenSource();
            // Created on the UI thread, so each report is appended to the text box on that thread.
            var progress = new Progress<ProgressReport>(ReportProgress);

            var display = new NextionDisplay(_ifc);
            _reprogramTask = display.Reprogram(getFileDialog.FileName, progress, _cts.Token);
        }
    }

    private void ReportProgress(ProgressReport rpt)
    {
        // For example, text "Writing" with percentage 40 appends "Writing 40%".
        if (rpt.Percentage is not null)
            text.AppendText($"{rpt.Text} {rpt.Percentage.Value}%\r\n");
        else
            text.AppendText(rpt.Text + "\r\n");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _traceCts.Cancel();
        _cts.Cancel();
        // Waits at most 1000 ms; a task still running after that is dropped.
        _reprogramTask?.Wait(1000);
        _reprogramTask = null;
        // Disposed last, once a running upload has had its second to stop.
        _ifc.Dispose();
        base.OnFormClosing(e);
    }
}
