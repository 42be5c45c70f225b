using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    /// <summary>
    /// A BPTC-compressed texture file.
    ///
    /// <para>The plain form is a 16-byte header (magic, width, height, mipmap flag) followed by
    /// the BPTC payload. The deflated form uses its own magic and a 20-byte header that adds the
    /// payload's inflated size, followed by the zlib stream; it is written only when it is the
    /// smaller file.</para>
    /// </summary>
    public static class AshTex
    {
        public const int Magic = 1095975508;
        public const int MagicDeflate = 843207489;
        public const int HeaderSize = 16;
        public const int HeaderSizeDeflate = 20;
        public const string Extension = ".ashtex";

        /// <summary>
        /// Writes <paramref name="image"/> as an .ashtex. <paramref name="image"/> may be in any
        /// Godot format; it is converted to RGBA8. Returns null on success, else an error string.
        /// </summary>
        public static string Write(Godot.Image image, string outPath, bool mipmaps = true, bool normalMap = false)
        {
            if (image == null) return "no image";
            if (image.IsEmpty()) return "the image is empty";

            // This works on a copy built from the caller's data, so the Decompress, Convert,
            // mipmap and Compress steps below never change the caller's image.
            var src = Godot.Image.CreateFromData(image.GetWidth(), image.GetHeight(),
                image.HasMipmaps(), image.GetFormat(), image.GetData());

            // A compressed image has to be decompressed before it can be converted to RGBA8 and
            // recompressed as BPTC.
            if (src.IsCompressed())
            {
                var error = src.Decompress();
                if (error != Godot.Error.Ok)
                    return $"the source is compressed ({src.GetFormat()}) and would not decompress: {error}";
            }
            if (src.GetFormat() != Godot.Image.Format.Rgba8)
                src.Convert(Godot.Image.Format.Rgba8);

            // The mipmap state is forced to match the argument, so the header flag written below
            // always agrees with the payload's level count.
            if (mipmaps && !src.HasMipmaps()) src.GenerateMipmaps(false);
            if (!mipmaps && src.HasMipmaps()) src.ClearMipmaps();

            var source = normalMap ? Godot.Image.CompressSource.Normal : Godot.Image.CompressSource.Generic;
            var compressError = src.Compress(Godot.Image.CompressMode.Bptc, source);
            if (compressError != Godot.Error.Ok)
                return $"BPTC compression failed: {compressError}";
            // Compress must have produced BPTC: the payload is read as BptcRgba unconditionally.
            if (src.GetFormat() != Godot.Image.Format.BptcRgba)
                return $"compression produced {src.GetFormat()}, not BptcRgba - the loader reads " +
                       "this file as BptcRgba unconditionally and would render the payload as garbage";

            byte[] payload = src.GetData();
            // The deflated form is used only when it makes the file smaller.
            byte[] deflated = Deflate(payload);
            // Both sides include their own header size. The deflated form must beat the plain file
            // as a whole, not just the payload, and a tie keeps the plain form.
            bool useDeflate = deflated != null &&
                (deflated.Length + HeaderSizeDeflate) < (payload.Length + HeaderSize);

            try
            {
                string dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                using var w = new BinaryWriter(fs);
                w.Write(useDeflate ? MagicDeflate : Magic);
                w.Write(src.GetWidth());
                w.Write(src.GetHeight());
                // The flag is taken from the image after compression, which is the same state the
                // payload was written in.
                w.Write(src.HasMipmaps() ? 1 : 0);
                if (useDeflate)
                {
                    // The inflated size goes before the zlib stream. Read uses it to check the
                    // payload against the dimensions without inflating.
                    w.Write(payload.Length);
                    w.Write(deflated);
                }
                else w.Write(payload);
            }
            catch (Exception e)
            {
                return $"could not write {outPath}: {e.Message}";
            }
            return null;
        }

        /// <summary>
        /// zlib-compresses the payload at the smallest size. Null on any failure.
        /// </summary>
        private static byte[] Deflate(byte[] payload)
        {
            try
            {
                using var ms = new MemoryStream();
                // The zlib stream has to be disposed before ToArray so that its final block is
                // flushed. leaveOpen keeps ms usable after that.
                using (var ds = new System.IO.Compression.ZLibStream(ms,
                    System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
                    ds.Write(payload, 0, payload.Length);
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>Convenience for exporters: reads a .png/.jpg/.svg into an .ashtex.</summary>
        public static string WriteFromFile(string sourcePath, string outPath,
            bool mipmaps = true, bool normalMap = false)
        {
            if (!File.Exists(sourcePath)) return "no such file: " + sourcePath;
            var image = new Godot.Image();
            var error = image.Load(sourcePath);
            // If the general loader fails, the file is tried once more as PNG from its raw bytes.
            // Any error from that second attempt is what gets reported.
            if (error != Godot.Error.Ok)
            {
                try { error = image.LoadPngFromBuffer(File.ReadAllBytes(sourcePath)); }
                catch (Exception e) { return "could not read " + sourcePath + ": " + e.Message; }
                if (error != Godot.Error.Ok) return $"could not decode {sourcePath}: {error}";
            }
            return Write(image, outPath, mipmaps, normalMap);
        }

        /// <summary>
        /// Reads an .ashtex header and checks the payload size against the dimensions; the error
        /// is null when the file is sound.
        /// </summary>
        public static (int width, int height, bool mipmaps, int payload) Read(string path, out string error)
        {
            error = null;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { error = e.Message; return default; }

            // A file of exactly 16 bytes is rejected too, because any valid image has at least one
            // 16-byte block after the header.
            if (bytes.Length <= HeaderSize) { error = "too short to be a .ashtex"; return default; }
            using var r = new BinaryReader(new MemoryStream(bytes));
            int magic = r.ReadInt32(), width = r.ReadInt32(), height = r.ReadInt32();
            int flags = r.ReadInt32();
            bool deflated = magic == MagicDeflate;
            int headerSize = deflated ? HeaderSizeDeflate : HeaderSize;
            // For a deflated file this is the size of the zlib stream. For a plain file it is the
            // raw BPTC payload.
            int payload = bytes.Length - headerSize;

            // Any magic other than the two known values is an error. The dimension and size checks
            // then never run.
            if (magic != Magic && !deflated)
                error = $"magic is 0x{magic:X8}, expected 0x{Magic:X8} or 0x{MagicDeflate:X8}";
            else if (width <= 0 || height <= 0) error = $"nonsense dimensions {width}x{height}";
            else
            {
                // Only a flag of exactly 1 means mipmaps. Any other value is read as a single
                // level.
                int expected = BptcPayloadSize(width, height, flags == 1);
                if (deflated)
                {
                    // The deflated header carries the inflated payload size at bytes 16 to 19. The
                    // check compares that stored size to the expected BPTC size, not the
                    // compressed length on disk.
                    int inflated = bytes.Length >= HeaderSizeDeflate ? r.ReadInt32() : -1;
                    if (inflated != expected)
                        error = $"the header says it inflates to {inflated} bytes, but {width}x{height}" +
                                $"{(flags == 1 ? " with mipmaps" : "")} is exactly {expected}";
                }
                else if (payload != expected)
                    error = $"payload is {payload} bytes, but {width}x{height}" +
                            $"{(flags == 1 ? " with mipmaps" : "")} needs exactly {expected}";
            }

            // The tuple is returned even when an error is set, so callers must check the error
            // before using the values.
            return (width, height, flags == 1, payload);
        }

        /// <summary>
        /// Bytes for a BPTC mipmap chain: 16 bytes per 4x4 block, levels down to 1x1. Every level's
        /// block count is rounded up and at least 1 on each axis, and each axis ends at 1
        /// independently.
        /// </summary>
        public static int BptcPayloadSize(int width, int height, bool mipmaps)
        {
            int total = 0, w = width, h = height;
            while (true)
            {
                // Each level costs 16 bytes per 4x4 block, so the block size happens to equal the
                // header size here. Example: 10x6 gives 3x2 blocks, which is 96 bytes. The next
                // level is 5x3, giving 2x1 blocks and 32 bytes.
                total += System.Math.Max(1, (w + 3) / 4) * System.Math.Max(1, (h + 3) / 4) * HeaderSize;
                // Without mipmaps only the top level counts. With mipmaps the loop runs until the
                // 1x1 level has been added.
                if (!mipmaps || (w == 1 && h == 1)) break;
                // Each axis halves on its own and stops at 1. For example 8x2 steps to 4x1, then
                // 2x1, then 1x1, so the chain ends only when both axes are 1.
                w = System.Math.Max(1, w / 2);
                h = System.Math.Max(1, h / 2);
            }
            return total;
        }
    }
}
