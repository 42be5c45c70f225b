/*
 * Converts the first standard material found in a glTF scene into a small JSON material file, with
 * its albedo and normal textures compressed into separate files beside it. Write loads the scene,
 * picks the material depth-first, collects the JSON fields in order, writes texture maps through
 * WriteMap, and frees the scene on every path. Any exception is turned into a warning and a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    /// <summary>
    /// Turns the first material of a mod's source <c>.glb</c> into a .ashmat.
    ///
    /// <para><b>This needs Godot.</b> The model is read through Godot's glTF importer, the
    /// material's colours and factors are written as JSON, and its albedo and normal maps are
    /// shipped as .ashtex.</para>
    ///
    /// <para>Returns the material id, or null when there is nothing to ship -- the def then
    /// keeps the base-game material.</para>
    /// </summary>
    public static class AshMatWriter
    {
        /// <summary>File extension of a material file.</summary>
        public const string Extension = ".ashmat";

        /// <summary>
        /// Written as the first field of every material file.
        /// </summary>
        public const int Format = 1;

        public static string Write(string sourceGlb, string assetsDir, string relBase,
            string modId, List<string> warnings)
        {
            // Declared outside the try so finally can free whatever scene was loaded.
            Godot.Node root = null;
            try
            {
                root = LoadStrict(sourceGlb);
                if (root == null) return null;

                var material = FirstSurfaceMaterial(root);
                if (material == null) return null;

                var fields = new List<string> { $"\"format\": {Format}" };

                var color = material.AlbedoColor;
                fields.Add($"\"albedo_color\": [{F(color.R)}, {F(color.G)}, {F(color.B)}, {F(color.A)}]");
                fields.Add($"\"roughness\": {F(material.Roughness)}");
                fields.Add($"\"metallic\": {F(material.Metallic)}");

                // The albedo map is always attempted; the normal map only when normal mapping is
                // enabled and a texture is set, and its scale is written only when that map was
                // stored.
                string albedo = WriteMap(material.AlbedoTexture, assetsDir, relBase + "_albedo",
                    modId, normalMap: false, warnings);
                if (albedo != null) fields.Add($"\"albedo\": \"{albedo}\"");

                if (material.NormalEnabled && material.NormalTexture != null)
                {
                    string normal = WriteMap(material.NormalTexture, assetsDir, relBase + "_normal",
                        modId, normalMap: true, warnings);
                    if (normal != null)
                    {
                        fields.Add($"\"normal\": \"{normal}\"");
                        fields.Add($"\"normal_scale\": {F(material.NormalScale)}");
                    }
                }

                // Emission is written without alpha, as RGB plus an energy multiplier.
                if (material.EmissionEnabled)
                {
                    var e = material.Emission;
                    fields.Add($"\"emission\": [{F(e.R)}, {F(e.G)}, {F(e.B)}]");
                    fields.Add($"\"emission_energy\": {F(material.EmissionEnergyMultiplier)}");
                }

                string outPath = Path.Combine(assetsDir, relBase + Extension);
                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                var sb = new StringBuilder("{\n");
                // Puts a comma after every field but the last, giving valid JSON for any field
                // count.
                for (int i = 0; i < fields.Count; i++)
                    sb.Append("  ").Append(fields[i]).Append(i < fields.Count - 1 ? ",\n" : "\n");
                sb.Append("}\n");
                File.WriteAllText(outPath, sb.ToString());
                // The id is the mod id plus the relative base, with forward slashes and no
                // extension.
                return modId + "/" + relBase.Replace('\\', '/');
            }
            catch (Exception ex)
            {
                warnings?.Add($"the material in '{Path.GetFileName(sourceGlb)}' could not be read " +
                              $"({ex.Message}) — the definition keeps base-game material");
                return null;
            }
            finally
            {
                // QueueFree defers the free to the scene tree rather than freeing at once.
                root?.QueueFree();
            }
        }

        private static string WriteMap(Godot.Texture2D texture, string assetsDir, string relBase,
            string modId, bool normalMap, List<string> warnings)
        {
            if (texture == null) return null;
            var image = texture.GetImage();
            if (image == null) return null;
            // Stored with mipmaps; normalMap tells AshTex that the image holds normals.
            string error = AshTex.Write(image, Path.Combine(assetsDir, relBase + ".ashtex"),
                mipmaps: true, normalMap: normalMap);
            // A failed compression yields a warning and no reference, so the material is written
            // without that map.
            if (error != null)
            {
                warnings?.Add($"a texture map for '{relBase}' could not be compressed ({error}) — " +
                              $"the material ships without it");
                return null;
            }
            return $"res://{modId}/{relBase.Replace('\\', '/')}.png";
        }

        /// <summary>
        /// Loads a glTF through Godot's <c>GLTFDocument</c> and returns the generated scene, or
        /// null when the glTF classes are missing or the import reports an error.
        /// </summary>
        private static Godot.Node LoadStrict(string glbPath)
        {
            if (!Godot.ClassDB.ClassExists("GLTFDocument") || !Godot.ClassDB.ClassExists("GLTFState"))
                return null;
            var document = (Godot.GodotObject)Godot.ClassDB.Instantiate("GLTFDocument");
            var state = (Godot.GodotObject)Godot.ClassDB.Instantiate("GLTFState");
            // append_from_file returns a Godot error code; anything but 0 (OK) means no scene.
            var error = (long)document.Call("append_from_file", glbPath, state);
            if (error != 0) return null;
            return document.Call("generate_scene", state).As<Godot.Node>();
        }

        private static Godot.BaseMaterial3D FirstSurfaceMaterial(Godot.Node node)
        {
            // A mesh's own surfaces are searched before its children; for each surface, an
            // override material is preferred to the mesh's own.
            if (node is Godot.MeshInstance3D mi && mi.Mesh != null)
            {
                for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                {
                    var material = mi.GetSurfaceOverrideMaterial(i) ?? mi.Mesh.SurfaceGetMaterial(i);
                    // Materials that are not BaseMaterial3D, such as shader materials, are passed
                    // over.
                    if (material is Godot.BaseMaterial3D base3d) return base3d;
                }
            }
            foreach (Godot.Node child in node.GetChildren())
            {
                var material = FirstSurfaceMaterial(child);
                if (material != null) return material;
            }
            return null;
        }

        /// <summary>
        /// At most four decimals with a '.' separator: 0.123456 gives "0.1235" and 1 gives "1".
        /// </summary>
        private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
