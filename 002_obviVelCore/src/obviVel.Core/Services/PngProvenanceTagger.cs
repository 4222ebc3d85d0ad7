using System.Text;

namespace obviVel.Core.Services;

/// <summary>
/// Adds machine-readable AI provenance metadata to PNG exports.
/// </summary>
public static class PngProvenanceTagger
{
    private const string SoftwareKeyword = "Software";
    private const string SoftwareText = "obviVel";
    private const string CommentKeyword = "Comment";
    private const string CommentText = "AI-generated image created with Google Gemini (NanoBanana) via obviVel.";
    private const string XmpKeyword = "XML:com.adobe.xmp";
    private const string XmpProvenanceMarker = "trainedAlgorithmicMedia";
    private const string XmpPacket =
        "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
        "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
        "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
        "<rdf:Description rdf:about=\"\" xmlns:Iptc4xmpExt=\"http://iptc.org/std/Iptc4xmpExt/2008-02-29/\">" +
        "<Iptc4xmpExt:DigitalSourceType>https://cv.iptc.org/newscodes/digitalsourcetype/trainedAlgorithmicMedia</Iptc4xmpExt:DigitalSourceType>" +
        "</rdf:Description>" +
        "</rdf:RDF>" +
        "</x:xmpmeta>" +
        "<?xpacket end=\"w\"?>";

