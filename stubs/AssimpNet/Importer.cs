// Stand-in for AssimpNet (not served here, and it wraps the native assimp library): the importer and scene
// members MeshConvertManaged calls. It really reads Wavefront OBJ (vertices, normals, faces, objects and
// groups, usemtl, and the Kd colour and map_Kd of an mtllib); every other format is refused with an
// exception saying this stand-in cannot read it.
using System.Globalization;

namespace Assimp
{
    [Flags]
    public enum PostProcessSteps
    {
        None = 0,
        JoinIdenticalVertices = 0x2,
        Triangulate = 0x8,
        GenerateSmoothNormals = 0x40,
        PreTransformVertices = 0x100,
    }

    public struct Vector3D
    {
        public float X, Y, Z;
        public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Color4D
    {
        public float R, G, B, A;
        public Color4D(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public sealed class Face
    {
        public List<int> Indices { get; } = new();
        public int IndexCount => Indices.Count;
    }

    public sealed class Mesh
    {
        public string Name { get; set; } = "";
        public List<Vector3D> Vertices { get; } = new();
        public List<Vector3D> Normals { get; } = new();
        public List<Face> Faces { get; } = new();
        public int MaterialIndex { get; set; }
        public bool HasVertices => Vertices.Count > 0;
        public bool HasNormals => Normals.Count == Vertices.Count && Normals.Count > 0;
        /// <summary>
        /// HasBones is fixed at false in this stub, so no mesh reports bones; AssimpNet reports
        /// true when the imported mesh carries bones.
        /// </summary>
        public bool HasBones => false;
        public int FaceCount => Faces.Count;
    }

    public sealed class Material
    {
        public string Name { get; set; } = "";
        public bool HasColorDiffuse { get; set; }
        public Color4D ColorDiffuse { get; set; } = new(0.8f, 0.8f, 0.8f, 1f);
        public bool HasTextureDiffuse { get; set; }
    }

    public sealed class Scene
    {
        public List<Mesh> Meshes { get; } = new();
        public List<Material> Materials { get; } = new();
        public int MeshCount => Meshes.Count;
        public int MaterialCount => Materials.Count;
        /// <summary>
        /// HasAnimations is fixed at false here, whereas AssimpNet's Scene reports true when the
        /// file held animations.
        /// </summary>
        public bool HasAnimations => false;
    }

    public sealed class AssimpContext : IDisposable
    {
        public Scene ImportFile(string file, PostProcessSteps postProcessFlags)
        {
            // Any extension but .obj is refused in this stub, while AssimpNet passes the file to
            // native assimp, which reads many model formats.
            if (!string.Equals(Path.GetExtension(file), ".obj", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"the AssimpNet stand-in reads Wavefront OBJ only; '{Path.GetExtension(file)}' needs the native importer");
            if (!File.Exists(file)) throw new FileNotFoundException("no such model file", file);
            return Obj.Read(file, postProcessFlags);
        }

        public void Dispose() { }
    }

    static class Obj
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only Triangulate and GenerateSmoothNormals change the result here. JoinIdenticalVertices
        /// and PreTransformVertices are ignored, unlike in Assimp, so every face corner stays a
        /// vertex of its own even where corners share a position.
        /// </summary>
        public static Scene Read(string file, PostProcessSteps steps)
        {
            var scene = new Scene();
            var positions = new List<Vector3D>();
            var normals = new List<Vector3D>();
            var byKey = new Dictionary<(string, int), Mesh>();
            string group = Path.GetFileNameWithoutExtension(file);
            int material = MaterialIndex(scene, "default");
            foreach (var raw in File.ReadLines(file))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "v": positions.Add(new Vector3D(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vn": normals.Add(new Vector3D(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "o": case "g": group = p.Length > 1 ? p[1] : group; break;
                    case "usemtl": material = MaterialIndex(scene, p.Length > 1 ? p[1] : "default"); break;
                    case "mtllib": ReadMtl(scene, Path.Combine(Path.GetDirectoryName(file) ?? "", line.Substring(7).Trim())); break;
                    case "f":
                        if (!byKey.TryGetValue((group, material), out var mesh))
                            scene.Meshes.Add(byKey[(group, material)] = mesh = new Mesh { Name = group, MaterialIndex = material });
                        var corners = new List<int>();
                        foreach (var c in p.Skip(1))
                        {
                            var ids = c.Split('/');
                            int vi = Index(ids[0], positions.Count);
                            mesh.Vertices.Add(positions[vi]);
                            if (ids.Length > 2 && ids[2].Length > 0) mesh.Normals.Add(normals[Index(ids[2], normals.Count)]);
                            corners.Add(mesh.Vertices.Count - 1);
                        }
                        if ((steps & PostProcessSteps.Triangulate) != 0 && corners.Count > 3)
                            for (int i = 1; i + 1 < corners.Count; i++) AddFace(mesh, corners[0], corners[i], corners[i + 1]);
                        else AddFace(mesh, corners.ToArray());
                        break;
                }
            }
            foreach (var m in scene.Meshes)
            {
                if (m.Normals.Count != m.Vertices.Count) m.Normals.Clear();
                if ((steps & PostProcessSteps.GenerateSmoothNormals) != 0 && !m.HasNormals) SmoothNormals(m);
            }
            return scene;
        }

        static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }

        static void AddFace(Mesh m, params int[] idx)
        {
            var f = new Face();
            f.Indices.AddRange(idx);
            m.Faces.Add(f);
        }

        static int MaterialIndex(Scene scene, string name)
        {
            int i = scene.Materials.FindIndex(m => m.Name == name);
            if (i >= 0) return i;
            scene.Materials.Add(new Material { Name = name });
            return scene.Materials.Count - 1;
        }

        static void ReadMtl(Scene scene, string path)
        {
            if (!File.Exists(path)) return;
            Material current = null;
            foreach (var raw in File.ReadLines(path))
            {
                var p = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                if (p[0] == "newmtl" && p.Length > 1) current = scene.Materials[MaterialIndex(scene, p[1])];
                else if (current != null && p[0] == "Kd" && p.Length >= 4) { current.ColorDiffuse = new Color4D(F(p[1]), F(p[2]), F(p[3]), 1f); current.HasColorDiffuse = true; }
                else if (current != null && p[0] == "d" && p.Length >= 2) { var c = current.ColorDiffuse; c.A = F(p[1]); current.ColorDiffuse = c; }
                else if (current != null && p[0] == "map_Kd") current.HasTextureDiffuse = true;
            }
        }

        /// <summary>Per-position normals: each face's normal summed at every corner sharing the position.</summary>
        static void SmoothNormals(Mesh m)
        {
            var sums = new Dictionary<(float, float, float), (float X, float Y, float Z)>();
            foreach (var f in m.Faces.Where(f => f.IndexCount >= 3))
            {
                var a = m.Vertices[f.Indices[0]]; var b = m.Vertices[f.Indices[1]]; var c = m.Vertices[f.Indices[2]];
                float ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                (float X, float Y, float Z) n = (uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
                foreach (var i in f.Indices)
                {
                    var key = (m.Vertices[i].X, m.Vertices[i].Y, m.Vertices[i].Z);
                    sums.TryGetValue(key, out var s);
                    sums[key] = (s.X + n.X, s.Y + n.Y, s.Z + n.Z);
                }
            }
            foreach (var v in m.Vertices)
            {
                sums.TryGetValue((v.X, v.Y, v.Z), out var s);
                float len = MathF.Sqrt(s.X * s.X + s.Y * s.Y + s.Z * s.Z);
                m.Normals.Add(len > 0 ? new Vector3D(s.X / len, s.Y / len, s.Z / len) : new Vector3D(0, 1, 0));
            }
        }
    }
}
