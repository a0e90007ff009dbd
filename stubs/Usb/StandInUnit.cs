// Part of the USB stand-in (see HidApi.cs here): a simulated tortaRo unit. Its STM flash, serial
// word, parameters, PIC helper chips and Nextion display answer the 64-byte requests of
// TortaRoBootloaderInterface in the layouts that class reads; versions are computed from what was
// written, never stored.
using System.Text;
using jalviRa.Configuration;

namespace jalviRa.USB;

public class StandInUnit
{
    private const int FlashStart = 0x08000000;
    private const int FlashSize = 0x20000;
    private const ulong VersionMarker = 0x12436576ABCDEF12UL;

    private readonly object _lock = new object();
    private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
    private readonly byte[] _serial = Enumerable.Repeat((byte)0xFF, 8).ToArray();
    private readonly Dictionary<TlvType, byte[]> _parameters = new Dictionary<TlvType, byte[]>();
    private readonly Dictionary<byte, StandInPic> _pics = new Dictionary<byte, StandInPic>();
    private readonly StringBuilder _trace = new StringBuilder();
    private readonly int _bootloaderLength;
    private readonly int _serialNumberAddress;
    private int _erasePollsLeft;
    private StandInPic? _activePic;

    public StandInUnit(ushort productId, bool inBootloader)
    {
        ProductId = productId;
        InBootloader = inBootloader;
        _bootloaderLength = productId == 0x7006 ? 0x8000 : 0x10000;
        _serialNumberAddress = productId switch
        {
            0x7006 => 0x2010ff00,
            0x7008 => 0x2002ff00,
            _ => 0x1FFF7800
        };
        byte[] pics = productId switch
        {
            0x7005 => [2, 3],
            0x7008 => [2, 3, 4, 5, 6],
            _ => []
        };
        foreach (var pic in pics)
            _pics[pic] = new StandInPic();
        if (productId == 0x7008)
            Display = new StandInDisplay(Environment.GetEnvironmentVariable("STANDIN_DISPLAY_MODEL") ?? "NX4832T035", AddTrace);
        FactoryParameters();
    }

    public ushort ProductId { get; }
    public string DevicePath => $@"\\?\hid#vid_1125&pid_{ProductId:x4}#standin#{{4d1e55b2-f16f-11cf-88cb-001111000030}}";
    public bool InBootloader { get; private set; }
    public StandInDisplay? Display { get; }
    public int ApplicationVersion => FindVersion(_bootloaderLength, FlashSize);
    public int BootloaderVersion => FindVersion(0, _bootloaderLength);
    public ulong Serial => BitConverter.ToUInt64(_serial, 0);

    /// <summary>
    /// How many of the next requests the unit takes without answering, as a unit that hangs.
    /// </summary>
    public int RequestsToIgnore { get; set; }

    /// <summary>
    /// The trace so far that has not been read by 'D'.
    /// </summary>
    public string Trace
    {
        get { lock (_lock) return _trace.ToString(); }
    }

    private void FactoryParameters()
    {
        _parameters[TlvType.IpAddress] = [192, 168, 1, 50];
        _parameters[TlvType.IpMask] = [255, 255, 255, 0];
        _parameters[TlvType.IpGateway] = [192, 168, 1, 1];
    }

    private void AddTrace(string line) => _trace.Append(line).Append('\n');

    private int FindVersion(int from, int to)
    {
        for (var offset = from; offset + 12 <= to; offset += 4)
        {
            if (BitConverter.ToUInt64(_flash, offset) == VersionMarker)
                return BitConverter.ToInt32(_flash, offset + 8);
        }
        return 0;
    }

    public byte[] Process(byte[] request)
    {
        lock (_lock)
        {
            var reply = new byte[64];
            switch ((char)request[0])
            {
                case 'V':
                    var version = InBootloader
                        ? $"BOOT{BootloaderVersion}"
                        : $"APPV{ApplicationVersion},{BootloaderVersion},DISPVER{Display?.Version ?? 0:000}";
                    Encoding.ASCII.GetBytes(version).CopyTo(reply, 0);
                    break;
                case 'S':
                    RunStmCommand(request, reply);
                    break;
                case 'P':
                    RunPicCommands(request, reply);
                    break;
                case 'D':
                    if (Display is null)
                        break;
                    var body = request.Skip(3).Take(request[1]).ToArray();
                    if (body.Length > 0)
                        AddTrace($"Display command received ({body.Length} bytes)");
                    var output = Display.Receive(request[2] == 1 ? 115200 : 9600, body, 63);
                    reply[0] = (byte)output.Length;
                    output.CopyTo(reply, 1);
                    break;
                case 'C':
                    AddTrace($"Cue taken: {BitConverter.ToString(request, 1, 8)}");
                    break;
            }
            return reply;
        }
    }

