/*
 * A window for checking and reprogramming the firmware on a connected TortaRo device. Each button
 * finds the device again through DeviceFinder; "Check Versions" rebuilds one ProcessorPanel per
 * reprogrammable target, fills in installed and available builds, and enables panels according to
 * device type and whether the main processor is in its bootloader. Panel upgrade actions and the
 * display loader send progress to the shared text box and bar. The display loader keeps its
 * cancellation source and task in fields so that closing the form can cancel it and wait briefly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using jalviRa;
using jalviRa.Devices;
using TelreNex.TortaRoDiagnostics;
using TelreNex.USB;
using TelreNex.Utils;

namespace TelreNex
{
    public partial class AdvancedUpgraderForm : Form
    {
        /// <summary>
        /// One panel per firmware target, null until ConfigurePanels builds it; the optional ones
        /// are created only for some device types or key combinations.
        /// </summary>
        private ProcessorPanel? _stmAppPanel;
        private ProcessorPanel? _stmBootPanel;
        private ProcessorPanel? _usb2Panel;
        private ProcessorPanel? _usb3Panel;
        private ProcessorPanel? _lcdDisplayPanel;

        /// <summary>
        /// Taken from the last version read; while true, every panel except the application panel
        /// stays disabled and USB builds are not shown.
        /// </summary>
        private bool _stmBootloaderRunning;
        /// <summary>
        /// Set only by the display loader and cleared in OnFormClosing, which cancels it and waits
        /// for _reprogramTask.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _reprogramTask;

        public AdvancedUpgraderForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ReadVersions returns a Task, so the awaited Func overload runs and reports device errors
        /// through its own catch; this catch only sees exceptions raised outside it.
        /// </summary>
        private async void checkVersionButton_Click(object sender, EventArgs e)
        {
            try
            {
                // find the device
                await ConnectAndExecute(ReadVersions);
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem communicating with the unit - diagnostics are on clipboard");
                Clipboard.SetText(ex.ToString());
            }
        }

        private void ConnectAndExecute(Action<TortaRoDevice> action)
        {
            // Collects DeviceFinder's log so that a failure puts both the search log and the
            // exception on the clipboard.
            StringBuilder log = new StringBuilder();
            try
            {
                // find the device
                TortaRoDevice device = DeviceFinder.FindDevice(progress: null, log);
                action.Invoke(device);
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem communicating with the unit - diagnostics are on clipboard");
                log.AppendLine(ex.ToString());
                Clipboard.SetText(log.ToString());
            }
        }
        private async Task ConnectAndExecute(Func<TortaRoDevice, Task> action)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // find the device
                TortaRoDevice device = DeviceFinder.FindDevice(progress: null, sb);

                await action.Invoke(device);
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem communicating with the unit - diagnostics are on clipboard");
                sb.AppendLine(ex.ToString());
                Clipboard.SetText(sb.ToString());
            }
        }

        /// <summary>
        /// ConfigurePanels must run first because every later step writes into the panels it
        /// creates.
        /// </summary>
        private async Task ReadVersions(TortaRoDevice device)
        {
            var versions = device.ReadVersions();

            ConfigurePanels(device);

            SetAvailableVersions(device);

            _stmBootloaderRunning = versions.BootloaderRunning;
            _stmBootPanel?.SetExistingText($"Build {versions.StmBootloader}");
            _stmAppPanel.existingText.Text = $"Build {versions.StmApplication}";

            // For example, a MasterCueV7 on application build 47 gets the factory reset option,
            // but one on build 46 does not.
            bool offerFactoryReset = (device is MasterCueV7)
                                     && (versions.StmApplication >= 47);
            _stmAppPanel.OfferFactoryReset(offerFactoryReset);


            if (_lcdDisplayPanel != null)
            {
                _lcdDisplayPanel.existingText.Text = $"LCD Version: {versions.DisplayVersion}";
                _lcdDisplayPanel.Enable(!_stmBootloaderRunning);
            }

            bool isMC3 = device is Microcue3;

            // The application panel is enabled even in bootloader mode; USB panels also require a
            // Microcue3.
            _stmAppPanel.Enabled = true;
            _stmBootPanel?.Enable(!_stmBootloaderRunning);
            _usb2Panel?.Enable(!_stmBootloaderRunning && isMC3);
            _usb3Panel?.Enable(!_stmBootloaderRunning && isMC3);

            if (!_stmBootloaderRunning)
            {
                _usb2Panel?.SetExistingText($"Build {versions.PicVersions[(int)Pic.Usb2]}");
                _usb3Panel?.SetExistingText($"Build {versions.PicVersions[(int)Pic.Usb3]}");
            }

            // Serialisation talks to the running application, so it is skipped while the
            // bootloader is active.
            if (!_stmBootloaderRunning)
            {
                var report = new Progress<ProgressReport>();
                uint serialNumber = (uint)await device.EnsureStmIsSerialised(report);

                // X8 gives eight uppercase hex digits, so serial 0x1234 shows as "00001234".
                _stmAppPanel.existingText.Text += $" - Serial {serialNumber:X8}";
            }
        }

        private void UpgraderForm_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// MemberNotNull tells the compiler _stmAppPanel is set after this call, which lets
        /// ReadVersions use it without null checks.
        /// </summary>
        [MemberNotNull(nameof(_stmAppPanel))]
        private void ConfigurePanels(TortaRoDevice tortaRoDevice)
        {
            // The panels are rebuilt on every version check, so old panels and their handlers are
            // disposed and dropped first.
            foreach (var oldPanel in panelHolder.Controls.OfType<ProcessorPanel>().ToList())
                oldPanel.Dispose();
            panelHolder.Controls.Clear();

            // Each upgrade lambda runs against the device found again at click time, not against
            // tortaRoDevice.
            _stmAppPanel = AddPanel("Main Processor Application",
                          device => device.Reprogram(ProgrammingTarget.STMApp, this.BarProgress(), CancellationToken.None));

            // The bootloader panel appears only if Ctrl and Alt are held when Check Versions runs.
            if (Control.ModifierKeys.HasFlag(Keys.Control) && Control.ModifierKeys.HasFlag(Keys.Alt))
            {
                _stmBootPanel = AddPanel("Main Processor Bootloader",
                                         device => device.Reprogram(ProgrammingTarget.STMBootloader, this.BarProgress(), CancellationToken.None));
            }

            if (tortaRoDevice is MasterCueV7)
            {
                _lcdDisplayPanel = AddPanel("LCD Display",
                                            device => device.Reprogram(ProgrammingTarget.NextionDisplay, this.BarProgress(), CancellationToken.None));
            }

            if (tortaRoDevice is Microcue3)
            {
                _usb2Panel = AddPanel("USB2 Processor",
                                     device => device.Reprogram(ProgrammingTarget.USB2Pic, this.BarProgress(), CancellationToken.None));

                _usb3Panel = AddPanel("USB3 Processor",
                                      device => device.Reprogram(ProgrammingTarget.USB3Pic, this.BarProgress(), CancellationToken.None));
            }
        }

        /// <summary>
        /// Progress&lt;T&gt; posts to the synchronization context captured when it is created, so
        /// one created on the UI thread updates the controls on that thread.
        /// </summary>
        private Progress<ProgressReport> BarProgress()
        {
            return new Progress<ProgressReport>(rpt =>
            {
                // A report with null or empty text leaves the previous message showing, and one
                // without a percentage leaves the bar where it is.
                if (!string.IsNullOrEmpty(rpt.Text))
                {
                    progressText.Text = rpt.Text;
                }

                if (rpt.Percentage.HasValue)
                {
                    // The bar keeps its default range of 0 to 100, so reported percentages must
                    // fall inside it.
                    progressBar.Value = rpt.Percentage.Value;
                }
            });
        }

        private ProcessorPanel AddPanel(string title, Action<TortaRoDevice> upgradeAction)
        {
            // New panels start disabled; ReadVersions enables the ones that fit the device and its
            // mode.
            var panel = new ProcessorPanel()
            {
                Enabled = false,
            };

            panel.groupBox.Text = title;
            // The device is found again on each click, so an upgrade works against whatever unit
            // is connected at that moment.
            panel.Upgrade += (sender, args) =>
            {
                // find the device
                StringBuilder log = new StringBuilder();
                TortaRoDevice device = DeviceFinder.FindDevice(progress: null, log);
                upgradeAction.Invoke(device);
                
            };

            panel.FactoryReset += (sender, args) =>
            {
                StringBuilder log = new StringBuilder();
                TortaRoDevice device = DeviceFinder.FindDevice(progress: null, log);
                device.FactoryReset();
            };

            panelHolder.Controls.Add(panel);
            return panel;
        }

        private void SetAvailableVersions(TortaRoDevice device)
        {
            SetAvailableSTMVersions(device);

            SetAvailablePicVersions(device);

            _lcdDisplayPanel?.SetAvailableText($"LCD Version: {NextionDisplay.FindAvailableVersionNumber()}");
        }

        private void SetAvailableSTMVersions(TortaRoDevice device)
        {
            var txt = $"Build {device.GetAvailableSTMVersion()}";
            _stmAppPanel?.availableText.Text = txt;
            _stmBootPanel?.SetAvailableText(txt);
        }

        private void SetAvailablePicVersions(TortaRoDevice device)
        {
            // An empty PIC image means there is nothing to offer, so both USB panels show "No PIC"
            // and parsing is skipped.
            if (device.PicCodeImage.Length == 0)
            {
                _usb2Panel?.SetAvailableText("No PIC");
                _usb3Panel?.SetAvailableText("No PIC");
                return;
            }

            PicHexFile hexFile = new();
            hexFile.ReadBinary(device.PicCodeImage);

            ushort[] configWords = hexFile.GetConfigWords();
            // The first config word of the PIC image holds the build number, and both USB panels
            // show it because they share one image.
            ushort usb2Version = configWords[0];
            string txt = $"Build {usb2Version}";
            _usb2Panel?.SetAvailableText(txt);
            _usb3Panel?.SetAvailableText(txt);

        }

        private void resetButton_Click(object sender, EventArgs e)
        {
            // The action is wrapped so that a missing device or failed reset is reported with the
            // diagnostics log on the clipboard.
            ConnectAndExecute(device => device.ResetDevice());
        }

        private void traceButton_Click(object sender, EventArgs e)
        {
            // Shown as an owned, non-modal window, so it stays on top of this form and closes with
            // it.
            new NextionForm().Show(this);
        }

        private async void displayButton_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new();
            try
            {
                TortaRoDevice dev = DeviceFinder.FindDevice(progress: null, sb);

                // Only a MasterCueV7 has the LCD display, so any other device is turned away
                // before opening an interface.
                if (dev is not MasterCueV7)
                {
                    MessageBox.Show("Can't connect to MasterCue - check USB");
                    return;
                }

                // The interface lives until the method ends, so it stays open through both
                // reprogramming and the reboot.
                using var deviceInterface = dev.CreateInterface(progress: new Progress<ProgressReport>());

                using OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "TFT Files (*.tft)|*.tft|All Files (*.*)|*.*";
                ofd.DefaultExt = "tft";

                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    // Storing the source and task lets OnFormClosing cancel a transfer that is
                    // still running.
                    _cts = new CancellationTokenSource();
                    var t = _reprogramTask = new NextionDisplay(deviceInterface).Reprogram(ofd.FileName, progress: this.BarProgress(), _cts.Token);
                    await t;
                    // The reboot runs only after the display transfer completes; if the file
                    // dialog is cancelled, nothing is sent.
                    deviceInterface.Reboot();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was a problem communicating with the unit - diagnostics are on clipboard");
                sb.AppendLine(ex.ToString());
                Clipboard.SetText(sb.ToString());
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // shutdown display programming cancellation token source
            _cts?.Cancel();
            _cts = null;
            // Closing waits at most one second for the cancelled transfer and then carries on.
            _reprogramTask?.Wait(TimeSpan.FromMilliseconds(1000));
            _reprogramTask = null;
            base.OnFormClosing(e);
        }

        private void tortaRoDiagnostics_Click(object sender, EventArgs e)
        {
            var newForm = new NetDiagnoserForm();
            // Holding Ctrl while clicking opens the diagnostics form with its console shown.
            if (Control.ModifierKeys.HasFlag(Keys.Control))
                newForm.ShowConsole = true;

            newForm.Show(this);
        }
    }
}
