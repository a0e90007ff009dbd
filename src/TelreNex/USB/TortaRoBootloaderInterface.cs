/*
 * Talks to a device over USB by building packets whose first byte selects a function and sending
 * them with the inherited SendAcknowledgedPacket. 'C' sends a cue, 0x56 reads a version string,
 * 0x44 passes bytes to the display at a coded baud rate, 0x53 runs STM commands and 'P' runs PIC
 * commands. STM and PIC commands whose reply says they are still pending are polled with a status
 * packet until they finish or time out. Reprogramming a PIC follows a fixed order: enter
 * programming mode, check the part ID, erase, write program words, write and verify configuration
 * words, then disconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using jalviRa.Configuration;
using jalviRa.USB;
using TelreNex.Utils;

namespace TelreNex.USB
{
    public class TortaRoBootloaderInterface  : UsbBootloaderInterface, INextionLink
    {
        /// <summary>
        /// Each value is sent as the second byte of the 'X', 'W' and 'R' PIC packets built below.
        /// </summary>
        enum PicCmd : byte
        {
            LoadConfig = 0,
            LoadProgData = 2,
            ReadProgData = 4,
            IncrementAddress = 6,
            ResetAddress = 22,
            BeginInternalTimedProgram = 8,
            BeginExternalTimedProgram = 24,
            EndExternalTimedProgram = 10,
            BulkErase = 9
        }        
        
        /// <summary>
        /// The only accepted display rates, each mapped to the code byte placed in the display
        /// packet.
        /// </summary>
        private readonly Dictionary<int, byte> _baudRates = new Dictionary<int, byte>
        {
            {9600, 0x00},
            {115200, 0x01},
        };

        public TortaRoBootloaderInterface(ushort deviceId, IProgress<ProgressReport> progress, StringBuilder diagnostics) : base(deviceId, progress, diagnostics)
        {
        }

        /// <summary>
        /// Used only to turn SectorsRemaining into a percentage while an STM command is pending; 0
        /// reports 0%.
        /// </summary>
        public int EraseSectorCount { get; set; }

        public void SendCuePacket(byte[] cue)
        {
            byte[] data = new byte[1 + cue.Length];
            data[0] = (byte)'C';
            cue.CopyTo(data, 1);
            SendAcknowledgedPacket(data);
        }
        
        public StmVersionInfo ReadStmVersion()
        {
            var response = SendAcknowledgedPacket(new byte[] { 0x56 });
            string app = Encoding.ASCII.GetString(response).Trim('\0');
            StmVersionInfo info = new StmVersionInfo();
            info.InBootloader = app.StartsWith("BOOT");

            // Four leading characters are skipped either way, and the rest is split on commas, so
            // an application reply whose rest is "12,3,DISPVER005" gives application 12,
            // bootloader 3 and display 5; int.Parse throws on a non-numeric field.
            string[] data = app.Substring(4).Split(',');
            if (info.InBootloader)
            {
                info.BootloaderVersion = int.Parse(data[0]);
            }
            else
            {
                info.ApplicationVersion = int.Parse(data[0]);
                if (data.Length > 1)
                {
                    info.BootloaderVersion = int.Parse(data[1]);
                }

                if (data.Length > 2)
                {
                    string tok = "DISPVER";
                    if (data[2].StartsWith(tok))
                    {
                        string dispVer = data[2].Substring(tok.Length, 3);
                        int.TryParse(dispVer, out var v);
                        info.DisplayVersion = v;
                    }
                }
            }

            return info;
        }

        public bool IsInBootloader()
        {
            return ReadStmVersion().InBootloader;
        }

        public ulong ReadSerialNumber(int serialNumberAddress)
        {
            // Reads eight bytes through ReadMemory and converts them in host byte order.
            return BitConverter.ToUInt64(ReadMemory(serialNumberAddress, 8, CancellationToken.None), 0);
        }

        public static DateTime SerialEpoch { get; } = new DateTime(2017, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public void WriteSerialNumber(ulong serial, CancellationToken ct)
        {
            RunStmCommand('S', BitConverter.GetBytes(serial), _progress, ct);
        }

        public byte[] RunDisplayCommand(int baudRate, Memory<byte> bodyData)
        {
            if (!_baudRates.TryGetValue(baudRate, out byte code))
            {
                throw new ArgumentException(
                    $"Invalid baud rate - supported rates {string.Join(",", _baudRates.Keys)}");
            }

            // The whole packet is capped at 64 bytes, so the body may be at most 61: 60 bytes
            // makes 63 and is sent, 62 makes 65 and throws.
            byte[] data = new byte[3 + bodyData.Length];
            if (data.Length > 64)
            {
                throw new ArgumentException("BodyData too long");
            }

            // Layout is 0x44, body length, rate code, then the body.
            data[0] = 0x44;
            data[1] = (byte)bodyData.Length;
            data[2] = code;
            bodyData.ToArray().CopyTo(data, 3);
            var response = SendAcknowledgedPacket(data);
            // The reply's first byte counts the display bytes that follow it, and only those are
            // returned.
            byte length = response[0];
            byte[] returnData = new byte[length];
            Array.Copy(response, 1, returnData, 0, length);
            return returnData;
        }

        public class StmStatus
        {
            /// <summary>
            /// Expects at least 62 bytes: byte 0 is the pending flag, byte 1 the sectors remaining
            /// and bytes 2 to 61 the result.
            /// </summary>
            public StmStatus(byte[] rawBytes)
            {
                CommandPending = rawBytes[0] != 0;
                SectorsRemaining = rawBytes[1];

                Result = new byte[60];
                Array.Copy(rawBytes, 2, Result, 0, Result.Length);
            }

            public bool CommandPending { get; set; }
            public int SectorsRemaining { get; set; }
            public byte[] Result { get; set; }
        }

        private StmStatus RunStmCommand(byte[] bodyData, IProgress<ProgressReport> progress, CancellationToken ct)
        {
            byte[] data = new byte[1 + bodyData.Length];
            data[0] = 0x53;
            bodyData.CopyTo(data, 1);
            // A command that finishes at once returns its first reply without any polling.
            StmStatus resp = new StmStatus(SendAcknowledgedPacket(data));
            if (!resp.CommandPending)
            {
                return resp;
            }

            DateTime timeoutAt = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < timeoutAt)
            {
                // Status polls carry no command data and repeat until the pending flag clears or
                // 20 seconds pass.
                data = new byte[] {0x53, 0x3F};
                resp = new StmStatus(SendAcknowledgedPacket(data));
                if (!resp.CommandPending)
                {
                    return resp;
                }

                ct.ThrowIfCancellationRequested();
                
                if (progress != null)
                {
                    // With 8 sectors and 2 remaining this is 100 * 6 / 8 = 75; the value is then
                    // clamped to 0..100.
                    int percentage = EraseSectorCount > 0
                        ? 100 * (EraseSectorCount - resp.SectorsRemaining) / EraseSectorCount
                        : 0;
                    progress.Report(new ProgressReport()
                    {
                        Percentage = Math.Max(0, Math.Min(100, percentage))
                    });
                }
                // Blocks the calling thread between polls; this method is synchronous.
                Thread.Sleep(100);
            }

            throw new TimeoutException($"Command {(char) bodyData[0]} did not complete in time");
        }

        public StmStatus RunStmCommand(char cmd, byte[] additionalData, IProgress<ProgressReport> progress, CancellationToken ct)
        {
            // Null counts as no extra data, so commands such as X and F send a single byte.
            if (additionalData == null)
            {
                additionalData = Array.Empty<byte>();
            }

            byte[] data = new byte[1 + additionalData.Length];
            data[0] = (byte)cmd;
            additionalData.CopyTo(data, 1);
            return RunStmCommand(data, progress, ct);
        }

        public void Reboot()
        {
            RunStmCommand('X', null, _progress, CancellationToken.None);
        }

        public void FactoryReset()
        {
            RunStmCommand('F', null, _progress, CancellationToken.None);
        }

        public uint GetUIntParameter(TlvType tlvType)
        {
            var response = RunStmCommand('G', new byte[]{(byte)tlvType}, _progress, CancellationToken.None);
            // The value is taken from the first four result bytes in host byte order.
            return BitConverter.ToUInt32(response.Result);
        }

        public void SetParameter(TlvType tlvType, byte[] payload)
        {
            byte[] bodyData = new byte[1 + payload.Length];
            bodyData[0] = (byte)tlvType;
            payload.CopyTo(bodyData, 1);
            RunStmCommand('P', bodyData, _progress, CancellationToken.None);
        }

        public void SwitchToStmBootloader()
        {            
            RunStmCommand('T', null, _progress, CancellationToken.None);
        }

        public void SwitchToStmApplication()
        {
            RunStmCommand('A', null, _progress, CancellationToken.None);
        }

        public byte[] ReadMemory(int startAddress, int length, CancellationToken ct)
        {
            byte[] data = new byte[length];
            var resp = RunStmCommand('R', BitConverter.GetBytes(startAddress), _progress, ct);
            // One command returns at most 60 bytes; the first length bytes are copied out.
            if (length > resp.Result.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Current implementation can only read up to 60 bytes");
            }
            Array.Copy(resp.Result, 0, data, 0, data.Length);
            return data;
        }

        public string ReadTrace()
        {
            // No progress is passed, so a pending trace command polls without reporting.
            StmStatus trace = RunStmCommand('D', Array.Empty<byte>(), null, CancellationToken.None);
            return Encoding.ASCII.GetString(trace.Result).TrimEnd('\0');
        }

        public void ReprogramStm(int startAddress, byte[] image, int sourceOffset, CancellationToken ct)
        {
            ReportStatus("Erasing...");
            // Erase progress comes from EraseSectorCount; the application is started only after
            // every block is written.
            RunStmCommand('E', null, _progress, ct);

            ReportStatus("Writing data");
            WriteData(startAddress, image, sourceOffset, ct);
            
            SwitchToStmApplication();
            
            ReportStatus("Complete - resetting", 1, 1);
        }

        private void WriteData(int startAddress, byte[] data, int sourceOffset, CancellationToken ct)
        {
            int prevPercentAddress = 0;
            int sourceIndex = sourceOffset;
            int targetAddress = startAddress;
            while (sourceIndex < data.Length)
            {
                // A status line goes out each time 512 or more bytes have been written since the
                // last one; because prevPercentAddress starts at 0, a sourceOffset of 512 or more
                // reports at once.
                if ((sourceIndex - prevPercentAddress) >= 512)
                {
                    ReportStatus($"Writing block to 0x{targetAddress:x}", sourceIndex - sourceOffset, (data.Length - sourceOffset));
                    prevPercentAddress = sourceIndex;
                }

                int advancement = WriteDataBlock(targetAddress, data, sourceIndex, null, ct);
                targetAddress += advancement;
                sourceIndex += advancement;
            }
        }

        private int WriteDataBlock(int address, byte[] data, int offset, IProgress<ProgressReport> progress, CancellationToken ct)
        {
            // Four address bytes in host byte order then up to 58 data bytes, so 100 bytes go as
            // 58 then 42, and a short final block is padded with zeros.
            const int BlockSize = 62;
            byte[] blockData = new byte[BlockSize];
            int dataToCopy = Math.Min(blockData.Length - 4, data.Length - offset);
            BitConverter.GetBytes(address).CopyTo(blockData, 0);
            Array.Copy(data, offset, blockData, 4, dataToCopy);
            RunStmCommand('W', blockData, progress, ct);
            return dataToCopy;
        }

        private PicStatus RunPicCommand(byte[] bodyData)
        {
            byte[] data = new byte[1 + bodyData.Length];
            data[0] = (byte) 'P';
            bodyData.CopyTo(data, 1);
            PicStatus resp = new PicStatus(SendAcknowledgedPacket(data));
            if (!resp.CommandPending)
            {
                return resp;
            }

            // PIC commands poll for up to 3 seconds with no delay between polls and no
            // cancellation check.
            DateTime timeoutAt = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < timeoutAt)
            {
                data = new byte[] {(byte)'P', 0x3F};
                resp = new PicStatus(SendAcknowledgedPacket(data));
                if (!resp.CommandPending)
                {
                    return resp;
                }
            }

            throw new TimeoutException($"Command {(char) bodyData[0]} did not complete in time");
        }

        private PicStatus RunPicCommand(char cmd, byte[] additionalData)
        {
            if (additionalData == null)
            {
                additionalData = Array.Empty<byte>();
            }

            byte[] data = new byte[1 + additionalData.Length];
            data[0] = (byte)cmd;
            additionalData.CopyTo(data, 1);
            return RunPicCommand(data);
        }

        private PicStatus ExecutePicCmd(PicCmd cmd)
        {
            return RunPicCommand('X', new byte[] { (byte)cmd });
        }
        
        private PicStatus ExecutePicCmd(PicCmd cmd, ushort param)
        {
            // The 16-bit parameter goes low byte first.
            return RunPicCommand('W', new byte[] { (byte)cmd, (byte)param, (byte)(param>>8)});
        }

        private void QueuePicCmd(List<byte> queue, PicCmd cmd)
        {
            queue.Add((byte)'X');
            queue.Add((byte)cmd);
            // A queued batch is sent as one packet body; going over 60 bytes throws before
            // anything is sent.
            if (queue.Count > 60)
            {
                throw new ApplicationException("Pic queue overflow");
            }
        }        
        
        private void QueuePicCmd(List<byte> queue, PicCmd cmd, ushort param)
        {
            queue.Add((byte)'W');
            queue.Add((byte)cmd);
            queue.Add((byte)param);
            queue.Add((byte)(param>>8));
            if (queue.Count > 60)
            {
                throw new ApplicationException("Pic queue overflow");
            }
        }
        
        private PicStatus ExecutePicCmdWithResult(PicCmd cmd)
        {
            return RunPicCommand('R', new byte[] { (byte)cmd });
        }
        
        private PicStatus Disconnect()
        {
            return RunPicCommand('D', null);
        }

        public void ReprogramPic(Pic pic, PicHexFile file, CancellationToken ct)
        {
            ReportStatus($"Entering programming mode {pic}");
            var entered = RunPicCommand('P', new [] { (byte)pic });
            ReportStatus($"Detected part ID {entered.Result:X4}");
            // Any other part ID leaves programming mode and fails without erasing.
            if (entered.Result != 0x3020)
            {
                Disconnect();
                throw new ProgrammingException($"Unexpected part ID {entered.Result:X4} on {pic}");
            }
            EraseAll();
            ReportStatus("Erased");
            ReadPicMemory(0, 10, ct);
            ushort[] codeWords = file.GetCodeWords();
            ReadPicMemory(0x8000, 9, ct);
            ushort[] configWords = file.GetConfigWords();
            
            WriteProgramMemory(codeWords);
            WriteConfigMemory(configWords, ct);
            ReadPicMemory(0, 10, ct);
            ReadPicMemory(0x8000, 9, ct);
            
            Disconnect();
            ReportStatus($"Programming complete", 100, 100);
        }

        public int ReadPicVersion(Pic pic, CancellationToken ct)
        {
            ReportStatus($"Entering programming mode {pic}");
            var entered = RunPicCommand('P', new [] { (byte)pic });
            ReportStatus($"Detected part ID {entered.Result:X4}");
            if (entered.Result != 0x3020)
            {
                Disconnect();
                return 0;
            }
            // The version is the first configuration word; values of 100 or more, such as 150,
            // return 0, as does a wrong part ID.
            var version = ReadPicMemory(0x8000, 1, ct);
            Disconnect();
            if (version[0] >= 100)
            {
                return 0;
            }
            return version[0];
        }

        private void EraseAll()
        {
            // Erases once at the reset address and again after LoadConfig moves into configuration
            // space, waiting 100 ms after each erase.
            ExecutePicCmd(PicCmd.ResetAddress);
            ExecutePicCmd(PicCmd.BulkErase);
            Thread.Sleep(100);
            ExecutePicCmd(PicCmd.LoadConfig, 0);
            ExecutePicCmd(PicCmd.BulkErase);
            Thread.Sleep(100);
        }

        private ushort[] ReadPicMemory(int startAddress, int length, CancellationToken ct)
        {
            ExecutePicCmd(PicCmd.ResetAddress);
            // Reading starts at word 0 of program space or, for any startAddress of 0x8000 or
            // above, at the first configuration word.
            if (startAddress >= 0x8000)
            {
                ExecutePicCmd(PicCmd.LoadConfig, 0);
            }
            ushort[] result = new ushort[length];
            for (int idx = 0; idx < length; idx++)
            {
                result[idx] = (ushort)ExecutePicCmdWithResult(PicCmd.ReadProgData).Result;
                ExecutePicCmd(PicCmd.IncrementAddress);
                ct.ThrowIfCancellationRequested();
            }

            return result;
        }

        private void WriteProgramMemory(ushort[] programData)
        {
            int count = 0;
            // Rounds up to a multiple of 32, so 70 words become 96, and words past the file's end
            // are written as 0xFFFF.
            int dataLength = (programData.Length + 31) & ~0x1F;
            ExecutePicCmd(PicCmd.ResetAddress);
            while (count < dataLength)
            {
                List<byte> queue = new List<byte>();
                // Eight words per packet: each takes 6 queued bytes and every 32nd adds 3 more to
                // start a timed program, so a batch is at most 51 bytes.
                for (int block = 0; block < 8; block++)
                {
                    QueuePicCmd(queue, PicCmd.LoadProgData, count < programData.Length ? programData[count] : (ushort)0xFFFF);
                    // Programming starts after each 32nd loaded word; because dataLength is a
                    // multiple of 32, the last group is always programmed.
                    if (((count + 1) % 32) == 0)
                    {
                        QueuePicCmd(queue, PicCmd.BeginInternalTimedProgram);
                        queue.Add((byte)'S');
                    }

                    QueuePicCmd(queue, PicCmd.IncrementAddress);
                    count += 1;
                }

                RunPicCommand(queue.ToArray());
                ReportStatus($"USB Programming {(int)(100.0 * count / dataLength)}", count, dataLength);
            }
        }

        private void WriteConfigMemory(ushort[] configData, CancellationToken ct)
        {
            try
            {
                int count = 0;
                ExecutePicCmd(PicCmd.ResetAddress);
                ExecutePicCmd(PicCmd.LoadConfig, 0);
                // Words 0 to 3 go to 0x8000 to 0x8003, the next three increments skip 0x8004 to
                // 0x8006, and words 7 and 8 go to 0x8007 and 0x8008, so configData needs at least
                // 9 entries.
                for (; count < 4; count++)
                {
                    WriteSingleConfigWord(count, configData[count]);
                    ExecutePicCmd(PicCmd.IncrementAddress);
                }
            
                ExecutePicCmd(PicCmd.IncrementAddress);
                count++;
                ExecutePicCmd(PicCmd.IncrementAddress);
                count++;
                ExecutePicCmd(PicCmd.IncrementAddress);
                count++;
                WriteSingleConfigWord(count, configData[count]);
                ExecutePicCmd(PicCmd.IncrementAddress);
                count++;
                WriteSingleConfigWord(count, configData[count]);
            }
            catch (ProgrammingException)
            {
                // On a verify failure the nine configuration words are read before the exception
                // is rethrown.
                ReadPicMemory(0x8000, 9, ct);
                throw;
            }            
            ReportStatus($"Configuration write complete", 100, 100);

        }

        private void WriteSingleConfigWord(int address, ushort dataValue)
        {
            ExecutePicCmd(PicCmd.LoadProgData, dataValue);
            ExecutePicCmd(PicCmd.BeginInternalTimedProgram);
            RunPicCommand('S', null);
            var read = ExecutePicCmdWithResult(PicCmd.ReadProgData);
            // Only the low 14 bits are compared, so an expected 0xC123 passes when 0x0123 is read
            // back.
            if (read.Result != (dataValue & 0x3FFF))
            {
                throw new ProgrammingException($"Config verify failed @ {0x8000 + address:X}, read {read.Result:x}, expected {dataValue:x}");
            }
        }
    }
}
