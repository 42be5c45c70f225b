// Stand-in for SharpGLTF.Toolkit (not served here): the builders MeshConvertManaged calls — a scene of rigid
// meshes whose triangles carry a position, a normal and one texture coordinate, and metallic-roughness
// materials with a base-colour image — written out as a glTF model through SharpGLTF.Core.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace SharpGLTF.Geometry.VertexTypes
{
    public struct VertexPositionNormal
    {
        public Vector3 Position;
        public Vector3 Normal;
        public VertexPositionNormal(Vector3 p, Vector3 n) { Position = p; Normal = n; }
    }

    public struct VertexTexture1
    {
        public Vector2 TexCoord;
        public VertexTexture1(Vector2 uv) { TexCoord = uv; }
    }
}

namespace SharpGLTF.Materials
{
    public enum KnownChannel { BaseColor, MetallicRoughness, Normal, Occlusion, Emissive }

    public class MaterialBuilder
    {
        public string Name { get; }
        internal Vector4 BaseColor = Vector4.One;
        internal float Metallic = 1f, Roughness = 1f;
        internal MemoryImage BaseColorImage;

        public MaterialBuilder(string name = null) { Name = name; }
        public MaterialBuilder WithMetallicRoughnessShader() => this;

        public MaterialBuilder WithMetallicRoughness(float? metallic = null, float? roughness = null)
        {
            if (metallic is { } m) Metallic = m;
            if (roughness is { } r) Roughness = r;
            return this;
        }

        public MaterialBuilder WithBaseColor(Vector4 rgba) { BaseColor = rgba; return this; }
        public ChannelBuilder UseChannel(KnownChannel channel) => new(this, channel);
    }

    public class ChannelBuilder
    {
        readonly MaterialBuilder _material;
        readonly KnownChannel _channel;
        internal ChannelBuilder(MaterialBuilder material, KnownChannel channel) { _material = material; _channel = channel; }
        public TextureBuilder UseTexture() => new(_material, _channel);
    }

    public class TextureBuilder
    {
        readonly MaterialBuilder _material;
        readonly KnownChannel _channel;
        internal TextureBuilder(MaterialBuilder material, KnownChannel channel) { _material = material; _channel = channel; }

        public TextureBuilder WithPrimaryImage(MemoryImage image)
        {
            if (_channel != KnownChannel.BaseColor) throw new NotSupportedException("this stand-in keeps base-colour images only");
            _material.BaseColorImage = image;
            return this;
        }
    }
}

namespace SharpGLTF.Geometry
{
    public interface IMeshBuilder
    {
        string Name { get; }
        IEnumerable<(MaterialBuilder Material, IReadOnlyList<(Vector3 Position, Vector3 Normal, Vector2 Uv)> Vertices)> Primitives { get; }
    }

    public class MeshBuilder<TvG, TvM> : IMeshBuilder
    {
        readonly List<PrimitiveBuilder<TvG, TvM>> _primitives = new();
        public string Name { get; }
        public MeshBuilder(string name = null) { Name = name; }

        public PrimitiveBuilder<TvG, TvM> UsePrimitive(MaterialBuilder material)
        {
            var p = _primitives.Find(x => x.Material == material);
            if (p == null) _primitives.Add(p = new PrimitiveBuilder<TvG, TvM>(material));
            return p;
        }

        IEnumerable<(MaterialBuilder, IReadOnlyList<(Vector3, Vector3, Vector2)>)> IMeshBuilder.Primitives =>
            _primitives.Where(p => p.Vertices.Count > 0).Select(p => (p.Material, (IReadOnlyList<(Vector3, Vector3, Vector2)>)p.Vertices));
    }

    public class PrimitiveBuilder<TvG, TvM>
    {
        internal readonly MaterialBuilder Material;
        internal readonly List<(Vector3, Vector3, Vector2)> Vertices = new();
        internal PrimitiveBuilder(MaterialBuilder material) { Material = material; }

        public void AddTriangle((TvG Geometry, TvM Material) a, (TvG Geometry, TvM Material) b, (TvG Geometry, TvM Material) c)
        {
            // Each vertex is stored as given, three per triangle, with no index buffer. The
            // toolkit instead merges equal vertices into indexed data and drops degenerate
            // triangles, which are kept here.
            foreach (var (g, m) in new[] { a, b, c })
            {
                var geometry = g is VertexPositionNormal pn ? pn : throw new NotSupportedException("this stand-in builds position+normal vertices");
                var uv = m is VertexTexture1 t ? t.TexCoord : Vector2.Zero;
                Vertices.Add((geometry.Position, geometry.Normal, uv));
            }
        }
    }
}

namespace SharpGLTF.Scenes
{
    using SharpGLTF.Geometry;

    public class SceneBuilder
    {
        readonly List<(IMeshBuilder Mesh, Matrix4x4 Transform)> _meshes = new();

        public void AddRigidMesh(IMeshBuilder mesh, Matrix4x4 transform) => _meshes.Add((mesh, transform));

        /// <summary>A glTF model: one node per rigid mesh, one primitive per material, vertices baked through their transform.</summary>
        public ModelRoot ToGltf2()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("default");
            var materials = new Dictionary<MaterialBuilder, Material>();
            foreach (var (builder, transform) in _meshes)
            {
                var mesh = model.CreateMesh(builder.Name);
                foreach (var (mb, vertices) in builder.Primitives)
                {
                    var prim = mesh.CreatePrimitive();
                    // Positions and normals are baked through the mesh's transform, and the node
                    // created below gets no transform of its own. The toolkit keeps the mesh as
                    // built and puts the transform on the node.
                    prim.SetVertexAccessor("POSITION", Accessor(model, vertices.Select(v => Vector3.Transform(v.Position, transform)).ToArray(), DimensionType.VEC3));
                    prim.SetVertexAccessor("NORMAL", Accessor(model, vertices.Select(v => Vector3.Normalize(Vector3.TransformNormal(v.Normal, transform))).ToArray(), DimensionType.VEC3));
                    prim.SetVertexAccessor("TEXCOORD_0", Accessor(model, vertices.Select(v => v.Uv).ToArray(), DimensionType.VEC2));
                    if (!materials.TryGetValue(mb, out var mat)) materials[mb] = mat = Material(model, mb);
                    prim.Material = mat;
                }
                scene.CreateNode(builder.Name).Mesh = mesh;
            }
            return model;
        }

        static Accessor Accessor<T>(ModelRoot model, T[] data, DimensionType dimension) where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan()).ToArray();
            var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(view, 0, data.Length, dimension, EncodingType.FLOAT, false);
            accessor.UpdateBounds();
            return accessor;
        }

        static Material Material(ModelRoot model, MaterialBuilder mb)
        {
            var mat = model.CreateMaterial(mb.Name);
            mat.InitializePBRMetallicRoughness();
            var baseColor = mat.FindChannel("BaseColor").Value;
            baseColor.Parameter = mb.BaseColor;
            if (mb.BaseColorImage is { IsEmpty: false } image)
                baseColor.SetTexture(0, model.UseImage(image));
            var mr = mat.FindChannel("MetallicRoughness").Value;
            mr.SetFactor("MetallicFactor", mb.Metallic);
            mr.SetFactor("RoughnessFactor", mb.Roughness);
            return mat;
        }
    }
}
