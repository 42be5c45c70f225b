// Stand-in for the Godot engine (GodotSharp): the resource loader with its registered format
// loaders (so loads go through them as in the engine), and the glTF document that reads a .glb or
// .gltf file into a node tree (nodes, meshes with their vertex and normal arrays, materials with
// their factors and maps, skins and animations as data).
using System.Text;
using System.Text.Json;

namespace Godot
{
    public partial class ResourceFormatLoader : RefCounted
    {
        public virtual string[] _GetRecognizedExtensions() => Array.Empty<string>();
        public virtual bool _RecognizePath(string path, StringName type) =>
            _GetRecognizedExtensions().Any(e => path.EndsWith("." + e, StringComparison.OrdinalIgnoreCase));
        public virtual bool _HandlesType(StringName type) => false;
        public virtual string _GetResourceType(string path) => "";
        public virtual bool _Exists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
        public virtual Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode) => (long)Error.FileUnrecognized;
    }

    public static partial class ResourceLoader
    {
        public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

        static readonly List<ResourceFormatLoader> Loaders = new();
        static readonly Dictionary<string, Resource> Cache = new();

        public static void AddResourceFormatLoader(ResourceFormatLoader formatLoader, bool atFront = false)
        {
            lock (Loaders) { if (atFront) Loaders.Insert(0, formatLoader); else Loaders.Add(formatLoader); }
        }


        static ResourceFormatLoader LoaderFor(string path, string typeHint)
        {
            // Only the first loader whose _RecognizePath accepts the path is used. If its _Load
            // gives nothing, no later loader and no built-in reader is tried, whereas the engine
            // goes on to the next loader that recognises the path.
            lock (Loaders) return Loaders.FirstOrDefault(l => l._RecognizePath(path, typeHint ?? ""));
        }

        public static bool Exists(string path, string typeHint = "")
        {
            var l = LoaderFor(path, typeHint);
            return l != null ? l._Exists(path) : File.Exists(ProjectSettings.FindResFile(path));
        }

        public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
        {
            lock (Cache) if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var hit)) return hit;
            Resource res;
            var l = LoaderFor(path, typeHint);
            if (l != null) res = l._Load(path, path, false, (int)cacheMode).Obj as Resource;
            else res = LoadBuiltIn(path);
            if (res == null) { GD.PushError($"Failed loading resource: {path}."); return null; }
            res.ResourcePath = path;
            if (cacheMode != CacheMode.Ignore) lock (Cache) Cache[path] = res;
            return res;
        }

        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
            Load(path, typeHint ?? "", cacheMode) as T;

        /// <summary>What the engine reads itself: images (as textures of their size), audio, and glTF scenes.</summary>
        static Resource LoadBuiltIn(string path)
        {
            string full = ProjectSettings.FindResFile(path);
            if (!File.Exists(full)) return null;
            string ext = Path.GetExtension(full).ToLowerInvariant();
            switch (ext)
            {
                case ".png": case ".jpg": case ".jpeg": case ".webp":
                    var img = new Image();
                    if (img.LoadPngFromBuffer(File.ReadAllBytes(full)) != Error.Ok) img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                    return ImageTexture.CreateFromImage(img);
                case ".wav": return AudioStreamWav.LoadFromFile(full);
                case ".ogg": return AudioStreamOggVorbis.LoadFromFile(full);
                case ".glb": case ".gltf":
                    var doc = new GltfDocument(); var state = new GltfState();
                    if (doc.AppendFromFile(full, state) != Error.Ok) return null;
                    var scene = new PackedScene(); scene.Pack(doc.GenerateScene(state));
                    return scene;
                default: return null;
            }
        }
    }

    public partial class GltfState : Resource
    {
        public Godot.Collections.Dictionary Json { get; set; }
        internal JsonDocument Doc;
        internal byte[] Bin;
        internal string BaseDir = "";
        internal string SceneName = "";
        public string Filename { get; set; } = "";
    }

    public partial class GltfDocument : Resource
    {
        /// <summary>Reads a .glb (JSON and binary chunks) or a .gltf (JSON, external or data-URI buffer).</summary>
        public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "")
        {
            try
            {
                string full = ProjectSettings.GlobalizePath(path);
                if (!File.Exists(full)) return Error.FileNotFound;
                var bytes = File.ReadAllBytes(full);
                string json;
                byte[] bin = null;
                if (bytes.Length >= 20 && BitConverter.ToUInt32(bytes, 0) == 0x46546C67)
                {
                    int jsonLen = BitConverter.ToInt32(bytes, 12);
                    if (BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A || 20 + jsonLen > bytes.Length) return Error.FileCorrupt;
                    json = Encoding.UTF8.GetString(bytes, 20, jsonLen);
                    int o = 20 + jsonLen;
                    if (o + 8 <= bytes.Length && BitConverter.ToUInt32(bytes, o + 4) == 0x004E4942)
                        bin = bytes.AsSpan(o + 8, Math.Min(BitConverter.ToInt32(bytes, o), bytes.Length - o - 8)).ToArray();
                }
                else json = Encoding.UTF8.GetString(bytes);
                var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("asset", out _)) return Error.FileCorrupt;
                state.Doc = doc;
                state.Bin = bin;
                state.BaseDir = string.IsNullOrEmpty(basePath) ? Path.GetDirectoryName(full) ?? "" : basePath;
                state.SceneName = Path.GetFileNameWithoutExtension(full);
                state.Filename = Path.GetFileName(full);
                state.Json = Json.ParseString(json).AsGodotDictionary();
                return Error.Ok;
            }
            catch (Exception) { return Error.FileCorrupt; }
        }

        /// <summary>Keeps the scene so <see cref="WriteToFilesystem"/> can write its meshes out.</summary>
        public Error AppendFromScene(Node node, GltfState state, uint flags = 0)
        {
            if (node == null) return Error.InvalidParameter;
            state.SceneName = node.Name;
            if (node.SourceState is { } source)
            {
                state.Doc = source.Doc; state.Bin = source.Bin; state.BaseDir = source.BaseDir; state.Json = source.Json;
                return Error.Ok;
            }
            // A node tree that was not read from a glTF file is only kept as Root under an asset
            // header. The engine converts such a tree into glTF nodes, meshes and materials here,
            // so WriteToFilesystem writes just that header and GenerateScene returns a copy of the
            // tree.
            state.Json = new Godot.Collections.Dictionary { { "asset", new Godot.Collections.Dictionary { { "version", "2.0" } } } };
            state.Root = node;
            return Error.Ok;
        }

        public Node GenerateScene(GltfState state, float bakeFps = 30f, bool trimming = false, bool removeImmutableTracks = true)
        {
            if (state.Doc == null) return state.Root?.DuplicateTree();
            var r = state.Doc.RootElement;
            var root = new Node3D { Name = state.SceneName, SourceState = state };
            var materials = new List<Material>();
            if (r.TryGetProperty("materials", out var mats))
                foreach (var m in mats.EnumerateArray())
                    materials.Add(ReadMaterial(state, m));
            var meshes = new List<ArrayMesh>();
            if (r.TryGetProperty("meshes", out var ms))
                foreach (var m in ms.EnumerateArray())
                {
                    var mesh = new ArrayMesh { ResourceName = m.TryGetProperty("name", out var n) ? n.GetString() : "" };
                    foreach (var p in m.GetProperty("primitives").EnumerateArray())
                    {
                        var arrays = new Godot.Collections.Array();
                        for (int i = 0; i < (int)Mesh.ArrayType.Max; i++) arrays.Add(default);
                        var attrs = p.GetProperty("attributes");
                        if (attrs.TryGetProperty("POSITION", out var pos)) arrays[(int)Mesh.ArrayType.Vertex] = Variant.From(Vec3(state, pos.GetInt32()));
                        if (attrs.TryGetProperty("NORMAL", out var nor)) arrays[(int)Mesh.ArrayType.Normal] = Variant.From(Vec3(state, nor.GetInt32()));
                        if (attrs.TryGetProperty("TANGENT", out var tan)) arrays[(int)Mesh.ArrayType.Tangent] = Variant.From(Floats(state, tan.GetInt32()));
                        if (p.TryGetProperty("indices", out var idx)) arrays[(int)Mesh.ArrayType.Index] = Variant.From(Floats(state, idx.GetInt32()).Select(f => (int)f).ToArray());
                        // Every primitive becomes a triangle surface whatever its mode, and only
                        // positions, normals, tangents and indices are read. Texture coordinates,
                        // colours, joints and weights stay empty, where the engine's importer
                        // fills them.
                        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                        if (p.TryGetProperty("material", out var mi) && mi.GetInt32() < materials.Count) mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, materials[mi.GetInt32()]);
                    }
                    meshes.Add(mesh);
                }
            var nodes = r.TryGetProperty("nodes", out var ns) ? ns.EnumerateArray().ToList() : new List<JsonElement>();
            var skinned = r.TryGetProperty("skins", out var skins) && skins.GetArrayLength() > 0;
            Node parentOfMeshes = root;
            // Only the first skin becomes a Skeleton3D, which holds bone names alone with no
            // parents or rest poses, and every scene root that has a mesh is put under it. The
            // engine's importer builds its skeletons with bone parents and rests.
            if (skinned)
            {
                var sk = new Skeleton3D { Name = "Skeleton3D" };
                foreach (var j in skins[0].GetProperty("joints").EnumerateArray())
                    sk.AddBone(nodes[j.GetInt32()].TryGetProperty("name", out var jn) ? jn.GetString() : "bone");
                root.AddChild(sk); sk.Owner = root;
                parentOfMeshes = sk;
            }
            Node Build(int i, Node parent)
            {
                var e = nodes[i];
                Node3D n = e.TryGetProperty("mesh", out var mesh) ? new MeshInstance3D { Mesh = meshes[mesh.GetInt32()] } : new Node3D();
                // The Skin here is empty, with no binds, where the engine fills it from the skin's
                // inverse bind matrices.
                if (n is MeshInstance3D mi && e.TryGetProperty("skin", out _)) mi.Skin = new Skin();
                n.Name = e.TryGetProperty("name", out var nm) ? nm.GetString() : "Node" + i;
                // Only translation is applied; a node's rotation, scale or matrix is ignored,
                // unlike the engine's importer.
                if (e.TryGetProperty("translation", out var t)) n.Position = new Vector3(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
                parent.AddChild(n); n.Owner = root;
                if (e.TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) Build(c.GetInt32(), n);
                return n;
            }
            int sceneIdx = r.TryGetProperty("scene", out var s) ? s.GetInt32() : 0;
            if (r.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > sceneIdx && scenes[sceneIdx].TryGetProperty("nodes", out var roots))
                foreach (var ri in roots.EnumerateArray())
                    Build(ri.GetInt32(), nodes[ri.GetInt32()].TryGetProperty("mesh", out _) ? parentOfMeshes : root);
            if (r.TryGetProperty("animations", out var anims) && anims.GetArrayLength() > 0)
            {
                var lib = new AnimationLibrary();
                int k = 0;
                foreach (var a in anims.EnumerateArray())
                {
                    var anim = new Animation();
                    foreach (var ch in a.GetProperty("channels").EnumerateArray())
                    {
                        var target = ch.GetProperty("target");
                        string prop = target.GetProperty("path").GetString();
                        // Any path other than rotation becomes a position track. Keys take their
                        // times from the sampler input but hold a default value rather than the
                        // sampler output, whereas the engine also makes scale and blend-shape
                        // tracks and keys them with the output values.
                        int track = anim.AddTrack(prop == "rotation" ? Animation.TrackType.Rotation3D : Animation.TrackType.Position3D);
                        int node = target.TryGetProperty("node", out var tn) ? tn.GetInt32() : 0;
                        anim.TrackSetPath(track, nodes.Count > node && nodes[node].TryGetProperty("name", out var nn) ? nn.GetString() : "");
                        var sampler = a.GetProperty("samplers")[ch.GetProperty("sampler").GetInt32()];
                        var times = Floats(state, sampler.GetProperty("input").GetInt32());
                        foreach (var time in times) anim.TrackInsertKey(track, time, default);
                        if (times.Length > 0) anim.Length = Math.Max(anim.Length == 1f && k == 0 ? 0 : anim.Length, times.Max());
                    }
                    lib.AddAnimation(a.TryGetProperty("name", out var an) ? an.GetString() : "anim" + k, anim);
                    k++;
                }
                var player = new AnimationPlayer { Name = "AnimationPlayer" };
                player.AddAnimationLibrary("", lib);
                root.AddChild(player); player.Owner = root;
            }
            return root;
        }

        /// <summary>A glTF material as the engine imports it: the PBR factors and base colour map, the normal map, emission; glTF's defaults where a value is absent.</summary>
        static StandardMaterial3D ReadMaterial(GltfState st, JsonElement m)
        {
            // Only the factors, base colour map, normal map and emissive factor are read. Alpha
            // mode, double-sidedness and the metallic-roughness, occlusion and emissive maps stay
            // at StandardMaterial3D defaults, which the engine's importer would set from the file.
            var mat = new StandardMaterial3D { ResourceName = m.TryGetProperty("name", out var n) ? n.GetString() : "" };
            if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var c)) mat.AlbedoColor = new Color(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(), c[3].GetSingle());
                mat.Metallic = pbr.TryGetProperty("metallicFactor", out var metallic) ? metallic.GetSingle() : 1f;
                if (pbr.TryGetProperty("roughnessFactor", out var roughness)) mat.Roughness = roughness.GetSingle();
                if (pbr.TryGetProperty("baseColorTexture", out var albedo)) mat.AlbedoTexture = ReadTexture(st, albedo);
            }
            if (m.TryGetProperty("normalTexture", out var normal))
            {
                mat.NormalEnabled = true;
                mat.NormalTexture = ReadTexture(st, normal);
                if (normal.TryGetProperty("scale", out var scale)) mat.NormalScale = scale.GetSingle();
            }
            if (m.TryGetProperty("emissiveFactor", out var e))
            {
                mat.EmissionEnabled = true;
                mat.Emission = new Color(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());
            }
            return mat;
        }

        /// <summary>The image behind a texture reference (a buffer view or a URI), read as the engine reads images: its size, blank pixels.</summary>
        static Texture2D ReadTexture(GltfState st, JsonElement info)
        {
            var r = st.Doc.RootElement;
            var texture = r.GetProperty("textures")[info.GetProperty("index").GetInt32()];
            if (!texture.TryGetProperty("source", out var source)) return null;
            var image = r.GetProperty("images")[source.GetInt32()];
            byte[] bytes;
            if (image.TryGetProperty("bufferView", out var bvi))
            {
                var bv = r.GetProperty("bufferViews")[bvi.GetInt32()];
                var buffer = BufferBytes(st, bv.TryGetProperty("buffer", out var b) ? b.GetInt32() : 0);
                int offset = bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0;
                bytes = buffer.AsSpan(offset, Math.Min(bv.GetProperty("byteLength").GetInt32(), buffer.Length - offset)).ToArray();
            }
            else bytes = UriBytes(st, image.GetProperty("uri").GetString());
            var img = new Image();
            if (img.LoadPngFromBuffer(bytes) != Error.Ok) img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
            return ImageTexture.CreateFromImage(img);
        }

        static float[] Floats(GltfState st, int accessor)
        {
            var r = st.Doc.RootElement;
            var acc = r.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int comps = acc.GetProperty("type").GetString() switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16, _ => 1 };
            int ctype = acc.GetProperty("componentType").GetInt32();
            var result = new float[count * comps];
            // An accessor without a buffer view gives zeros, and neither sparse data nor the
            // normalized flag is applied, where the engine applies both.
            if (!acc.TryGetProperty("bufferView", out var bvi)) return result;
            var bv = r.GetProperty("bufferViews")[bvi.GetInt32()];
            var buffer = BufferBytes(st, bv.TryGetProperty("buffer", out var b) ? b.GetInt32() : 0);
            int csize = ctype switch { 5126 or 5125 => 4, 5123 or 5122 => 2, _ => 1 };
            int offset = (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
            int stride = bv.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : comps * csize;
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++)
                {
                    int o = offset + i * stride + c * csize;
                    if (o + csize > buffer.Length) return result;
                    result[i * comps + c] = ctype switch
                    {
                        5126 => BitConverter.ToSingle(buffer, o), 5125 => BitConverter.ToUInt32(buffer, o), 5123 => BitConverter.ToUInt16(buffer, o),
                        5122 => BitConverter.ToInt16(buffer, o), 5121 => buffer[o], _ => (sbyte)buffer[o],
                    };
                }
            return result;
        }

        static Vector3[] Vec3(GltfState st, int accessor)
        {
            var f = Floats(st, accessor);
            var v = new Vector3[f.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2]);
            return v;
        }

        static byte[] BufferBytes(GltfState st, int index)
        {
            var buf = st.Doc.RootElement.GetProperty("buffers")[index];
            return buf.TryGetProperty("uri", out var uri) ? UriBytes(st, uri.GetString()) : st.Bin ?? Array.Empty<byte>();
        }

        static byte[] UriBytes(GltfState st, string u)
        {
            int comma = u.IndexOf(',');
            if (u.StartsWith("data:") && comma > 0) return Convert.FromBase64String(u[(comma + 1)..]);
            string p = Path.Combine(st.BaseDir, Uri.UnescapeDataString(u));
            return File.Exists(p) ? File.ReadAllBytes(p) : Array.Empty<byte>();
        }

        /// <summary>Writes the document's JSON (a read file's own, or a minimal one for a scene) as .gltf or .glb.</summary>
        public Error WriteToFilesystem(GltfState state, string path)
        {
            try
            {
                string full = ProjectSettings.GlobalizePath(path);
                string json = state.Doc != null ? state.Doc.RootElement.GetRawText() : Json.Stringify(state.Json ?? new Godot.Collections.Dictionary());
                if (!full.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) { File.WriteAllText(full, json); return Error.Ok; }
                var jb = Encoding.UTF8.GetBytes(json);
                int jpad = (4 - jb.Length % 4) % 4;
                var bin = state.Bin ?? Array.Empty<byte>();
                int bpad = (4 - bin.Length % 4) % 4;
                using var fs = File.Create(full);
                using var w = new BinaryWriter(fs);
                int total = 12 + 8 + jb.Length + jpad + (bin.Length > 0 ? 8 + bin.Length + bpad : 0);
                w.Write(0x46546C67u); w.Write(2u); w.Write(total);
                w.Write(jb.Length + jpad); w.Write(0x4E4F534Au); w.Write(jb); for (int i = 0; i < jpad; i++) w.Write((byte)' ');
                if (bin.Length > 0) { w.Write(bin.Length + bpad); w.Write(0x004E4942u); w.Write(bin); for (int i = 0; i < bpad; i++) w.Write((byte)0); }
                return Error.Ok;
            }
            catch { return Error.FileCantWrite; }
        }
    }

    public partial class GltfState
    {
        internal Node Root;
    }
}
