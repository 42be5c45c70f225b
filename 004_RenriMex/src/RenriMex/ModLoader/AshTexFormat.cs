/*
 * Reads and checks the header of an .ashtex texture, a BPTC payload stored raw behind a 16-byte
 * header or DEFLATE-compressed behind a 20-byte one. TryParse accepts a header only when its size
 * fields agree with the byte count BptcPayloadSize derives from width, height and the mipmap flag,
 * and reports where the payload starts and its inflated size.
 */
using System;
using System.IO.Compression;

namespace RenriMex.ModLoader;

internal static class AshTexFormat
{
	public const int MagicRaw = 0x41534254;      // payload is the BPTC stream
	public const int MagicDeflate = 0x32425341;  // payload is a DEFLATE stream of it
	public const int HeaderRaw = 16;
	public const int HeaderDeflate = 20;
	/// <summary>
	/// HeaderSize is the payload's byte offset; InflatedSize is the payload size after inflation,
	/// which for a raw file is the stored payload.
	/// </summary>
	public struct Header {
		public int Width, Height; public bool Mipmaps; public bool Deflated; public long InflatedSize; public int HeaderSize;
	}
	/// <summary>
	/// Ints are read at byte 0 (magic), 4 (width), 8 (height), 12 (mipmaps, set only by exactly 1)
	/// and, when deflated, 16 (inflated size); fileLength is the whole file's length.
	/// </summary>
	public static bool TryParse(byte[] head, long fileLength, out Header header, out string error) {
		header = default;
		error = null;
		if (head == null || head.Length < HeaderRaw) { error = "it is too short to hold a header"; return false; }
		var magic = BitConverter.ToInt32(head, 0);
		var deflated = magic == MagicDeflate;
		if (!deflated) { if (magic != MagicRaw) { error = $"its magic is 0x{magic:X8}, not 0x{MagicRaw:X8} or 0x{MagicDeflate:X8} — it is not a .ashtex"; return false; } }
		var width = BitConverter.ToInt32(head, 4);
		var height = BitConverter.ToInt32(head, 8);
		var mipmaps = BitConverter.ToInt32(head, 12) == 1;
		if (width <= 0 || height <= 0 || width > 16384 || height > 16384) { error = $"its header claims {width}x{height}"; return false; }
		var expected = BptcPayloadSize(width, height, mipmaps);
		var headerSize = deflated ? HeaderDeflate : HeaderRaw;
		if (deflated) {
			if (head.Length < HeaderDeflate) { error = "it is too short to hold a v2 header"; return false; }
			long recorded = BitConverter.ToInt32(head, HeaderRaw);
			if (recorded != expected) { error = $"its header says the texture inflates to {recorded} bytes, but {width}x{height}" + (mipmaps ? " with mipmaps" : "") + $" is exactly {expected}"; return false; }
			// A compressed length can't be checked before inflating, so a deflated file only needs
			// a byte past its header.
			if (fileLength <= HeaderDeflate) { error = "it carries no payload"; return false; }
		} else if (fileLength - HeaderRaw != expected) { error = $"its payload is {fileLength - HeaderRaw} bytes but {width}x{height}" + (mipmaps ? " with mipmaps" : "") + $" needs exactly {expected}"; return false; }
		header = new Header { Width = width, Height = height, Mipmaps = mipmaps, Deflated = deflated, InflatedSize = expected, HeaderSize = headerSize };
		return true;
	}
	/// <summary>
	/// 8x8 with mipmaps sums 64 (2x2 blocks) + 16 + 16 + 16 = 112 bytes; 5x3 without mipmaps rounds
	/// up to 2x1 blocks, 32 bytes.
	/// </summary>
	public static long BptcPayloadSize(int width, int height, bool mipmaps) {	// 16 bytes per 4x4 block; mipmaps continue to 1x1.
		long total = 0;
		int w = width, h = height;
		while (true) {
			total += (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16;
			if (!mipmaps || (w == 1 && h == 1)) { break; }
			w = Math.Max(1, w / 2);
			h = Math.Max(1, h / 2);
		}
		return total;
	}
}
