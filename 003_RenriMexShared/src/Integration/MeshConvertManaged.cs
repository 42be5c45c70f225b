using System.Numerics;
using Assimp;
using RenriMex.Shared.Core;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Scenes;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Converts an interchange mesh (FBX / OBJ) into GLB using the AssimpNet library,
/// for the common case: static geometry with flat material colours.
///
/// This is the no-Blender path. It runs the Assimp engine in-process, so there is
/// nothing to install and nothing to launch.
///
/// It is honest about what it does not do. A rigged model or animated clips are
/// reported back as <see cref="Outcome.NeedsBlender"/> rather than converted with
/// surprises — an armature dropped on the floor would import as a static prop with
/// no T-pose and no signs of life, which is worse than no import at all. The caller
/// falls back to Blender for those.
///
/// A flat colour is baked into a swatch PNG and every face samples its material's
/// slot in that sheet. The exporter only writes textures; it never adds UVs to
/// geometry that has none, so the whole model would otherwise import unlit white.
///
/// Every eligible mesh is merged into a single mesh under one node, with the scale,
/// yaw and origin shift baked into its vertices.
/// </summary>
internal static class MeshConvertManaged
{
    /// <summary>What is returned from a conversion.</summary>
    internal sealed class Outcome
    {
        /// <summary>True when the GLB was written; the caller may go no further.</summary>
        public bool Converted;

        /// <summary>True when the asset needs Blender — rig or animation.</summary>
        public bool NeedsBlender;

        /// <summary>Why it could not be converted at all (distinct from NeedsBlender).</summary>
        public string? Error;

        /// <summary>How many mesh objects were merged into the converted primitive.</summary>
        public int Objects;

        /// <summary>How many triangles the merged primitive holds.</summary>
        public long Triangles;

        /// <summary>The merged extent along X, and Y, and Z, for the import summary.</summary>
        public float SizeX, SizeY, SizeZ;

        /// <summary>Human-readable notes for the import log.</summary>
        public readonly List<string> Notes = new();
    }

    /// <summary>Every colour is baked into one swatch this many texels on a side.</summary>
    private const int SwatchTexels = 16;

    private const string Source = "MeshConvert";

    /// <summary>The interchange formats this path converts; everything else goes to Blender.</summary>
    private static readonly string[] Handled = { ".fbx", ".obj", ".dae", ".stl", ".ply", ".x3d" };

