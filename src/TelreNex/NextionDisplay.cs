/*
 * Reprograms a serial display through an INextionLink, whose RunDisplayCommand sends bytes at a
 * given baud rate and returns any bytes received. Reprogram connects by sending a connect command
 * at 9600 and then 115200 baud, switches the display to the target rate if needed, and then
 * uploads a TFT image. The image goes in 4096-byte pages, each split into 60-byte link transfers
 * and followed by one acknowledgement. Text commands end in three 0xFF bytes, and received bytes
 * collect in a shared queue that SendCommand empties and the wait methods drain while polling the
 * link with empty transfers. FindAvailableVersionNumber reads the three characters after the
 * marker DISPVER in the built-in image.
 */
using System.Collections.Concurrent;
using System.Text;
using jalviRa;
using jalviRa.USB;
using TelreNex.USB;
using TelreNex.Utils;

namespace TelreNex;

public class NextionDisplay
{
    /// <summary>
    /// Filled by QueueResponse and drained by WaitForAck and WaitForCommandResponse; SendCommand
    /// swaps in an empty queue, so bytes left from an earlier command are dropped.
    /// </summary>
    private ConcurrentQueue<byte> _rxData = new ConcurrentQueue<byte>();
    private readonly INextionLink _device;
    private int _targetBaudRate = 115200;
    private int _baudRate;
    /// <summary>
    /// Set to V2 by MakeConnectionAttempt when a reply contains NX4832F035, and otherwise left
    /// unchanged; it picks the built-in image when Reprogram gets null.
    /// </summary>
    private NextionImageVersion _imageVersion;

    public NextionDisplay(INextionLink device)
    {
        _device = device;
    }
    
    public Task Reprogram(string tftFilename, IProgress<ProgressReport> progress, CancellationToken ct)
    {
        return Reprogram(File.ReadAllBytes(tftFilename), progress, ct);
    }

    public static int FindAvailableVersionNumber()
    {
        return FindAvailableVersionNumber(Resources.MasterCueV7Display);
    }

    private static int FindAvailableVersionNumber(byte[] imageBytes)
    {
        // FindPattern returns the index just past the marker, so the three bytes read below are
        // the ones that follow DISPVER.
        var patternOffset = FindPattern(imageBytes, "DISPVER");
        if (patternOffset == -1)
        {
            // could not find pattern
            return 0;
        }

        StringBuilder ver = new StringBuilder();
        for (int ofs = 0; ofs < 3; ofs++)
        {
            ver.Append((char)imageBytes[patternOffset + ofs]);
        }
        
        // A missing marker or three characters that are not an integer both give 0.
        int.TryParse(ver.ToString(), out var v);
        return v;
    }

    private static int FindPattern(byte[] imageBytes, string patternText)
    {
        byte[] pattern = Encoding.ASCII.GetBytes(patternText);
        
        int matchLength = 0;
        int ofs = 0;
        while (ofs < imageBytes.Length)
        {
            // matchLength advances whether or not the byte matches; reaching the full pattern
            // returns the offset after its last byte, so DISPVER at index 10 returns 17.
            if (imageBytes[ofs] == pattern[matchLength++])
            {
                ofs++;
                if (matchLength >= pattern.Length)
                {
                    return ofs;
                }

                if (ofs >= imageBytes.Length)
                {
                    return -1;
                }

                continue;
            }

            // A byte that breaks a partial match is tried again as a new first character, so an
            // overlapping start such as "DDISPVER" is found.
            if (matchLength == 1)
            {
                ofs++;
            }
            matchLength = 0;
        }

        return -1;
    }

