/*
 * Unit tests for the text and path helpers that need no server or window: chunked UTF-8 decoding,
 * line splitting, slash-separated paths and byte-size formatting.
 */
using System.Linq;
using System.Text;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void Utf8ChunkDecoder_JoinsCharacterSplitAcrossChunks()
    {
        byte[] text = Encoding.UTF8.GetBytes("aé€😀z");
        // The text is 11 bytes (1+2+3+4+1), so splits 1 to 10 fall inside each multi-byte
        // character as well as between characters. The 3-byte offset checks that offsets are
        // honoured.
        for (int split = 1; split < text.Length; split++)
        {
            var decoder = new Utf8ChunkDecoder();
            byte[] padded = new byte[text.Length + 3];
            text.CopyTo(padded, 3);
            string result = decoder.Decode(padded, 3, split) + decoder.Decode(padded, 3 + split, text.Length - split);
            Assert.Equal("aé€😀z", result);
        }
    }

    [Fact]
    public void LineSplitter_KeepsPartialLineUntilNewline()
    {
        var splitter = new LineSplitter();
        byte[] data = Encoding.UTF8.GetBytes("one\ntw€o\nthr");
        // The first 6 bytes end after "tw", which is held back until the next newline. "thr" never
        // gets a newline and stays in PartialLine.
        Assert.Equal(new[] { "one" }, splitter.AppendAndSplit(data, 0, 6).ToArray());
        Assert.Equal(new[] { "tw€o" }, splitter.AppendAndSplit(data, 6, data.Length - 6).ToArray());
        Assert.Equal("thr", splitter.PartialLine);
    }

    [Fact]
    public void SlashPath_NormalizesCombinesAndFindsParent()
    {
        Assert.Equal("/bar.txt", SlashPath.NormalizePath("/foo/../bar.txt"));
        Assert.Equal("../x", SlashPath.NormalizePath("./../x"));
        Assert.Equal("/a/b", SlashPath.CombinePaths("/a/", "b"));
        Assert.Equal("/c", SlashPath.CombinePaths("/a", "/c"));
        Assert.Equal("/a", SlashPath.GetDirectory("/a/b"));
        Assert.Equal("/", SlashPath.GetDirectory("/a"));
        Assert.Equal("", SlashPath.GetDirectory("a"));
    }

    [Fact]
    public void FormatByteSize_SwitchesUnitAboveTenOfThePrevious()
    {
        // 10240 is exactly ten times 1024 and stays in bytes, while one byte more switches to K.
        // Passing true gives the longer suffixes "GB" and "bytes".
        Assert.Equal("10240", TextHelpers.FormatByteSize(10240));
        Assert.Equal("10K", TextHelpers.FormatByteSize(10241));
        Assert.Equal("20M", TextHelpers.FormatByteSize(20L * 1024 * 1024));
        Assert.Equal("11GB", TextHelpers.FormatByteSize(11L * 1024 * 1024 * 1024, true));
        Assert.Equal("5 bytes", TextHelpers.FormatByteSize(5, true));
    }
}
