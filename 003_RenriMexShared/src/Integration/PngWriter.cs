/*
 * Turns a top-down RGBA8 pixel buffer into a complete PNG byte array in memory. Rgba writes the
 * signature, an IHDR chunk, one IDAT chunk holding all scanlines compressed together, and an empty
 * IEND. WriteChunk frames each chunk with its length and a CRC-32. Zlib wraps DeflateStream's raw
 * deflate output in the header and Adler-32 trailer that PNG's IDAT data requires.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Minimal PNG encoder for the preview thumbnail. RGBA8, no interlace, deflate-compressed IDAT.
/// </summary>
internal static class PngWriter
{
    public static byte[] Rgba(int width, int height, byte[] rgba)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // Only the first width*height*4 bytes are read; a longer buffer is accepted and its extra
        // bytes are ignored.
        if (rgba == null || rgba.Length < width * height * 4)
            throw new ArgumentException("pixel buffer is smaller than the stated size", nameof(rgba));

        using MemoryStream ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

        using (MemoryStream ihdr = new MemoryStream())
        {
            WriteBigEndian(ihdr, width);
            WriteBigEndian(ihdr, height);
            ihdr.WriteByte(8);  // bit depth
            ihdr.WriteByte(6);  // colour type: RGBA
            ihdr.WriteByte(0);  // compression
            ihdr.WriteByte(0);  // filter
            ihdr.WriteByte(0);  // interlace
            WriteChunk(ms, "IHDR", ihdr.ToArray());
        }

        // Each scanline is prefixed with filter byte 0 (none).
        byte[] raw = new byte[height * (1 + width * 4)];
        // Example: width 3, height 2 gives rows of 1 + 12 = 13 bytes, 26 in all, and after each
        // row p sits on the next row's filter byte.
        int p = 0;
        for (int y = 0; y < height; y++)
        {
            raw[p++] = 0;
            Buffer.BlockCopy(rgba, y * width * 4, raw, p, width * 4);
            p += width * 4;
        }

        WriteChunk(ms, "IDAT", Zlib(raw));
        WriteChunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static byte[] Zlib(byte[] data)
    {
        using MemoryStream ms = new MemoryStream();
        // Read together as 0x7801 = 30721 = 31 × 991, which meets zlib's rule that the two header
        // bytes form a multiple of 31.
        ms.WriteByte(0x78);
        ms.WriteByte(0x01); // zlib header, no compression level claim

        using (System.IO.Compression.DeflateStream def = new System.IO.Compression.DeflateStream(
                   ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            def.Write(data, 0, data.Length);
        }

        // The deflate stream is disposed before this, so its final block is already in ms when the
        // checksum follows, and leaveOpen keeps ms writable. Adler-32 is taken over the
        // uncompressed bytes, not the compressed ones.
        uint adler = Adler32(data);
        WriteBigEndian(ms, unchecked((int)adler));
        return ms.ToArray();
    }

    private static void WriteChunk(Stream to, string type, byte[] data)
    {
        WriteBigEndian(to, data.Length);
        // The CRC covers the type and the data but not the length, so those two are gathered into
        // one buffer to be checksummed and written together.
        byte[] tag = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++) tag[i] = (byte)type[i];
        Buffer.BlockCopy(data, 0, tag, 4, data.Length);
        to.Write(tag, 0, tag.Length);
        WriteBigEndian(to, unchecked((int)Crc32(tag)));
    }

    private static void WriteBigEndian(Stream to, int value)
    {
        to.WriteByte((byte)(value >> 24));
        to.WriteByte((byte)(value >> 16));
        to.WriteByte((byte)(value >> 8));
        to.WriteByte((byte)value);
    }

    /// <summary>
    /// Example: the single byte 5 gives a = 6, b = 6, so the result is 0x00060006.
    /// </summary>
    private static uint Adler32(byte[] data)
    {
        const uint mod = 65521;
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % mod;
            b = (b + a) % mod;
        }
        return (b << 16) | a;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte x in data)
            crc = CrcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