    public async Task Reprogram(byte[]? imageBytes, IProgress<ProgressReport> progress, CancellationToken ct)
    {
        await Task.Run(async () =>
        {
            try
            {
                // Up to three rounds of connecting, stopping once the rate is the target,
                // otherwise sending the rate change so the next round reconnects and confirms it.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await EstablishConnection(progress, ct).ConfigureAwait(false);
                    if (_baudRate == _targetBaudRate)
                    {
                        break;
                    }

                    await SetBaudRateToTarget(progress, ct).ConfigureAwait(false);
                }

                if (imageBytes == null)
                {
                    imageBytes = _imageVersion switch
                    {
                        NextionImageVersion.Original => Resources.MasterCueV7Display,
                        NextionImageVersion.V2 => Resources.MasterCueV7DisplayV2,
                        _ => throw new ArgumentOutOfRangeException()
                    };
                }
                
                await UploadFile(imageBytes, progress, ct).ConfigureAwait(false);
            }
            catch(Exception e)
            {
                // Failures inside the run, timeouts and cancellation included, are reported
                // through progress rather than thrown, so the task still completes normally.
                progress.Report(new ProgressReport($"Exception while taking to display:\r\n{e}"));
            }
        }, ct);
    }

    private async Task SetBaudRateToTarget(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        progress.Report(new ProgressReport($"Adjusting baud rate to {_targetBaudRate}"));
        // The display is not asked to confirm the change: _baudRate switches at once so later
        // transfers use the new rate, and the 500 ms delay gives the display time to follow.
        SendCommand($"bauds={_targetBaudRate}");
        _baudRate = _targetBaudRate;
        await Task.Delay(500, ct);
    }

    private async Task EstablishConnection(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        // Two attempts per rate in this order, so at most four; the first success returns, and
        // total failure is only reported.
        int[] baudRatesToTry = new[] { 9600, 115200 };
        foreach (int attemptRate in baudRatesToTry)
        {
            int attempt = 0;
            while (attempt < 2)
            {
                bool ok = await MakeConnectionAttempt(attemptRate, progress, ct);
                if (ok)
                {
                    return;
                }

                attempt++;
            }
        }
        
        progress.Report(new ProgressReport("Failed to connect"));
    }

    private async Task<bool> MakeConnectionAttempt(int rate, IProgress<ProgressReport> progress, CancellationToken ct)
    {
        try
        {
            progress.Report(new ProgressReport($"Trying to connect at {rate}"));

            _baudRate = rate;
            // An empty command sends just the three 0xFF terminators, and any reply to it is
            // discarded when the next SendCommand replaces the queue.
            SendCommand("");
            SendCommand("connect");
            string response = await WaitForCommandResponse(TimeSpan.FromMilliseconds(500), ct);
            progress.Report(new ProgressReport("Received " + response));

            // The model check runs on any reply, even one that is not comok.
            if (response.Contains("NX4832F035"))
            {
                _imageVersion = NextionImageVersion.V2;
            }
            
            if (response.StartsWith("comok"))
            {
                progress.Report(new ProgressReport($"Good connection @ {_baudRate}"));
                return true;        
            }
        }
        catch (TimeoutException)
        {
            // nothing
        }

        return false;
    }

    private async Task UploadFile(byte[] tftImage, IProgress<ProgressReport> progress, CancellationToken ct)
    {
        Memory<byte> fileData = new Memory<byte>(tftImage);
        SendCommand($"whmi-wri {fileData.Length},{_baudRate},res0");

        await WaitForAck(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
        
        progress.Report(new ProgressReport("Starting program mode"));
        const int pageLength = 4096;
        
        // Ceiling division: a 10000-byte image gives 14095 / 4096 = 3 pages of 4096, 4096 and 1808
        // bytes, reported as 0, 33 and 66 percent before the final 100.
        int pageCount = (pageLength - 1 + fileData.Length) / pageLength;
        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            int start = pageIndex * pageLength;
            int length = Math.Min(pageLength, fileData.Length - start);
            progress.Report(new ProgressReport($"Sending page {pageIndex}") {
                Percentage = 100 * pageIndex / pageCount
            });
            
            await SendPage(fileData.Slice(start, length), ct).ConfigureAwait(false);
        }
        
        progress.Report(new ProgressReport("Complete")  {
            Percentage = 100
        });
    }

    private async Task SendPage(Memory<byte> pageBuffer, CancellationToken ct)
    {
        // 60 bytes plus the 3-byte header that TortaRoBootloaderInterface.RunDisplayCommand adds
        // stays within its 64-byte packet; a 4096-byte page takes 68 transfers of 60 and one of
        // 16.
        const int BlockLength = 60;
        int blockCount = (BlockLength - 1 + pageBuffer.Length) / BlockLength;
        for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
        {
            int start = blockIndex * BlockLength;
            int length = Math.Min(BlockLength, pageBuffer.Length - start);

            QueueResponse(_device.RunDisplayCommand(_baudRate, pageBuffer.Slice(start, length)));
            ct.ThrowIfCancellationRequested();
        }

        await WaitForAck(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
    }


    private async Task WaitForAck(TimeSpan timeout, CancellationToken ct)
    {
        var timeoutAt = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < timeoutAt)
        {
            while (_rxData.TryDequeue(out byte item))
            {
                if (item != 0x05)
                {
                    continue;
                }

                return; 
            }

            // An empty transfer lets the link hand back bytes the display sent since the last
            // call; the queue is checked again after 10 ms.
            QueueResponse(_device.RunDisplayCommand(_baudRate, Memory<byte>.Empty));
            await Task.Delay(10, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("Didn't get ACK from LCD");

    }

    private async Task<string> WaitForCommandResponse(TimeSpan timeout, CancellationToken ct)
    {
        var timeoutAt = DateTime.UtcNow.Add(timeout);
        StringBuilder response = new StringBuilder();
        int ffCount = 0;
        while (DateTime.UtcNow < timeoutAt)
        {
            while (_rxData.TryDequeue(out byte item))
            {
                // Three 0xFF bytes in a row end the reply; 0xFF bytes are never added to the text
                // and any other byte restarts the count.
                if (item == 0xFF)
                {
                    ffCount++;
                    if (ffCount == 3)
                    {
                        return response.ToString();
                    }

                    continue;
                }

                response.Append((char)item);
                ffCount = 0;
            }

            QueueResponse(_device.RunDisplayCommand(_baudRate, Memory<byte>.Empty));
            await Task.Delay(10, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("Didn't get command response from LCD (received '" + response + "')");
    }

    private void SendCommand(string command)
    {
        _rxData = new ConcurrentQueue<byte>();
        var txData = Encoding.ASCII.GetBytes(command);
        byte[] cmdSuffix = { 0xFF, 0xFF, 0xFF };
        var txBuffer = new byte[txData.Length + cmdSuffix.Length];
        txData.CopyTo(txBuffer, 0);
        cmdSuffix.CopyTo(txBuffer, txData.Length);
        var response = _device.RunDisplayCommand(_baudRate, txBuffer);
        QueueResponse(response);
    }

    private void QueueResponse(byte[] response)
    {
        foreach (byte ch in response)
        {
            _rxData.Enqueue(ch);
        }
    }
}