    internal static bool Handles(string path) =>
        Handled.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Converts the file at <paramref name="input"/> to a GLB at
    /// <paramref name="outputPath"/>.
    ///
    /// <paramref name="originShift"/> is added AFTER the yaw rotation, not before
    /// it, so the shift moves a yawed asset's geometry along the unturned axes.
    /// </summary>
    internal static Outcome Convert(string input, string outputPath, float scale,
        float yawDegrees = 0f, Vector3 originShift = default)
    {
        var outcome = new Outcome();
        try
        {
            using var context = new AssimpContext();

            // The first pass keeps the skeleton and animations so that their
            // presence can be told from their absence; the second throws them
            // away, because here they are never wanted, what is kept is the mesh.
            var probe = context.ImportFile(input, PostProcessSteps.Triangulate);
            // Only rigs and clips decide the hand-off; the extension check in Handles and this
            // probe are the whole gate, so a rigged file never reaches the merge below.
            if (probe.HasAnimations || probe.Meshes.Any(m => m.HasBones))
            {
                outcome.NeedsBlender = true;
                outcome.Notes.Add("it carries a rig or animation, which an in-process "
                    + "conversion would flatten away");
                return outcome;
            }

            // PreTransformVertices bakes every node transform into the vertices and leaves
            // bone-free meshes, so the loop below reads positions as they already sit in the scene
            // and needs no node walk.
            var scene = context.ImportFile(input,
                PostProcessSteps.JoinIdenticalVertices
                | PostProcessSteps.Triangulate
                | PostProcessSteps.GenerateSmoothNormals
                | PostProcessSteps.PreTransformVertices);

            if (scene.MeshCount == 0 || scene.Meshes.All(mesh => mesh.FaceCount == 0))
            {
                outcome.Error = $"'{Path.GetFileName(input)}' contains no geometry.";
                return outcome;
            }

            // The yaw turns every baked vertex and normal about the vertical axis.
            double yawRadians = yawDegrees * Math.PI / 180.0;
            (float cos, float sin, bool turning) axis = (
                cos: (float)Math.Cos(yawRadians),
                sin: (float)Math.Sin(yawRadians),
                turning: Math.Abs(yawDegrees) > 0.001f);

            // Rotates about +Y: with yaw 90, cos is 0 and sin is 1, so (1, 0, 0) becomes (0, 0,
            // -1). Below 0.001 degrees the vertex is passed through untouched.
            static Vector3 TurnAboutY(Vector3 v, (float cos, float sin, bool turning) a) =>
                a.turning
                    ? new Vector3(v.X * a.cos + v.Z * a.sin, v.Y, -v.X * a.sin + v.Z * a.cos)
                    : v;

            var builder = new SceneBuilder();
            // Starting at the float extremes means any single point overwrites both bounds; the
            // size is only read after at least one triangle has been added.
            var minimum = new Vector3(float.MaxValue);
            var maximum = new Vector3(float.MinValue);
            int objects = 0;
            long triangles = 0;
            bool textured = false;
            // One mesh builder and one material serve every source mesh, so all parts end up in
            // the same primitive and differ only by the UV they sample.
            var meshBuilder = new MeshBuilder<VertexPositionNormal, VertexTexture1>(
                Path.GetFileNameWithoutExtension(input));

            var palette = BuildPalette(scene);
            var material = new MaterialBuilder("palette")
                .WithMetallicRoughnessShader()
                .WithMetallicRoughness(roughness: 0.65f, metallic: 0f)
                .WithBaseColor(new Vector4(1f, 1f, 1f, 1f));
            material.UseChannel(KnownChannel.BaseColor).UseTexture()
                .WithPrimaryImage(new MemoryImage(palette.Png));

            // Every mesh in the input becomes one object. An object whose material
            // carries a real texture file is reported (the file is not embedded, so
            // it cannot travel inside the GLB on its own), but it is still merged —
            // the colour is better than nothing and the notes say exactly what did
            // not come across.
            foreach (var mesh in scene.Meshes)
            {
                if (!mesh.HasVertices || mesh.FaceCount == 0)
                {
                    continue;   // this object had no geometry in it
                }

                var material2 = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < scene.MaterialCount
                    ? scene.Materials[mesh.MaterialIndex]
                    : null;
                if (material2 is { HasTextureDiffuse: true })
                {
                    textured = true;
                }

                // A material index with no cell falls back to the sheet centre (0.5, 0.5), which
                // lies in cell 0 only when the grid is one cell wide.
                var uv = palette.UvFor(mesh.MaterialIndex);
                var primitive = meshBuilder.UsePrimitive(material);
                foreach (var face in mesh.Faces)
                {
                    // Anything that is not exactly three indices, such as a point or line left
                    // after triangulation, is dropped without being counted.
                    if (face.IndexCount != 3)
                    {
                        continue;   // triangulated, so a degenerate face is skipped
                    }

                    var vertices = new VertexPositionNormal[3];
                    var uvs = new VertexTexture1[3];
                    for (int v = 0; v < 3; v++)
                    {
                        int index = face.Indices[v];
                        var position = mesh.Vertices[index];
                        // Order is scale, then yaw, then shift, so originShift is in output units
                        // and along the unturned axes; the bounds are taken from the shifted
                        // point.
                        var point = TurnAboutY(
                            new Vector3(position.X * scale, position.Y * scale, position.Z * scale),
                            axis) + originShift;
                        // Normals are turned by the same yaw but never scaled, which keeps them
                        // unit length for any positive scale.
                        var normal = mesh.HasNormals ? mesh.Normals[index] : new Vector3D(0, 1, 0);
                        vertices[v] = new VertexPositionNormal(point, TurnAboutY(
                            new Vector3(normal.X, normal.Y, normal.Z), axis));
                        uvs[v] = new VertexTexture1(uv);
                        minimum = Vector3.Min(minimum, point);
                        maximum = Vector3.Max(maximum, point);
                    }

                    primitive.AddTriangle(
                        (vertices[0], uvs[0]),
                        (vertices[1], uvs[1]),
                        (vertices[2], uvs[2]));
                    triangles++;
                }

                // A mesh counts as an object even when every face was skipped, so objects can be
                // positive while triangles is zero; the check below catches that.
                objects++;
            }

            if (objects > 0)
            {
                builder.AddRigidMesh(meshBuilder, System.Numerics.Matrix4x4.Identity);
            }

            // This check comes before any file is written, so a failed conversion never leaves a
            // GLB behind.
            if (objects == 0 || triangles == 0)
            {
                outcome.Error = $"'{Path.GetFileName(input)}' produced no triangles.";
                return outcome;
            }

            // Creates the output folder first; the full path keeps a bare file name from yielding
            // an empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            var gltf = builder.ToGltf2();
            gltf.SaveGLB(Path.GetFullPath(outputPath));

            var size = maximum - minimum;
            outcome.Converted = true;
            outcome.Objects = objects;
            outcome.Triangles = triangles;
            outcome.SizeX = size.X;
            outcome.SizeY = size.Y;
            outcome.SizeZ = size.Z;
            if (textured)
            {
                outcome.Notes.Add("its material referenced texture files, which are not embedded "
                    + "— bring them through the texture path rather than expecting them inside "
                    + "the model");
            }

            AshLog.Info(Source,
                $"{Path.GetFileName(input)} converted in-process: {objects} part(s) merged into "
                + $"one mesh, {triangles:N0} triangle(s)");
            return outcome;
        }
        catch (Exception exception)
        {
            // Any failure in import or export is reported as Error alone; Converted and
            // NeedsBlender stay false, so the caller can tell it apart from a rig hand-off.
            outcome.Error = exception.Message;
            return outcome;
        }
    }

