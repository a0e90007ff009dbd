/*
 * Feeds a short hex text, which includes a line that is not a record, through both read methods of
 * PicHexFile. Data before the extended linear address record should come out as code words, and
 * data after it as config words.
 */
using System.Text;
using TelreNex.Utils;
using Xunit;

namespace TelreNex.Tests;

public class PicHexFileTests
{
    [Fact]
    public void ReadsCodeWordsAndConfigWordsAfterAnExtendedLinearAddress()
    {
        const string hex = """
            :0600000001302B00FF3F67
            not a record
            :020000040001F9
            :040000000C00FF3FB2
            :00000001FF
            """;
        var file = new PicHexFile();
        file.ReadStream(new MemoryStream(Encoding.ASCII.GetBytes(hex)));

        Assert.Equal(new ushort[] { 0x3001, 0x002B, 0x3FFF }, file.GetCodeWords());
        Assert.Equal(new ushort[] { 0x000C, 0x3FFF }, file.GetConfigWords());

        var codeOnly = new PicHexFile();
        // A single data record with no address or end record gives code words only, so the config
        // list is empty.
        codeOnly.ReadBinary(Encoding.ASCII.GetBytes(":0600000001302B00FF3F67"));
        Assert.Empty(codeOnly.GetConfigWords());
    }
}
