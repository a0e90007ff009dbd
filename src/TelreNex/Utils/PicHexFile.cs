/*
 * Parses Intel HEX text into 16-bit words for a code range of words 0 to 32767 and a configuration
 * range of words 32768 to 32783. Each data record's bytes are offered to both HexBlocks, which
 * halve byte addresses into word addresses, keep only those in their range and place even bytes
 * low and odd bytes high. Extended linear address records set the upper part of later addresses.
 * Other record types, lines shorter than 9 characters and lines not starting with ':' are ignored.
 */
using System.Globalization;

namespace TelreNex.Utils;

class HexBlock
{
    public int StartAddress { get; }

    public int EndAddress { get; }

    /// <summary>
    /// Highest word written so far; GetWords returns the words from StartAddress through it, with
    /// unwritten gaps as 0.
    /// </summary>
    public int HighWater { get; private set; }

    private ushort[] _data;

    public HexBlock(int startAddress, int endAddress)
    {
        StartAddress = startAddress;
        EndAddress = endAddress;
        HighWater = startAddress - 1;
        _data = new ushort[EndAddress - StartAddress];
    }

    public void TryAddByte(int byteAddress, byte data)
    {
        int wordAddress = byteAddress >> 1;
        int odd = byteAddress & 1;
        if (wordAddress < StartAddress)
        {
            return;
        }

        if (wordAddress >= EndAddress)
        {
            return;
        }

        if (odd == 0)
        {
            // An even byte replaces the whole word and an odd byte ORs into the high half, so a
            // word's even byte must arrive first.
            _data[wordAddress - StartAddress] = data;
        }
        else
        {
            _data[wordAddress - StartAddress] |= (ushort)(data << 8);
        }

        // Starts just below StartAddress, so a block with no word written returns no words.
        HighWater = Math.Max(HighWater, wordAddress);
    }

    public ushort[] GetWords()
    {
        ushort[] data = new ushort[HighWater + 1 - StartAddress];
        Array.Copy(_data, 0, data, 0, data.Length);
        return data;
    }
}

public class PicHexFile
{
    private readonly HexBlock _code = new HexBlock(0, 32768);
    private readonly HexBlock _config = new HexBlock(32768, 32784);
    private int _addressOffset;

    public void ReadFile(string filename)
    {
        using (var fs = new FileStream(filename, FileMode.Open))
        {
            ReadStream(fs);
        }
    }

    public void ReadStream(Stream stream)
    {
        // Disposing the reader also closes the stream passed in.
        using (StreamReader reader = new StreamReader(stream))
        {
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine() ?? "";
                ProcessLine(line);
            }
        }
    }

    public void ReadBinary(byte[] data)
    {
        using (MemoryStream ms = new MemoryStream(data))
        {
            using (StreamReader reader = new StreamReader(ms))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine() ?? "";
                    ProcessLine(line);
                }
            }
        }
    }

    private void ProcessLine(string line)
    {
        if ((line.Length < 9) || (line[0] != ':'))
        {
            return;
        }

        byte size = byte.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
        int address = _addressOffset + ushort.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
        int recordType = byte.Parse(line.Substring(7, 2), NumberStyles.HexNumber);

        switch (recordType)
        {
            case 0x00:
                int targetAddress = address;
                for (int ptr = 9; ptr < (9 + size * 2); ptr += 2)
                {
                    byte dataByte = byte.Parse(line.Substring(ptr, 2), NumberStyles.HexNumber);
                    _code.TryAddByte(targetAddress, dataByte);
                    _config.TryAddByte(targetAddress, dataByte);
                    targetAddress++;
                }

                break;
            case 0x04:
                // Applies to every later line until the next such record; "0001" gives byte offset
                // 0x10000, which is word 0x8000, the first configuration word.
                _addressOffset = ushort.Parse(line.Substring(9, 4), NumberStyles.HexNumber) * 65536;
                break;

            default:
                break;
        }
    }

    public ushort[] GetCodeWords()
    {
        return _code.GetWords();
    }

    public ushort[] GetConfigWords()
    {
        return _config.GetWords();
    }
}