    // ------------------------------------------------------------------
    //  Materials
    // ------------------------------------------------------------------

    /// <summary>
    /// A swatch sheet and the texture coordinate of every material's cell in it.
    ///
    /// Materials are copied from the source asset, so a model that stores each
    /// part's colour in its own material imports as many colours rather than one.
    /// A glTF material carries a single base colour, so dozens of them cannot all
    /// survive as materials — but they survive as this: every material gets its own
    /// cell, its own texture coordinate, and samples exactly the centre of that cell,
    /// far enough from its neighbours that filtering does not bleed their colour in.
    /// </summary>
    private sealed class Palette
    {
        /// <summary>The PNG to embed.</summary>
        public byte[] Png = Array.Empty<byte>();

        /// <summary>Where each material's colour lives, in UV space.</summary>
        public readonly Dictionary<int, Vector2> Uvs = new();

        public Vector2 UvFor(int materialIndex) =>
            Uvs.TryGetValue(materialIndex, out var uv) ? uv : new Vector2(0.5f, 0.5f);
    }

    private static Palette BuildPalette(Scene scene)
    {
        var result = new Palette();

        // Square the sheet off: one swatch per material, in a grid. Every model that
        // carries many small colour tiles fits in a few dozen texels.
        int count = Math.Max(1, scene.MaterialCount);
        // Worked example: 10 materials give span 4 and a 64-texel sheet, with material 5 in column
        // 1, row 1.
        int span = (int)Math.Ceiling(Math.Sqrt(count));
        int size = span * SwatchTexels;
        var texels = new byte[size * size * 4];

        for (int index = 0; index < count; index++)
        {
            int column = index % span, row = index / span;
            var color = index < scene.MaterialCount && scene.Materials[index].HasColorDiffuse
                ? scene.Materials[index].ColorDiffuse : new Color4D(0.8f, 0.8f, 0.8f, 1f);
            byte red = Encode(color.R), green = Encode(color.G), blue = Encode(color.B);
            // A non-positive alpha is read as "unset" rather than fully transparent, so the swatch
            // stays opaque; any positive alpha passes through linearly, without the sRGB curve.
            byte alpha = color.A <= 0f ? (byte)255 : Clamp(color.A);

            for (int y = 0; y < SwatchTexels; y++)
            {
                for (int x = 0; x < SwatchTexels; x++)
                {
                    // Rows run top to bottom in the texel buffer, one pixel every four bytes, in
                    // RGBA order.
                    int offset = ((row * SwatchTexels + y) * size + (column * SwatchTexels + x)) * 4;
                    texels[offset] = red;
                    texels[offset + 1] = green;
                    texels[offset + 2] = blue;
                    texels[offset + 3] = alpha;
                }
            }

            // The centre of its cell.
            result.Uvs[index] = new Vector2(
                (column * SwatchTexels + SwatchTexels / 2f) / size,
                (row * SwatchTexels + SwatchTexels / 2f) / size);
        }

        result.Png = PngWriter.Rgba(size, size, texels);
        return result;
    }

    /// <summary>Converts a 0..1 channel to its 8-bit form, clamping to range.</summary>
    private static byte Clamp(float value) =>
        (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);

    /// <summary>
    /// Linear to sRGB, because this texture is read like any other colour map and
    /// srgb-to-linear is applied to it — storing linear values would brighten
    /// every part it colours.
    /// </summary>
    private static byte Encode(float linear)
    {
        float value = Math.Clamp(linear, 0f, 1f);
        // These are the standard sRGB transfer constants; 0.5 linear encodes to about 188 out of
        // 255.
        float encoded = value <= 0.0031308f
            ? value * 12.92f
            : 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(encoded * 255f), 0, 255);
    }
}
