using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using jalviRa.USB;
using TelreNex.USB;
using Xunit;

namespace TelreNex.Tests;

[Collection("USB unit")]
public class SerialNumberTests
{
    /// <summary>
    /// Binds port 0 to get a free port from the system, then releases it so the server can bind it,
    /// or so nothing answers there.
    /// </summary>
    private static string FreeBaseUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/Production/";
    }

    private static async Task<TortaRoDevice> CheckSwitchLamp(string baseUrl, IProgress<ProgressReport> progress)
    {
        Environment.SetEnvironmentVariable("TELRENEX_PRODUCTION_URL", baseUrl);
        var device = DeviceFinder.FindDevice(progress, new StringBuilder());
        await device.CheckForUpgrades(progress, CancellationToken.None);
        return device;
    }

    [Fact]
    public async Task AnUnserialisedUnitGetsTheServersNextNumberOnce()
    {
        var baseUrl = FreeBaseUrl();
        var serverPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductionServer.exe");
        using var server = Process.Start(new ProcessStartInfo("mono", $"\"{serverPath}\" {baseUrl}")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        })!;
        try
        {
            // Reads one line of output to wait until the server has started before the unit is
            // plugged in.
            await server.StandardOutput.ReadLineAsync();
            // Product id 0x7006 is the 28678 posted to the server below.
            var unit = StandInUsb.Plug(0x7006);

            await CheckSwitchLamp(baseUrl, new ProgressLog());
            // The first check writes the server's first number, 0xA00001, to the unit.
            Assert.Equal(0xA00001UL, unit.Serial);

            var progress = new ProgressLog();
            // The second check only reports the existing serial. The server then allocating 2
            // shows it allocated just once before.
            await CheckSwitchLamp(baseUrl, progress);
            Assert.Contains("Device serial number: 0x00a00001", progress.Texts);
            using var client = new HttpClient();
            var next = await client.PostAsync(baseUrl + "AllocateNewSerial/57000", new StringContent("28678,i2Button / i2Lamp"));
            Assert.Equal("2", await next.Content.ReadAsStringAsync());
        }
        finally
        {
            if (!server.HasExited)
                server.Kill();
        }
    }

    [Fact]
    public async Task WithNoServerTheCheckFailsAndNoSerialIsWritten()
    {
        var unit = StandInUsb.Plug(0x7006);
        var progress = new ProgressLog();

        // Nothing listens on the fresh port, so the check throws, and the serial stays at
        // ulong.MaxValue, the unserialised value.
        await Assert.ThrowsAsync<TortaRoException>(() => CheckSwitchLamp(FreeBaseUrl(), progress));

        Assert.Contains("Failed to get serial number from server - you cannot continue without a working Internet connection", progress.Texts);
        Assert.Equal(ulong.MaxValue, unit.Serial);
    }
}
