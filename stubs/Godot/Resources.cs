// Stand-in for the Godot engine (GodotSharp): resources kept as data. Styles, themes, fonts,
// textures, images, materials, shaders, meshes, animations and audio keep what is set on them;
// no pixel, shader or audio work is done (an image operation gives blank data of the right size).
using System.IO.Compression;

namespace Godot
{
    public partial class StyleBox : Resource
    {
        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
        public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
    }

    public partial class StyleBoxEmpty : StyleBox { }

    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1);
        public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
        public int ShadowSize { get; set; }
        public Vector2 ShadowOffset { get; set; }
        public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
        public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomLeft = CornerRadiusBottomRight = radius;
    }

    public partial class StyleBoxTexture : StyleBox
    {
        public Texture2D Texture { get; set; }
        public Color ModulateColor { get; set; } = new(1, 1, 1, 1);
        public float TextureMarginTop { get; set; }
        public float TextureMarginBottom { get; set; }
    }

    public partial class Theme : Resource
    {
        readonly Dictionary<(string, string, string), object> _items = new();
        readonly Dictionary<string, string> _variations = new();
        public void SetColor(StringName name, StringName themeType, Color color) => _items[("color", name, themeType)] = color;
        public void SetFont(StringName name, StringName themeType, Font font) => _items[("font", name, themeType)] = font;
        public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[("font_size", name, themeType)] = fontSize;
        public Color GetColor(StringName name, StringName themeType) => _items.TryGetValue(("color", name, themeType), out var v) ? (Color)v : default;
        public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType] = baseType;
    }

    public partial class Font : Resource { }

    public partial class FontFile : Font
    {
        public string Path { get; private set; }
        public Error LoadDynamicFont(string path)
        {
            // Only checks that the file exists and keeps its path; no font data is read, whereas
            // Godot reads the file's bytes into the font's data.
            if (!File.Exists(ProjectSettings.GlobalizePath(path))) return Error.FileNotFound;
            Path = path;
            return Error.Ok;
        }
    }

    public partial class FontVariation : Font
    {
        public Font BaseFont { get; set; }
        public Godot.Collections.Dictionary OpentypeFeatures { get; set; } = new();
        public Godot.Collections.Dictionary VariationOpentype { get; set; } = new();
        public int SpacingGlyph { get; set; }
        public void SetVariationOpentype(Godot.Collections.Dictionary coords) => VariationOpentype = coords;
    }

    public partial class Texture : Resource { }

    public partial class Texture2D : Texture
    {
        public virtual int GetWidth() => 0;
        public virtual int GetHeight() => 0;
        public virtual Image GetImage() => null;
    }

    public partial class ImageTexture : Texture2D
    {
        Image _image;
        public static ImageTexture CreateFromImage(Image image) => image == null ? null : new ImageTexture { _image = image };
        public override int GetWidth() => _image?.GetWidth() ?? 0;
        public override int GetHeight() => _image?.GetHeight() ?? 0;
        public override Image GetImage() => _image;
    }

    public partial class GradientTexture1D : Texture2D
    {
        public Gradient Gradient { get; set; }
        public int Width { get; set; } = 256;
        public override int GetWidth() => Width;
        public override int GetHeight() => 1;
        public override Image GetImage() => Image.CreateEmpty(Width, 1, false, Image.Format.Rgba8);
    }

    public partial class GradientTexture2D : Texture2D
    {
        public Gradient Gradient { get; set; }
        public int Width { get; set; } = 64;
        public int Height { get; set; } = 64;
        public Vector2 FillFrom { get; set; }
        public Vector2 FillTo { get; set; } = new(1, 0);
        public override int GetWidth() => Width;
        public override int GetHeight() => Height;
        public override Image GetImage() => Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
    }

    public partial class CurveTexture : Texture2D
    {
        public Curve Curve { get; set; }
        public int Width { get; set; } = 256;
        public override int GetWidth() => Width;
        /// <summary>
        /// No GetImage override, so the base gives null here, unlike Godot, where a CurveTexture
        /// returns an image of its baked curve.
        /// </summary>
        public override int GetHeight() => 1;
    }

    public partial class Gradient : Resource
    {
        public Color[] Colors { get; set; } = { new(0, 0, 0, 1), new(1, 1, 1, 1) };
        public float[] Offsets { get; set; } = { 0f, 1f };

        /// <summary>
        /// An out-of-range point is silently ignored here, while Godot reports an index error.
        /// </summary>
        public void SetColor(int point, Color color)
        {
            var c = Colors.ToArray();
            if (point >= 0 && point < c.Length) { c[point] = color; Colors = c; }
        }

    }

    public partial class Curve : Resource
    {
        public enum TangentMode : long { Free = 0, Linear = 1 }
        internal readonly List<Vector2> Points = new();
        /// <summary>
        /// The tangents and tangent modes are accepted but not stored, unlike Godot, which keeps
        /// them on the point; the returned index is that of the first point equal to position after
        /// sorting by X.
        /// </summary>
        public int AddPoint(Vector2 position, float leftTangent = 0f, float rightTangent = 0f, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
        {
            Points.Add(position);
            Points.Sort((a, b) => a.X.CompareTo(b.X));
            return Points.IndexOf(position);
        }
    }

    /// <summary>Pixel data kept as bytes. Formats and sizes are real; decoders give blank pixels of the decoded size.</summary>
    public partial class Image : Resource
    {
        public enum Format : long { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rf = 8, Rgbaf = 11, Dxt1 = 17, Dxt3 = 18, Dxt5 = 19, BptcRgba = 22 }

        int _width, _height;
        bool _mipmaps;
        Format _format;
        byte[] _data = Array.Empty<byte>();

        public int GetWidth() => _width;
        public int GetHeight() => _height;
        public Format GetFormat() => _format;
        public bool HasMipmaps() => _mipmaps;
        public byte[] GetData() => _data;
        public bool IsEmpty() => _width == 0 || _height == 0;

        static int PixelSize(Format f) => f switch { Format.L8 or Format.R8 => 1, Format.La8 or Format.Rg8 or Format.Rgba4444 => 2, Format.Rgb8 => 3, Format.Rf => 4, Format.Rgbaf => 16, _ => 4 };
        static bool Compressed(Format f) => f >= Format.Dxt1;
        static int BlockBytes(Format f) => f == Format.Dxt1 ? 8 : 16;

        /// <summary>Bytes of one level, and of the whole chain when mipmaps are on.</summary>
        internal static int DataSize(int w, int h, bool mipmaps, Format f)
        {
            int total = 0;
            while (true)
            {
                total += Compressed(f) ? Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * BlockBytes(f) : w * h * PixelSize(f);
                if (!mipmaps || (w == 1 && h == 1)) return total;
                w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
            }
        }

        void Set(int w, int h, bool mip, Format f, byte[] data) { _width = w; _height = h; _mipmaps = mip; _format = f; _data = data; }

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            var img = new Image();
            img.Set(width, height, useMipmaps, format, new byte[DataSize(width, height, useMipmaps, format)]);
            return img;
        }

        public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
        {
            if (width <= 0 || height <= 0 || data == null || data.Length != DataSize(width, height, useMipmaps, format))
            {
                GD.PushError($"Image.CreateFromData: expected {DataSize(Math.Max(width, 1), Math.Max(height, 1), useMipmaps, format)} bytes for {width}x{height} {format}, got {data?.Length ?? 0}.");
                return null;
            }
            var img = new Image();
            img.Set(width, height, useMipmaps, format, data.ToArray());
            return img;
        }

        /// <summary>
        /// Only Rgba8, Rgb8 and L8 are written; other uncompressed formats are left unchanged.
        /// Out-of-range or compressed cases return silently, whereas Godot writes every
        /// uncompressed format and reports an error in those cases.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (Compressed(_format) || x < 0 || y < 0 || x >= _width || y >= _height) return;
            int ps = PixelSize(_format), o = (y * _width + x) * ps;
            byte B(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
            switch (_format)
            {
                case Format.Rgba8: _data[o] = B(color.R); _data[o + 1] = B(color.G); _data[o + 2] = B(color.B); _data[o + 3] = B(color.A); break;
                case Format.Rgb8: _data[o] = B(color.R); _data[o + 1] = B(color.G); _data[o + 2] = B(color.B); break;
                case Format.L8: _data[o] = B(color.R); break;
            }
        }


        public void Fill(Color color) { for (int y = 0; y < _height; y++) for (int x = 0; x < _width; x++) SetPixel(x, y, color); }

        public bool IsCompressed() => Compressed(_format);

        public enum CompressMode : long { S3TC = 0, Etc = 1, Etc2 = 2, Bptc = 3, Astc = 4 }
        public enum CompressSource : long { Generic = 0, Srgb = 1, Normal = 2 }

        /// <summary>Compresses to the mode's format: the data has that format's size; no texel work is done.</summary>
        public Error Compress(CompressMode mode, CompressSource source = CompressSource.Generic, int astcFormat = 0)
        {
            if (IsEmpty()) return Error.InvalidData;
            // The source and astcFormat arguments are ignored. S3TC always gives Dxt5, and Etc,
            // Etc2 and Astc give BptcRgba. Godot instead picks DXT1 or DXT5 by alpha and uses its
            // ETC2 and ASTC formats for those modes.
            var f = mode switch { CompressMode.Bptc => Format.BptcRgba, CompressMode.S3TC => Format.Dxt5, _ => Format.BptcRgba };
            Set(_width, _height, _mipmaps, f, new byte[DataSize(_width, _height, _mipmaps, f)]);
            return Error.Ok;
        }

        public void ClearMipmaps()
        {
            if (!_mipmaps) return;
            var data = new byte[DataSize(_width, _height, false, _format)];
            Array.Copy(_data, data, data.Length);
            Set(_width, _height, false, _format, data);
        }

        public Error Decompress()
        {
            if (!Compressed(_format)) return Error.Ok;
            Set(_width, _height, _mipmaps, Format.Rgba8, new byte[DataSize(_width, _height, _mipmaps, Format.Rgba8)]);
            return Error.Ok;
        }

        public void Convert(Format format)
        {
            if (format == _format) return;
            Set(_width, _height, _mipmaps, format, new byte[DataSize(_width, _height, _mipmaps, format)]);
        }

        public Error GenerateMipmaps(bool renormalize = false)
        {
            if (Compressed(_format)) return Error.Unavailable;
            if (_mipmaps) return Error.Ok;
            var data = new byte[DataSize(_width, _height, true, _format)];
            Array.Copy(_data, data, _data.Length);
            Set(_width, _height, true, _format, data);
            return Error.Ok;
        }


        /// <summary>Reads the PNG header for its size; the pixels stay blank.</summary>
        public Error LoadPngFromBuffer(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 24 || buffer[0] != 0x89 || buffer[1] != (byte)'P' || buffer[2] != (byte)'N' || buffer[3] != (byte)'G'
                || buffer[12] != (byte)'I' || buffer[13] != (byte)'H' || buffer[14] != (byte)'D' || buffer[15] != (byte)'R')
                return Error.FileCorrupt;
            // Width and height are read big-endian from the IHDR chunk. The image is always set to
            // Rgba8, whereas Godot keeps the PNG's own layout, for example Rgb8 for a PNG without
            // alpha.
            int w = BE(buffer, 16), h = BE(buffer, 20);
            if (w <= 0 || h <= 0) return Error.FileCorrupt;
            Set(w, h, false, Format.Rgba8, new byte[DataSize(w, h, false, Format.Rgba8)]);
            return Error.Ok;
        }

        static int BE(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];

        public Error Load(string path)
        {
            string full = ProjectSettings.GlobalizePath(path);
            // Every file goes through the PNG header check whatever its extension, unlike Godot,
            // which chooses a loader by extension (JPEG, WebP and others).
            return File.Exists(full) ? LoadPngFromBuffer(File.ReadAllBytes(full)) : Error.FileNotFound;
        }

        public static Image LoadFromFile(string path)
        {
            var img = new Image();
            return img.Load(path) == Error.Ok ? img : null;
        }

        /// <summary>Reads the SVG's width and height (or viewBox) for its size; the pixels stay blank.</summary>
        public Error LoadSvgFromString(string svgStr, float scale = 1f)
        {
            try
            {
                var root = System.Xml.Linq.XElement.Parse(svgStr);
                float Num(string n) => float.TryParse(new string((((string)root.Attribute(n)) ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
                float w = Num("width"), h = Num("height");
                var vb = ((string)root.Attribute("viewBox"))?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if ((w <= 0 || h <= 0) && vb?.Length == 4) { w = float.Parse(vb[2], System.Globalization.CultureInfo.InvariantCulture); h = float.Parse(vb[3], System.Globalization.CultureInfo.InvariantCulture); }
                if (w <= 0 || h <= 0) return Error.InvalidData;
                int iw = Math.Max(1, (int)Math.Round(w * scale)), ih = Math.Max(1, (int)Math.Round(h * scale));
                Set(iw, ih, false, Format.Rgba8, new byte[DataSize(iw, ih, false, Format.Rgba8)]);
                return Error.Ok;
            }
            catch { return Error.InvalidData; }
        }

        /// <summary>Writes a real PNG of the image's pixels (RGBA8, first level).</summary>
        public Error SavePng(string path)
        {
            try
            {
                var img = this;
                // An image in any other format is written as a blank RGBA image of the same size,
                // unlike Godot, which converts its pixels before encoding.
                if (_format != Format.Rgba8) { img = CreateEmpty(_width, _height, false, Format.Rgba8); }
                File.WriteAllBytes(ProjectSettings.GlobalizePath(path), img.SavePngToBuffer());
                return Error.Ok;
            }
            catch { return Error.FileCantWrite; }
        }

        public byte[] SavePngToBuffer()
        {
            var raw = new MemoryStream();
            for (int y = 0; y < _height; y++) { raw.WriteByte(0); raw.Write(_data, y * _width * 4, _width * 4); }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, _width); WriteBE(ihdr, 4, _height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteBE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteBE(len, 0, data.Length); s.Write(len);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            var crc = new byte[4]; WriteBE(crc, 0, (int)Crc.Compute(td)); s.Write(crc);
        }
    }

    public partial class Material : Resource
    {
        public Material NextPass { get; set; }
        public int RenderPriority { get; set; }
    }

    public partial class BaseMaterial3D : Material
    {
        public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
        public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
        public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
        public enum DiffuseModeEnum : long { Burley = 0, Lambert = 1, LambertWrap = 2, Toon = 3 }
        public enum EmissionOperatorEnum : long { Add = 0, Multiply = 1 }
        public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
        public enum SpecularModeEnum : long { SchlickGgx = 0, Toon = 1, Disabled = 2 }
        public enum TextureParam : long { Albedo = 0, Metallic = 1, Roughness = 2, Emission = 3, Normal = 4, AmbientOcclusion = 8 }
        public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }
        // Godot 4.5 stencil members (the asset bridge's hull outline).
        public enum StencilModeEnum : long { Disabled = 0, Outline = 1, XRay = 2, Custom = 3 }
        [Flags] public enum StencilFlagsEnum : long { Read = 1, Write = 2, WriteDepthFail = 4 }
        public enum StencilCompareEnum : long { Always = 0, Less = 1, Equal = 2, LessOrEqual = 3, Greater = 4, NotEqual = 5, GreaterOrEqual = 6 }

        public Color AlbedoColor { get; set; } = new(1, 1, 1, 1);
        public Texture2D AlbedoTexture { get; set; }
        public float AlphaScissorThreshold { get; set; } = 0.5f;
        public bool BillboardKeepScale { get; set; }
        public BillboardModeEnum BillboardMode { get; set; }
        public BlendModeEnum BlendMode { get; set; }
        public CullModeEnum CullMode { get; set; }
        public DiffuseModeEnum DiffuseMode { get; set; }
        public bool DisableReceiveShadows { get; set; }
        public Color Emission { get; set; } = new(0, 0, 0, 1);
        public bool EmissionEnabled { get; set; }
        public float EmissionEnergyMultiplier { get; set; } = 1f;
        public EmissionOperatorEnum EmissionOperator { get; set; }
        public Texture2D EmissionTexture { get; set; }
        public float Metallic { get; set; }
        public Texture2D MetallicTexture { get; set; }
        public bool NormalEnabled { get; set; }
        public float NormalScale { get; set; } = 1f;
        public Texture2D NormalTexture { get; set; }
        public Texture2D AOTexture { get; set; }
        public int ParticlesAnimHFrames { get; set; } = 1;
        public int ParticlesAnimVFrames { get; set; } = 1;
        public bool ParticlesAnimLoop { get; set; }
        public float Roughness { get; set; } = 1f;
        public Texture2D RoughnessTexture { get; set; }
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public SpecularModeEnum SpecularMode { get; set; }
        public TransparencyEnum Transparency { get; set; }
        public bool VertexColorUseAsAlbedo { get; set; }
        public StencilModeEnum StencilMode { get; set; }
        public int StencilFlags { get; set; }
        public StencilCompareEnum StencilCompare { get; set; }
        public int StencilReference { get; set; } = 1;

        public Texture2D GetTexture(TextureParam param) => param switch
        {
            TextureParam.Albedo => AlbedoTexture, TextureParam.Metallic => MetallicTexture, TextureParam.Roughness => RoughnessTexture,
            TextureParam.Emission => EmissionTexture, TextureParam.Normal => NormalTexture, TextureParam.AmbientOcclusion => AOTexture, _ => null,
        };

    }

    public partial class StandardMaterial3D : BaseMaterial3D { }

    public partial class Shader : Resource
    {
        public string Code { get; set; } = "";
    }

    public partial class ShaderMaterial : Material
    {
        readonly Dictionary<string, Variant> _params = new();
        public Shader Shader { get; set; }
        public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
        public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
    }

    public partial class ParticleProcessMaterial : Material
    {
        public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3 }
        public float AnimSpeedMin { get; set; }
        public float AnimSpeedMax { get; set; }
        public Texture2D ColorRamp { get; set; }
        public Vector3 Direction { get; set; } = new(1, 0, 0);
        public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
        public EmissionShapeEnum EmissionShape { get; set; }
        public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
        public float InitialVelocityMin { get; set; }
        public float InitialVelocityMax { get; set; }
        public Texture2D ScaleCurve { get; set; }
        public float ScaleMin { get; set; } = 1;
        public float ScaleMax { get; set; } = 1;
        public float Spread { get; set; } = 45;
    }

    public partial class Mesh : Resource
    {
        public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }
        public enum ArrayType : long { Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5, Bones = 10, Weights = 11, Index = 12, Max = 13 }
        [Flags] public enum ArrayFormat : long { FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatIndex = 4096 }

        internal sealed class Surface
        {
            public PrimitiveType Primitive;
            public Godot.Collections.Array Arrays;
            public ArrayFormat Format;
            public Material Material;
            public string Name = "";
        }

        internal readonly List<Surface> Surfaces = new();

        public virtual int GetSurfaceCount() => Surfaces.Count;
        public Material SurfaceGetMaterial(int surfIdx) => surfIdx >= 0 && surfIdx < Surfaces.Count ? Surfaces[surfIdx].Material : null;
        public void SurfaceSetMaterial(int surfIdx, Material material) { if (surfIdx >= 0 && surfIdx < Surfaces.Count) Surfaces[surfIdx].Material = material; }
    }

    public partial class ArrayMesh : Mesh
    {
        /// <summary>Adds a surface; the format is read from which arrays are present (Vertex, Normal, Tangent, …).</summary>
        public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Array<Godot.Collections.Array> blendShapes = null, Godot.Collections.Dictionary lods = null, ArrayFormat flags = 0)
        {
            ArrayFormat f = 0;
            for (int i = 0; i < arrays.Count; i++)
                if (arrays[i].VariantType != Variant.Type.Nil)
                    f |= (ArrayType)i switch
                    {
                        ArrayType.Vertex => ArrayFormat.FormatVertex, ArrayType.Normal => ArrayFormat.FormatNormal, ArrayType.Tangent => ArrayFormat.FormatTangent,
                        ArrayType.Color => ArrayFormat.FormatColor, ArrayType.TexUV => ArrayFormat.FormatTexUV, ArrayType.Index => ArrayFormat.FormatIndex, _ => 0,
                    };
            Surfaces.Add(new Surface { Primitive = primitive, Arrays = arrays, Format = f });
        }

        public Godot.Collections.Array SurfaceGetArrays(int surfIdx) => Surfaces[surfIdx].Arrays;
        public ArrayFormat SurfaceGetFormat(int surfIdx) => Surfaces[surfIdx].Format;
        public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => Surfaces[surfIdx].Primitive;
    }

    public partial class PrimitiveMesh : Mesh
    {
        public Material Material { get; set; }
        /// <summary>
        /// SurfaceGetMaterial is not overridden and Surfaces stays empty, so it gives null here
        /// even when Material is set; Godot returns the Material property for a PrimitiveMesh.
        /// </summary>
        public override int GetSurfaceCount() => 1;
    }

    public partial class BoxMesh : PrimitiveMesh { public Vector3 Size { get; set; } = new(1, 1, 1); }
    public partial class PlaneMesh : PrimitiveMesh { public Vector2 Size { get; set; } = new(2, 2); }
    public partial class QuadMesh : PlaneMesh { public QuadMesh() { Size = new Vector2(1, 1); } }

    public partial class Skin : Resource { }

    public partial class Animation : Resource
    {
        public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }
        public enum TrackType : long { Value = 0, Position3D = 1, Rotation3D = 2, Scale3D = 3, BlendShape = 4, Method = 5, Bezier = 6, Audio = 7, Animation = 8 }

        internal sealed class Track
        {
            public TrackType Type;
            public string Path = "";
            public readonly List<(double Time, Variant Value)> Keys = new();
        }

        internal readonly List<Track> Tracks = new();
        public float Length { get; set; } = 1f;
        public float Step { get; set; } = 1f / 30f;
        public LoopModeEnum LoopMode { get; set; }

        public int AddTrack(TrackType type, int atPosition = -1)
        {
            var t = new Track { Type = type };
            if (atPosition < 0 || atPosition >= Tracks.Count) { Tracks.Add(t); return Tracks.Count - 1; }
            Tracks.Insert(atPosition, t);
            return atPosition;
        }

        public int GetTrackCount() => Tracks.Count;
        public void TrackSetPath(int trackIdx, NodePath path) => Tracks[trackIdx].Path = path;
        /// <summary>
        /// Keys are appended in call order and transition is dropped, so the returned index is the
        /// append position. Godot keeps keys sorted by time, returns the sorted index and stores
        /// the transition.
        /// </summary>
        public int TrackInsertKey(int trackIdx, double time, Variant key, float transition = 1f) { Tracks[trackIdx].Keys.Add((time, key)); return Tracks[trackIdx].Keys.Count - 1; }
        public int PositionTrackInsertKey(int trackIdx, double time, Vector3 position) => TrackInsertKey(trackIdx, time, position);
        public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation) => TrackInsertKey(trackIdx, time, rotation);
    }

    public partial class AnimationLibrary : Resource
    {
        internal readonly Dictionary<string, Animation> Animations = new();
        /// <summary>
        /// Any name is accepted, unlike Godot, which rejects animation names containing characters
        /// such as '/', ':', ',' or '['.
        /// </summary>
        public Error AddAnimation(StringName name, Animation animation) { Animations[name] = animation; return Error.Ok; }
        public Animation GetAnimation(StringName name) => Animations.TryGetValue(name, out var a) ? a : null;
        public Godot.Collections.Array<StringName> GetAnimationList() => new(Animations.Keys.Select(k => (StringName)k));
    }

    public partial class AudioStream : Resource
    {
        public virtual double GetLength() => 0;
    }

    public partial class AudioStreamWav : AudioStream
    {
        public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public FormatEnum Format { get; set; } = FormatEnum.Format8Bits;
        public int MixRate { get; set; } = 44100;
        public bool Stereo { get; set; }

        public override double GetLength() =>
            MixRate <= 0 ? 0 : Data.Length / (double)((Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1)) / MixRate;

        /// <summary>Reads a PCM RIFF/WAVE file: its format chunk and its sample data.</summary>
        public static AudioStreamWav LoadFromFile(string path, Godot.Collections.Dictionary options = null)
        {
            try
            {
                var b = File.ReadAllBytes(ProjectSettings.GlobalizePath(path));
                if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
                var w = new AudioStreamWav();
                bool fmt = false, data = false;
                for (int o = 12; o + 8 <= b.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, o, 4);
                    int len = BitConverter.ToInt32(b, o + 4);
                    if (len < 0 || o + 8 + len > b.Length) len = b.Length - o - 8;
                    if (id == "fmt " && len >= 16)
                    {
                        int channels = BitConverter.ToInt16(b, o + 10), bits = BitConverter.ToInt16(b, o + 22);
                        w.Stereo = channels == 2; w.MixRate = BitConverter.ToInt32(b, o + 12);
                        w.Format = bits == 16 ? FormatEnum.Format16Bits : FormatEnum.Format8Bits;
                        fmt = true;
                    }
                    else if (id == "data") { w.Data = b.AsSpan(o + 8, len).ToArray(); data = true; }
                    o += 8 + len + (len & 1);
                }
                return fmt && data ? w : null;
            }
            catch { return null; }
        }
    }

    public partial class AudioStreamOggVorbis : AudioStream
    {
        public byte[] PacketData { get; private set; } = Array.Empty<byte>();

        /// <summary>Accepts an Ogg container (checks its capture pattern); no decoding is done.</summary>
        public static AudioStreamOggVorbis LoadFromFile(string path)
        {
            try
            {
                var b = File.ReadAllBytes(ProjectSettings.GlobalizePath(path));
                return b.Length >= 4 && b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S' ? new AudioStreamOggVorbis { PacketData = b } : null;
            }
            catch { return null; }
        }
    }

    public partial class PackedScene : Resource
    {
        public enum GenEditState : long { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }
        Node _packed;

        public Error Pack(Node path)
        {
            if (path == null) return Error.InvalidParameter;
            _packed = path.DuplicateTree();
            return Error.Ok;
        }

        public Node Instantiate(GenEditState editState = GenEditState.Disabled)
        {
            var root = _packed?.DuplicateTree();
            if (root != null && !string.IsNullOrEmpty(ResourcePath)) root.SceneFilePath = ResourcePath;
            return root;
        }
    }

    internal static class Crc
    {
        static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static uint Compute(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