    /// <summary>
    /// Replies in the StmStatus layout: pending flag, sectors remaining, 60 result bytes.
    /// </summary>
    private void RunStmCommand(byte[] request, byte[] reply)
    {
        var address = BitConverter.ToInt32(request, 2);
        switch ((char)request[1])
        {
            case 'E':
                // The area that is not running is erased; the erase takes a few status polls.
                var (from, to) = InBootloader ? (_bootloaderLength, FlashSize) : (0, _bootloaderLength);
                for (var i = from; i < to; i++)
                    _flash[i] = 0xFF;
                AddTrace(InBootloader ? "Erased application" : "Erased bootloader");
                _erasePollsLeft = 3;
                break;
            case 'W':
                var offset = address - FlashStart;
                if (offset >= 0 && offset + 58 <= FlashSize)
                    Array.Copy(request, 6, _flash, offset, 58);
                AddTrace($"Wrote 0x{address:x8}");
                break;
            case 'R':
                for (var i = 0; i < 60; i++)
                {
                    var at = address + i;
                    reply[2 + i] = at - _serialNumberAddress is >= 0 and < 8 ? _serial[at - _serialNumberAddress]
                        : at - FlashStart is >= 0 and < FlashSize ? _flash[at - FlashStart] : (byte)0xFF;
                }
                break;
            case 'S':
                Array.Copy(request, 2, _serial, 0, 8);
                AddTrace($"Serial number set to 0x{Serial:x8}");
                break;
            case 'G':
                _parameters.GetValueOrDefault((TlvType)request[2], [0, 0, 0, 0]).CopyTo(reply, 2);
                break;
            case 'P':
                _parameters[(TlvType)request[2]] = request.Skip(3).Take(4).ToArray();
                AddTrace($"Parameter {request[2]} set");
                break;
            case 'F':
                FactoryParameters();
                AddTrace("Factory reset");
                break;
            case 'T':
                InBootloader = true;
                AddTrace("Switched to bootloader");
                break;
            case 'A':
                InBootloader = false;
                AddTrace("Started application");
                break;
            case 'X':
                InBootloader = false;
                AddTrace("Rebooted");
                break;
            case 'D':
                var text = _trace.ToString(0, Math.Min(60, _trace.Length));
                _trace.Remove(0, text.Length);
                Encoding.ASCII.GetBytes(text).CopyTo(reply, 2);
                break;
            case '?':
                if (_erasePollsLeft > 0)
                    _erasePollsLeft--;
                break;
        }
        reply[0] = (byte)(_erasePollsLeft > 0 ? 1 : 0);
        reply[1] = (byte)(_erasePollsLeft * 3);
    }

    /// <summary>
    /// Runs the packet's PIC entries in turn; replies in the PicStatus layout: active chip, pending
    /// flag, 16-bit result.
    /// </summary>
    private void RunPicCommands(byte[] request, byte[] reply)
    {
        ushort result = 0;
        for (var i = 1; i < request.Length;)
        {
            switch ((char)request[i])
            {
                case 'P':
                    _activePic = _pics.GetValueOrDefault(request[i + 1]);
                    reply[0] = request[i + 1];
                    result = (ushort)(_activePic is null ? 0 : 0x3020);
                    i += 2;
                    break;
                case 'X':
                    _activePic?.Execute(request[i + 1], 0);
                    i += 2;
                    break;
                case 'W':
                    _activePic?.Execute(request[i + 1], BitConverter.ToUInt16(request, i + 2));
                    i += 4;
                    break;
                case 'R':
                    result = _activePic?.Execute(request[i + 1], 0) ?? 0;
                    i += 2;
                    break;
                case 'S':
                case '?':
                    i += 1;
                    break;
                case 'D':
                    _activePic = null;
                    i += 1;
                    break;
                default:
                    i = request.Length;
                    break;
            }
        }
        BitConverter.GetBytes(result).CopyTo(reply, 2);
    }
}

/// <summary>
/// A PIC helper chip in programming mode: 14-bit program and configuration words behind one
/// address counter.
/// </summary>
public class StandInPic
{
    private const int ConfigStart = 0x8000;
    private readonly ushort[] _program = Enumerable.Repeat((ushort)0x3FFF, 0x8000).ToArray();
    private readonly ushort[] _config = Enumerable.Repeat((ushort)0x3FFF, 16).ToArray();
    private readonly Dictionary<int, ushort> _latches = new Dictionary<int, ushort>();
    private int _address;

    private static void Erase(ushort[] words)
    {
        for (var i = 0; i < words.Length; i++)
            words[i] = 0x3FFF;
    }

    public ushort Execute(byte command, ushort parameter)
    {
        switch (command)
        {
            case 22: // ResetAddress
                _address = 0;
                break;
            case 0: // LoadConfig
                _address = ConfigStart;
                break;
            case 6: // IncrementAddress
                _address++;
                break;
            case 2: // LoadProgData
                _latches[_address] = (ushort)(parameter & 0x3FFF);
                break;
            case 8: // BeginInternalTimedProgram
                foreach (var latch in _latches)
                {
                    if (latch.Key >= ConfigStart)
                        _config[(latch.Key - ConfigStart) & 15] = latch.Value;
                    else
                        _program[latch.Key & 0x7FFF] = latch.Value;
                }
                _latches.Clear();
                break;
            case 9: // BulkErase
                Erase(_program);
                if (_address >= ConfigStart)
                    Erase(_config);
                break;
            case 4: // ReadProgData
                return _address >= ConfigStart ? _config[(_address - ConfigStart) & 15] : _program[_address & 0x7FFF];
        }
        return 0;
    }
}
