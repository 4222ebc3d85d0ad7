/*
 * Checks PngProvenanceTagger.AddAiGeneratedTags on minimal PNGs built in memory. Local helpers
 * build the chunks and parse them back, with a CRC-32 check. The tagger must insert two tEXt
 * chunks and one iTXt XMP chunk just before IEND, with correct CRCs. A file that is already
 * tagged, and input that is not a PNG, must come back unchanged.
 */
using System.Text;
using obviVel.Core.Services;
using Xunit;

namespace obviVel.Tests;

public class PngProvenanceTests
{
    /// <summary>
    /// The standard 8-byte PNG signature.
    /// </summary>
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Lays out length, type, data and CRC. Only the lowest length byte is written, so data must
    /// stay under 256 bytes. The CRC bytes are left zero.
    /// </summary>
    private static byte[] Chunk(string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        chunk[3] = (byte)data.Length;
        Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        return chunk;
    }

    private static byte[] Png(params byte[][] extra)
        => [.. Signature, .. Chunk("IHDR", new byte[13]), .. Chunk("IDAT", [1, 2, 3]), .. extra.SelectMany(c => c), .. Chunk("IEND", [])];

    /// <summary>
    /// Reads chunks after the 8-byte signature. Each has a 4-byte big-endian length, the type, the
    /// data decoded as UTF-8, and the stored CRC. The stored CRC is compared with one computed over
    /// the type and data, that is len + 4 bytes from pos + 4. Each step moves 12 + len bytes.
    /// </summary>
    private static List<(string Type, string Text, bool CrcOk)> Chunks(byte[] png)
    {
        var list = new List<(string, string, bool)>();
        for (int pos = 8; pos < png.Length;)
        {
            int len = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
            uint stored = (uint)((png[pos + 8 + len] << 24) | (png[pos + 9 + len] << 16) | (png[pos + 10 + len] << 8) | png[pos + 11 + len]);
            list.Add((Encoding.ASCII.GetString(png, pos + 4, 4), Encoding.UTF8.GetString(png, pos + 8, len), Crc(png, pos + 4, len + 4) == stored));
            pos += 12 + len;
        }
        return list;
    }

    /// <summary>
    /// The CRC-32 that PNG uses: reflected polynomial 0xEDB88320, start value all ones, result
    /// inverted.
    /// </summary>
    private static uint Crc(byte[] b, int start, int count)
    {
        uint c = 0xFFFFFFFF;
        for (int i = start; i < start + count; i++)
        {
            c ^= b[i];
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    [Fact]
    public void TagsAreValidChunksInsertedBeforeIend()
    {
        var png = Png();
        var tagged = PngProvenanceTagger.AddAiGeneratedTags(png)!;
        var chunks = Chunks(tagged);

        Assert.Equal(["IHDR", "IDAT", "tEXt", "tEXt", "iTXt", "IEND"], chunks.Select(c => c.Type));
        // An empty IEND is 12 bytes, so every byte before it must be copied through unchanged.
        Assert.Equal(png.Take(png.Length - 12), tagged.Take(png.Length - 12));
        Assert.Equal("Software\0obviVel", chunks[2].Text);
        Assert.StartsWith("Comment\0AI-generated", chunks[3].Text);
        Assert.StartsWith("XML:com.adobe.xmp\0", chunks[4].Text);
        Assert.Contains("trainedAlgorithmicMedia", chunks[4].Text);
        // Only the inserted chunks are checked, because the helper-built chunks carry zero CRCs.
        Assert.All(chunks.Skip(2).Take(3), c => Assert.True(c.CrcOk));
    }

    [Fact]
    public void TaggedOrInvalidInputIsLeftAsItIs()
    {
        var once = PngProvenanceTagger.AddAiGeneratedTags(Png())!;
        // Tagging twice gives the same bytes as tagging once.
        Assert.Equal(once, PngProvenanceTagger.AddAiGeneratedTags(once));

        // a comment that merely mentions the marker is not a provenance tag
        var commented = Png(Chunk("tEXt", Encoding.ASCII.GetBytes("Comment\0trainedAlgorithmicMedia")));
        // The file still gains all three tag chunks.
        Assert.Equal(3, Chunks(PngProvenanceTagger.AddAiGeneratedTags(commented)!).Count - Chunks(commented).Count);

        var notPng = Encoding.ASCII.GetBytes("GIF89a not a png at all");
        // Invalid input is returned as the same array instance, not a copy.
        Assert.Same(notPng, PngProvenanceTagger.AddAiGeneratedTags(notPng));
        // Drops the 12-byte IEND, so there is no place to insert the tags.
        var noIend = Png()[..^12];
        Assert.Same(noIend, PngProvenanceTagger.AddAiGeneratedTags(noIend));
        Assert.Null(PngProvenanceTagger.AddAiGeneratedTags(null));
    }
}
