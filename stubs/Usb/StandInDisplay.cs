// Part of the USB stand-in (see HidApi.cs here): the Nextion display of a simulated MasterCue v7,
// behind the unit's serial relay. Bytes sent at a rate other than the display's are lost.
using System.Text;

namespace jalviRa.USB;

public class StandInDisplay(string model, Action<string> trace)
{
    private const int PageLength = 4096;
    private readonly List<byte> _command = new List<byte>();
    private readonly Queue<byte> _output = new Queue<byte>();
    private byte[]? _upload;
    private int _uploaded;

    public int BaudRate { get; private set; } = 9600;
    public byte[] Image { get; private set; } = [];

    /// <summary>
    /// The three digits after "DISPVER" in the last image the display took; 0 before any.
    /// </summary>
    public int Version
    {
        get
        {
            var text = Encoding.ASCII.GetString(Image);
            var at = text.IndexOf("DISPVER", StringComparison.Ordinal);
            return at >= 0 && at + 10 <= text.Length && int.TryParse(text.Substring(at + 7, 3), out var version) ? version : 0;
        }
    }

    /// <summary>
    /// Takes the bytes sent at baudRate and returns up to maxReply bytes that the display has sent.
    /// </summary>
    public byte[] Receive(int baudRate, byte[] data, int maxReply)
    {
        if (baudRate == BaudRate)
        {
            foreach (var b in data)
                Take(b);
        }
        var reply = new byte[Math.Min(maxReply, _output.Count)];
        for (var i = 0; i < reply.Length; i++)
            reply[i] = _output.Dequeue();
        return reply;
    }

    private void Take(byte b)
    {
        if (_upload is not null)
        {
            _upload[_uploaded++] = b;
            if (_uploaded == _upload.Length)
            {
                // The display restarts on its new image, at its power-up rate.
                Image = _upload;
                _upload = null;
                BaudRate = 9600;
                trace($"Display took an image of {Image.Length} bytes");
                _output.Enqueue(0x05);
            }
            else if (_uploaded % PageLength == 0)
            {
                _output.Enqueue(0x05);
            }
            return;
        }

        _command.Add(b);
        var count = _command.Count;
        if (count >= 3 && _command[count - 1] == 0xFF && _command[count - 2] == 0xFF && _command[count - 3] == 0xFF)
        {
            var command = Encoding.ASCII.GetString(_command.ToArray(), 0, count - 3);
            _command.Clear();
            Execute(command);
        }
    }

    private void Execute(string command)
    {
        if (command.Length > 0)
            trace($"Display: {command}");
        if (command == "connect")
        {
            Send($"comok 1,30614-0,{model}_011R,52,61488,D264B8204F0E1828,16777216");
        }
        else if (command.StartsWith("bauds="))
        {
            BaudRate = int.Parse(command.Substring(6));
        }
        else if (command.StartsWith("whmi-wri "))
        {
            _upload = new byte[int.Parse(command.Substring(9).Split(',')[0])];
            _uploaded = 0;
            _output.Enqueue(0x05);
        }
        else if (command == "rest")
        {
            BaudRate = 9600;
        }
    }

    private void Send(string text)
    {
        foreach (var b in Encoding.ASCII.GetBytes(text))
            _output.Enqueue(b);
        for (var i = 0; i < 3; i++)
            _output.Enqueue(0xFF);
    }
}