    /// <summary>
    /// Standard 8-byte PNG file signature. Chunk parsing starts right after it.
    /// </summary>
    private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] TextChunkType = Encoding.ASCII.GetBytes("tEXt");
    private static readonly byte[] ITxtChunkType = Encoding.ASCII.GetBytes("iTXt");
    private static readonly byte[] IendChunkType = Encoding.ASCII.GetBytes("IEND");

    /// <summary>
    /// Adds Software, Comment, and XMP metadata tags before the PNG IEND chunk. Existing provenance tags are left unchanged.
    /// </summary>
    /// <param name="pngBytes">PNG file bytes to tag. Null or empty arrays are returned unchanged.</param>
    /// <returns>PNG bytes with provenance metadata tags, or the original bytes when input is not a valid PNG stream.</returns>
    public static byte[]? AddAiGeneratedTags(byte[]? pngBytes)
    {
        if (pngBytes == null || pngBytes.Length == 0)
        {
            return pngBytes;
        }

        // Input that is not a walkable chunk sequence reaching IEND is returned unchanged, as the
        // same array.
        if (!TryFindIendOffset(pngBytes, out int iendOffset))
        {
            return pngBytes;
        }

        // Only an XMP iTXt chunk carrying the marker counts as already tagged, so repeated calls
        // add nothing. Existing Software or Comment chunks alone do not stop tagging.
        if (HasProvenanceTags(pngBytes))
        {
            return pngBytes;
        }

        var chunks = new List<byte[]>
        {
            BuildTextChunk(SoftwareKeyword, SoftwareText),
            BuildTextChunk(CommentKeyword, CommentText),
            BuildITxtChunk(XmpKeyword, XmpPacket)
        };
        int addedLength = chunks.Sum(chunk => chunk.Length);

        byte[] output = new byte[pngBytes.Length + addedLength];
        // Every byte before IEND is copied verbatim. The new chunks go in next, so IEND stays
        // last.
        Array.Copy(pngBytes, 0, output, 0, iendOffset);

        int offset = iendOffset;
        foreach (byte[] chunk in chunks)
        {
            Array.Copy(chunk, 0, output, offset, chunk.Length);
            offset += chunk.Length;
        }

        // Copies IEND and any trailing bytes after it, so the output length is exactly input
        // length plus addedLength.
        Array.Copy(pngBytes, iendOffset, output, offset, pngBytes.Length - iendOffset);

        return output;
    }

    private static IEnumerable<Chunk> WalkChunks(byte[] bytes)
    {
        // The file needs the signature plus at least one 12-byte chunk (length, type, CRC), so at
        // least 20 bytes.
        if (bytes.Length < Signature.Length + 12)
        {
            yield break;
        }

        for (int i = 0; i < Signature.Length; i++)
        {
            if (bytes[i] != Signature[i])
            {
                yield break;
            }
        }

        int pos = Signature.Length;
        // Each step needs 8 bytes for the length and type fields. chunkEnd is a long so a length
        // near uint.MaxValue cannot overflow. A chunk running past the buffer ends the walk, so an
        // IEND after it is never found.
        while (pos + 8 <= bytes.Length)
        {
            uint length = ReadUInt32BigEndian(bytes, pos);
            long chunkEnd = (long)pos + 12 + length;
            if (chunkEnd > bytes.Length)
            {
                yield break;
            }

            // DataStart is Offset + 8. Stored CRCs are not checked.
            yield return new Chunk(pos, pos + 8, length);
            // This fits in an int because chunkEnd was already bounded by bytes.Length.
            pos = (int)chunkEnd;
        }
    }

    private static bool TryFindIendOffset(byte[] bytes, out int iendOffset)
    {
        foreach (Chunk chunk in WalkChunks(bytes))
        {
            // The first IEND wins, and its offset is where the new chunks are inserted.
            if (ChunkTypeEquals(bytes, chunk.Offset + 4, IendChunkType))
            {
                iendOffset = chunk.Offset;
                return true;
            }
        }

        iendOffset = 0;
        return false;
    }

    private static bool HasProvenanceTags(byte[] bytes)
    {
        foreach (Chunk chunk in WalkChunks(bytes))
        {
            if (ChunkTypeEquals(bytes, chunk.Offset + 4, ITxtChunkType) &&
                KeywordMatches(bytes, chunk.DataStart, chunk.DataLength, XmpKeyword) &&
                DataContains(bytes, chunk.DataStart, (int)chunk.DataLength, XmpProvenanceMarker))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when an ASCII <paramref name="marker"/> appears verbatim within the data span. Pinning
    /// the XMP chunk on both its keyword and the marker string guards against a free-form Comment
    /// (or any other text chunk) that happens to mention the marker being treated as a provenance tag.
    /// </summary>
    private static bool DataContains(byte[] bytes, int dataStart, int dataLength, string marker)
    {
        byte[] target = Encoding.ASCII.GetBytes(marker);
        if (target.Length == 0 || dataLength < target.Length)
        {
            return false;
        }

        // Last start position where the marker still fits. With 10 data bytes and a 4-byte marker,
        // starts run from dataStart to dataStart + 6.
        int end = dataStart + dataLength - target.Length;
        for (int p = dataStart; p <= end; p++)
        {
            bool match = true;
            for (int j = 0; j < target.Length; j++)
            {
                if (bytes[p + j] != target[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                return true;
            }
        }

        return false;
    }

    private static bool KeywordMatches(byte[] bytes, int dataStart, uint dataLength, string keyword)
    {
        byte[] keywordBytes = Encoding.ASCII.GetBytes(keyword);
        // Data must hold the keyword plus its null separator. Requiring the 0 right after the
        // keyword stops a longer keyword with the same prefix from matching.
        if (dataLength < (uint)keywordBytes.Length + 1U)
        {
            return false;
        }

        for (int i = 0; i < keywordBytes.Length; i++)
        {
            if (bytes[dataStart + i] != keywordBytes[i])
            {
                return false;
            }
        }

        return bytes[dataStart + keywordBytes.Length] == 0;
    }

    private static byte[] BuildTextChunk(string keyword, string text)
    {
        byte[] keywordBytes = Encoding.ASCII.GetBytes(keyword);
        // tEXt text is Latin-1 and its keyword is ASCII.
        byte[] textBytes = Encoding.Latin1.GetBytes(text);
        byte[] data = new byte[keywordBytes.Length + 1 + textBytes.Length];
        Array.Copy(keywordBytes, 0, data, 0, keywordBytes.Length);
        data[keywordBytes.Length] = 0;
        Array.Copy(textBytes, 0, data, keywordBytes.Length + 1, textBytes.Length);
        return BuildChunk(TextChunkType, data);
    }

    private static byte[] BuildITxtChunk(string keyword, string text)
    {
        byte[] keywordBytes = Encoding.ASCII.GetBytes(keyword);
        byte[] textBytes = Encoding.UTF8.GetBytes(text);
        // Size is keyword, then 5 bytes (two null terminators, compression flag, compression
        // method, language terminator), then UTF-8 text.
        byte[] data = new byte[keywordBytes.Length + 1 + 2 + 1 + 1 + textBytes.Length];

        int offset = 0;
        Array.Copy(keywordBytes, 0, data, offset, keywordBytes.Length);
        offset += keywordBytes.Length;
        data[offset++] = 0; // keyword terminator
        data[offset++] = 0; // uncompressed text
        data[offset++] = 0; // compression method
        data[offset++] = 0; // language tag terminator
        data[offset++] = 0; // translated keyword terminator
        Array.Copy(textBytes, 0, data, offset, textBytes.Length);

        return BuildChunk(ITxtChunkType, data);
    }

    private static byte[] BuildChunk(byte[] type, byte[] data)
    {
        // Layout is 4-byte big-endian length, 4-byte type, data, then 4-byte CRC.
        byte[] chunk = new byte[12 + data.Length];
        WriteUInt32BigEndian(chunk, 0, (uint)data.Length);
        Array.Copy(type, 0, chunk, 4, 4);
        Array.Copy(data, 0, chunk, 8, data.Length);

        // The CRC covers type and data but not the length field. end is exclusive, so bytes 4
        // through 7 + data.Length are hashed.
        uint crc = Crc32.Compute(chunk, 4, 8 + data.Length);
        WriteUInt32BigEndian(chunk, 8 + data.Length, crc);
        return chunk;
    }

    private static bool ChunkTypeEquals(byte[] bytes, int offset, byte[] type)
    {
        return bytes[offset] == type[0] &&
               bytes[offset + 1] == type[1] &&
               bytes[offset + 2] == type[2] &&
               bytes[offset + 3] == type[3];
    }

    private static uint ReadUInt32BigEndian(byte[] bytes, int offset)
    {
        return ((uint)bytes[offset] << 24) |
               ((uint)bytes[offset + 1] << 16) |
               ((uint)bytes[offset + 2] << 8) |
               bytes[offset + 3];
    }

    private static void WriteUInt32BigEndian(byte[] bytes, int offset, uint value)
    {
        bytes[offset] = (byte)(value >> 24);
        bytes[offset + 1] = (byte)(value >> 16);
        bytes[offset + 2] = (byte)(value >> 8);
        bytes[offset + 3] = (byte)value;
    }

    private readonly record struct Chunk(int Offset, int DataStart, uint DataLength);

    private static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            // Reflected CRC-32 polynomial, the one the PNG format uses for chunk CRCs.
            const uint polynomial = 0xEDB88320;
            var table = new uint[256];
            for (uint i = 0; i < table.Length; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0
                        ? polynomial ^ (value >> 1)
                        : value >> 1;
                }

                table[i] = value;
            }

            return table;
        }

        public static uint Compute(byte[] bytes, int offset, int end)
        {
            // Starts from all ones and inverts at the end, as PNG's CRC-32 requires. end is an
            // exclusive index, not a count.
            uint value = 0xFFFFFFFF;
            for (int i = offset; i < end; i++)
            {
                value = Table[(value ^ bytes[i]) & 0xFF] ^ (value >> 8);
            }

            return value ^ 0xFFFFFFFF;
        }
    }
}
