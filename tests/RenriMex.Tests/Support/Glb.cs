/*
 * Builds tiny asset files for tests: a GLB holding one triangle with optional tangents, skin and
 * animation, a silent 16-bit mono WAV, and an empty RGBA PNG made through Godot's Image. Each
 * method creates the parent folder, writes the file and returns the path, so a call can be used
 * directly as an argument. Triangle first writes the binary payload and then builds buffer views,
 * accessors and offsets to match it, so the write order and the JSON must change together.
 */
using System.Text;

namespace RenriMex.Tests.Support;

/// <summary>Writes small binary glTF files: one triangle per mesh, with normals and, optionally, tangents.</summary>
public static class Glb
{
    /// <summary>
    /// materialFields is spliced in raw after the material name, so it must be empty or begin with
    /// a comma followed by valid JSON members.
    /// </summary>
    public static string Triangle(string path, string material = "Body", bool tangents = false, bool skinned = false, bool animated = false, string materialFields = "")
    {
        var bin = new MemoryStream();
        // BitConverter gives 4 bytes per float in the machine's byte order.
        void Floats(params float[] f) { foreach (var x in f) bin.Write(BitConverter.GetBytes(x)); }
        Floats(0, 0, 0, 1, 0, 0, 0, 1, 0);             // positions
        Floats(0, 0, 1, 0, 0, 1, 0, 0, 1);             // normals
        if (tangents) Floats(1, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1);
        if (animated) Floats(0, 0.5f, 1);              // keyframe times
        // Positions and normals are three VEC3s each, 36 bytes apiece, so they fill bytes 0–35 and
        // 36–71. Any optional data starts at offset 72.
        var views = new List<string> { "{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36}", "{\"buffer\":0,\"byteOffset\":36,\"byteLength\":36}" };
        var accessors = new List<string>
        {
            "{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"min\":[0,0,0],\"max\":[1,1,0]}",
            "{\"bufferView\":1,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}",
        };
        string attrs = "\"POSITION\":0,\"NORMAL\":1";
        int offset = 72;
        // Tangents are three VEC4s, 48 bytes. View and accessor indices come from the list counts
        // after each Add, so they stay correct whichever options are on.
        if (tangents) { views.Add($"{{\"buffer\":0,\"byteOffset\":{offset},\"byteLength\":48}}"); accessors.Add($"{{\"bufferView\":{views.Count - 1},\"componentType\":5126,\"count\":3,\"type\":\"VEC4\"}}"); attrs += $",\"TANGENT\":{accessors.Count - 1}"; offset += 48; }
        string anims = "";
        if (animated)
        {
            // The keyframe times are three floats, 12 bytes. They sit at offset 72 without
            // tangents, or at 120 with them.
            views.Add($"{{\"buffer\":0,\"byteOffset\":{offset},\"byteLength\":12}}");
            accessors.Add($"{{\"bufferView\":{views.Count - 1},\"componentType\":5126,\"count\":3,\"type\":\"SCALAR\"}}");
            // The sampler's output reuses accessor 0, the positions, as translation keys for node
            // 0.
            anims = $",\"animations\":[{{\"name\":\"Wave\",\"channels\":[{{\"sampler\":0,\"target\":{{\"node\":0,\"path\":\"translation\"}}}}],\"samplers\":[{{\"input\":{accessors.Count - 1},\"output\":0}}]}}]";
        }
        // When skinned, node 1 (Hips) is the only joint and is not part of the scene's root nodes.
        string skin = skinned ? ",\"skins\":[{\"joints\":[1]}]" : "";
        string nodes = skinned ? "[{\"name\":\"Body\",\"mesh\":0,\"skin\":0},{\"name\":\"Hips\"}]" : "[{\"name\":\"Body\",\"mesh\":0}]";
        string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}]," +
                      $"\"nodes\":{nodes},\"meshes\":[{{\"name\":\"Tri\",\"primitives\":[{{\"attributes\":{{{attrs}}},\"material\":0}}]}}]," +
                      $"\"materials\":[{{\"name\":\"{material}\"{materialFields}}}],\"accessors\":[{string.Join(",", accessors)}],\"bufferViews\":[{string.Join(",", views)}]," +
                      $"\"buffers\":[{{\"byteLength\":{bin.Length}}}]{skin}{anims}}}";
        var jb = Encoding.UTF8.GetBytes(json);
        // Both chunks are padded to a multiple of 4 bytes: the JSON with spaces, the binary with
        // zeros. For example, 201 bytes of JSON gets a jpad of 3.
        int jpad = (4 - jb.Length % 4) % 4, bpad = (int)((4 - bin.Length % 4) % 4);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // The 12-byte header holds a magic value, version 2 and the total length. That length
        // counts the header, an 8-byte length-and-type prefix per chunk, and each padded chunk.
        w.Write(0x46546C67u); w.Write(2u); w.Write(12 + 8 + jb.Length + jpad + 8 + (int)bin.Length + bpad);
        w.Write(jb.Length + jpad); w.Write(0x4E4F534Au); w.Write(jb); for (int i = 0; i < jpad; i++) w.Write((byte)' ');
        w.Write((int)bin.Length + bpad); w.Write(0x004E4942u); w.Write(bin.ToArray()); for (int i = 0; i < bpad; i++) w.Write((byte)0);
        return path;
    }

    /// <summary>A minimal PCM WAV file: 16-bit mono.</summary>
    public static string Wav(string path, int samples = 800, int rate = 8000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // The 36 covers the bytes after the RIFF size field up to the samples: 4 for WAVE, 24 for
        // the fmt chunk and 8 for the data header. Each 16-bit sample adds 2 more.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        // After the chunk size 16 come PCM format 1 and one channel. The byte rate of rate*2 and
        // block align of 2 follow from 16-bit mono.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2); w.Write(new byte[samples * 2]);
        return path;
    }

    /// <summary>A PNG header of the given size (the stand-in engine reads the size).</summary>
    public static string Png(string path, int width, int height)
    {
        var img = Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgba8);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, img.SavePngToBuffer());
        return path;
    }
}
