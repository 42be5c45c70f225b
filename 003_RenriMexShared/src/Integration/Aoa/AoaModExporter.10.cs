using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    public sealed partial class AoaModExporter : IModExporter
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bm { public RenriMex.Shared.Contracts.DefinitionBundle bundle; public System.Collections.Generic.List<string> notes; public string owner; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bc { public RenriMex.Shared.Contracts.DefinitionBundle bundle; public System.Collections.Generic.List<string> notes; public string name; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct bq { public System.Collections.Generic.List<string> notes; public RenriMex.Shared.Contracts.DefinitionBundle.MoodConditionDef c; public System.Text.StringBuilder sb; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct az { public System.Collections.Generic.List<string> notes; public string name; public RenriMex.Shared.Contracts.DefinitionBundle bundle; public int written; public System.Text.StringBuilder body; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct ci { public RenriMex.Shared.Contracts.DefinitionBundle bundle; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct ce { public RenriMex.Shared.Contracts.DefinitionBundle.AnimTreeDef a; public System.Collections.Generic.List<string> notes; public System.Text.StringBuilder sb; public System.Collections.Generic.List<double> anySteps; public int animKeys; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] struct cg { public RenriMex.Shared.Contracts.DefinitionBundle bundle; }

        private sealed partial class ca
        {
            internal void mh(StringBuilder sb, DefinitionBundle.SoundDef snd, int i, AssetLane l) => AoaModExporter.EmitSound(sb, snd, i, l, this.emitNotes);

            internal void mi(StringBuilder sb, DefinitionBundle.LootTableDef lt, int i2, AssetLane l) => AoaModExporter.EmitLootTable(sb, lt, i2, l, this.mb.bundle, this.emitNotes);

            internal void mj(StringBuilder sb, DefinitionBundle.BodyDef b, int i2, AssetLane l) => AoaModExporter.EmitBody(sb, b, i2, l, this.emitNotes);

            internal void mk(StringBuilder sb, DefinitionBundle.DisplayToolDef d, int i2, AssetLane l) => AoaModExporter.EmitDisplayTool(sb, d, i2, l, this.emitNotes);

            internal void ml(StringBuilder sb, DefinitionBundle.SkillPreferenceDef s, int i2, AssetLane l) => AoaModExporter.EmitSkillPreference(sb, s, i2, l, this.emitNotes);

            internal void mm(StringBuilder sb, DefinitionBundle.NameListDef n, int i2, AssetLane l) => AoaModExporter.EmitNameList(sb, n, i2, l, this.emitNotes);

            internal void mn(StringBuilder sb, DefinitionBundle.ColorSetDef c, int i2, AssetLane l) => AoaModExporter.EmitColorSet(sb, c, i2, l, this.emitNotes);

            internal void mo(StringBuilder sb, DefinitionBundle.ItemCategoryDef c, int i2, AssetLane l) => AoaModExporter.EmitItemCategory(sb, c, i2, l, this.emitNotes);

            internal void mp(StringBuilder sb, DefinitionBundle.TutorialDef tu, int i2, AssetLane l) => AoaModExporter.EmitTutorial(sb, tu, i2, l, this.emitNotes);

            internal void mq(StringBuilder sb, DefinitionBundle.WorkCategoryDef w, int i2, AssetLane l) => AoaModExporter.EmitWorkCategory(sb, w, i2, l, this.emitNotes);

            internal void mr(StringBuilder sb, DefinitionBundle.BuildCategoryDef b, int i2, AssetLane l) => AoaModExporter.EmitBuildCategory(sb, b, i2, l, this.mb.bundle, this.emitNotes);

            internal void ms(StringBuilder sb, DefinitionBundle.StatCategoryDef s, int i2, AssetLane l) => AoaModExporter.EmitStatCategory(sb, s, i2, l, this.emitNotes);

            internal void mt(StringBuilder sb, DefinitionBundle.CapacityDef c, int i2, AssetLane l) => AoaModExporter.EmitCapacity(sb, c, i2, l, this.emitNotes);

            internal void mu(StringBuilder sb, DefinitionBundle.EventSeverityDef e, int i2, AssetLane l) => AoaModExporter.EmitEventSeverity(sb, e, i2, l, this.emitNotes);

            internal void mv(StringBuilder sb, DefinitionBundle.ParcelTagDef p, int i2, AssetLane l) => AoaModExporter.EmitParcelTag(sb, p, i2, l, this.emitNotes);

            internal void mw(StringBuilder sb, DefinitionBundle.RoadSurfaceDef r, int i2, AssetLane l) => AoaModExporter.EmitRoadSurface(sb, r, i2, l, this.mb.bundle, this.emitNotes);

            internal void mx(StringBuilder sb, DefinitionBundle.RoadLayoutDef r, int i2, AssetLane l) => AoaModExporter.EmitRoadLayout(sb, r, i2, l, this.emitNotes);

            internal void my(StringBuilder sb, DefinitionBundle.MapRoadDef r, int i2, AssetLane l) => AoaModExporter.EmitMapRoad(sb, r, i2, l, this.mb.bundle, this.emitNotes);

            internal void mz(StringBuilder sb, DefinitionBundle.SpawnTableDef s, int i2, AssetLane l) => AoaModExporter.EmitSpawnTable(sb, s, i2, l, this.mb.bundle, this.emitNotes);

            internal void na(StringBuilder sb, DefinitionBundle.DestinationDef d, int i2, AssetLane l) => AoaModExporter.EmitDestination(sb, d, i2, l, this.mb.bundle, this.emitNotes);

            internal void nb(StringBuilder sb, DefinitionBundle.ApparelStyleDef a, int i2, AssetLane l) => AoaModExporter.EmitApparelStyle(sb, a, i2, l, this.mb.bundle, this.emitNotes);

            internal void nc(StringBuilder sb, DefinitionBundle.TerrainAtlasDef t, int i2, AssetLane l) => AoaModExporter.EmitTerrainAtlas(sb, t, i2, l, this.emitNotes);

            internal void nd(StringBuilder sb, DefinitionBundle.BehaviorTreeDef b, int i2, AssetLane l) => AoaModExporter.EmitBehaviorTree(sb, b, i2, l, this.mb.bundle, this.emitNotes);

            internal void ne(StringBuilder sb, DefinitionBundle.WorldEventCategoryDef c, int i2, AssetLane l) => AoaModExporter.EmitWorldEventCategory(sb, c, i2, l, this.emitNotes);

            internal void nf(StringBuilder sb, DefinitionBundle.WorldEventDef e, int i2, AssetLane l) => AoaModExporter.EmitWorldEvent(sb, e, i2, l, this.mb.bundle, this.emitNotes);

            internal void ng(StringBuilder sb, DefinitionBundle.MentalStateDef m, int i2, AssetLane l) => AoaModExporter.EmitMentalState(sb, m, i2, l, this.emitNotes);

            internal void nh(StringBuilder sb, DefinitionBundle.HairStyleDef h, int i2, AssetLane l) => AoaModExporter.EmitHairStyle(sb, h, i2, l, this.emitNotes);

            internal void ni(StringBuilder sb, DefinitionBundle.CreatureDef cr, int i2, AssetLane l) => AoaModExporter.EmitCreature(sb, cr, i2, l, this.mb.bundle, this.emitNotes);

            internal void nj(StringBuilder sb, DefinitionBundle.SkillDef sk, int i2, AssetLane l) => AoaModExporter.EmitSkill(sb, sk, i2, l, this.emitNotes);

            internal void nk(StringBuilder sb, DefinitionBundle.TraitDef t2, int i2, AssetLane l) => AoaModExporter.EmitTrait(sb, t2, i2, l, this.emitNotes);

            internal void nl(StringBuilder sb, DefinitionBundle.MoodEffectDef e, int i2, AssetLane l) => AoaModExporter.EmitMoodEffect(sb, e, i2, l, this.emitNotes);

            internal void nm(StringBuilder sb, DefinitionBundle.MoodConditionDef c2, int i2, AssetLane l) => AoaModExporter.EmitMoodCondition(sb, c2, i2, l, this.mb.bundle, this.emitNotes);

            internal void nn(StringBuilder sb, DefinitionBundle.StatDef st, int i2, AssetLane l) => AoaModExporter.EmitStat(sb, st, i2, l, this.emitNotes);

            internal void no(StringBuilder sb, DefinitionBundle.MusicDef m, int i2, AssetLane l) => AoaModExporter.EmitMusic(sb, m, i2, l, this.emitNotes);

            internal void np(StringBuilder sb, DefinitionBundle.NeedDef n, int i2, AssetLane l) => AoaModExporter.EmitNeed(sb, n, i2, l, this.emitNotes);

            internal void nq(StringBuilder sb, DefinitionBundle.DamageTypeDef d, int i2, AssetLane l) => AoaModExporter.EmitDamageType(sb, d, i2, l, this.emitNotes);

            internal void nr(StringBuilder sb, DefinitionBundle.RockDef r, int i2, AssetLane l) => AoaModExporter.EmitRock(sb, r, i2, l, this.emitNotes);

            internal void ns(StringBuilder sb, DefinitionBundle.AnimTreeDef a, int i2, AssetLane l) => AoaModExporter.EmitAnimTree(sb, a, i2, l, this.emitNotes, this.mb.bundle);

            internal void nt(StringBuilder sb, DefinitionBundle.PlantDef pl, int i2, AssetLane l) => AoaModExporter.EmitPlant(sb, pl, i2, l, this.mb.bundle, this.emitNotes);

            internal void nu(StringBuilder sb, DefinitionBundle.ApparelDef a, int i2, AssetLane l) => AoaModExporter.EmitApparel(sb, a, i2, l, this.emitNotes);

            internal void nv(StringBuilder sb, DefinitionBundle.WeaponDef w, int i, AssetLane l) => AoaModExporter.EmitWeapon(sb, w, i, l, this.emitNotes, this.gearTag, this.mb.bundle, this.crafting, this.loadouts);

            internal void nw(StringBuilder sb, DefinitionBundle.WeaponDef w, int i2, AssetLane l) => AoaModExporter.EmitAmmoAndProjectile(sb, w, l, this.emitNotes);

            internal void nx(StringBuilder sb, DefinitionBundle.CharacterDef c, int i, AssetLane l) => AoaModExporter.EmitCharacter(sb, c, i, l, this.emitNotes, this.gearTag, this.mb.bundle, this.loadouts);
        }
    }

    /// <summary>
    /// The door outline and the wall-attachment (window) outline: the AoA thing a body's
    /// <c>wallShape</c> selects, and the collision XML for it.
    /// </summary>
    public static class AoaWallShapes
    {
        /// <summary>The AoA thing a body's <c>wallShape</c> selects, and its XML.</summary>
        public static readonly IReadOnlyDictionary<string, (string thing, string xml)> All =
            new Dictionary<string, (string thing, string xml)>(StringComparer.Ordinal)
            {
                // Points go clockwise from the bottom-left edge of the opening, around the
                // opening, then along the outer frame and back to the floor. Depth is the same 0.2
                // for both shapes.
                ["DoorDec"] = ("Door",
                    // A 1x3 wall cell with a centred door opening, 0.8 wide and 2.0 high.
                    "        <WallShapeCollisionProvider class=\"PolygonCollisionProvider\">\n" +
                    "            <CollisionDefinition class=\"PolygonColliderDefinition\">\n" +
                    "                <Depth>0.2</Depth>\n" +
                    "                <Points>\n" +
                    "                    <li>-0.4, 0.0</li>\n" +
                    "                    <li>-0.4, 2.0</li>\n" +
                    "                    <li>0.4, 2.0</li>\n" +
                    "                    <li>0.4, 0.0</li>\n" +
                    "                    <li>0.5, 0.0</li>\n" +
                    "                    <li>0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 0.0</li>\n" +
                    "                </Points>\n" +
                    "            </CollisionDefinition>\n" +
                    "        </WallShapeCollisionProvider>"),
                ["WallAttachmentDec"] = ("Window",
                    // A 1x3 wall cell with a centred window opening from 0.8 to 2.0 high.
                    "        <WallShapeCollisionProvider class=\"PolygonCollisionProvider\">\n" +
                    "            <CollisionDefinition class=\"PolygonColliderDefinition\">\n" +
                    "                <Depth>0.2</Depth>\n" +
                    "                <Points>\n" +
                    "                    <li>0.5, 0.0</li>\n" +
                    "                    <li>0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 0.0</li>\n" +
                    "                    <li>0.0, 0.0</li>\n" +
                    "                    <li>0.0, 0.8</li>\n" +
                    "                    <li>-0.4, 0.8</li>\n" +
                    "                    <li>-0.4, 2.0</li>\n" +
                    "                    <li>0.4, 2.0</li>\n" +
                    "                    <li>0.4, 0.8</li>\n" +
                    "                    <li>0.0, 0.8</li>\n" +
                    "                    <li>0.0, 0.0</li>\n" +
                    "                </Points>\n" +
                    "            </CollisionDefinition>\n" +
                    "        </WallShapeCollisionProvider>"),
            };
    }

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
        /// This is the value written as "format" at the top of every material file.
        /// </summary>
        public const int Format = 1;

        public static string Write(string sourceGlb, string assetsDir, string relBase,
            string modId, List<string> warnings)
        {
            Godot.Node root = null;
            try
            {
                root = LoadStrict(sourceGlb);
                // If the import fails or no material is found, null is returned without a warning
                // and nothing is written.
                if (root == null) return null;

                var material = FirstSurfaceMaterial(root);
                if (material == null) return null;

                // Each entry is a finished "key": value pair. The loop below joins them with
                // commas and leaves none after the last.
                var fields = new List<string> { $"\"format\": {Format}" };

                var color = material.AlbedoColor;
                fields.Add($"\"albedo_color\": [{F(color.R)}, {F(color.G)}, {F(color.B)}, {F(color.A)}]");
                fields.Add($"\"roughness\": {F(material.Roughness)}");
                fields.Add($"\"metallic\": {F(material.Metallic)}");

                string albedo = WriteMap(material.AlbedoTexture, assetsDir, relBase + "_albedo",
                    modId, normalMap: false, warnings);
                if (albedo != null) fields.Add($"\"albedo\": \"{albedo}\"");

                // The normal map is written only when normals are enabled and a texture exists.
                // normal_scale is written only when the map itself was written.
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

                // Emission carries RGB only, without alpha.
                if (material.EmissionEnabled)
                {
                    var e = material.Emission;
                    fields.Add($"\"emission\": [{F(e.R)}, {F(e.G)}, {F(e.B)}]");
                    fields.Add($"\"emission_energy\": {F(material.EmissionEnergyMultiplier)}");
                }

                string outPath = Path.Combine(assetsDir, relBase + Extension);
                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                var sb = new StringBuilder("{\n");
                for (int i = 0; i < fields.Count; i++)
                    sb.Append("  ").Append(fields[i]).Append(i < fields.Count - 1 ? ",\n" : "\n");
                sb.Append("}\n");
                File.WriteAllText(outPath, sb.ToString());
                // The id uses forward slashes whatever the platform separator is, and it does not
                // include the .ashmat extension.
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
                // The generated scene is never added to a tree, so it is freed here on every path,
                // including early returns and exceptions.
                root?.QueueFree();
            }
        }

        private static string WriteMap(Godot.Texture2D texture, string assetsDir, string relBase,
            string modId, bool normalMap, List<string> warnings)
        {
            if (texture == null) return null;
            var image = texture.GetImage();
            if (image == null) return null;
            // relBase already ends in _albedo or _normal, so the two maps of one material never
            // write to the same file.
            string error = AshTex.Write(image, Path.Combine(assetsDir, relBase + ".ashtex"),
                mipmaps: true, normalMap: normalMap);
            if (error != null)
            {
                warnings?.Add($"a texture map for '{relBase}' could not be compressed ({error}) — " +
                              $"the material ships without it");
                return null;
            }
            // The returned reference has a .png extension even though the file written is .ashtex.
            return $"res://{modId}/{relBase.Replace('\\', '/')}.png";
        }

        /// <summary>
        /// Loads a glTF through Godot's <c>GLTFDocument</c> and returns the generated scene, or
        /// null when the glTF classes are missing or the import reports an error.
        /// </summary>
        private static Godot.Node LoadStrict(string glbPath)
        {
            // Without the glTF classes there is nothing to import with, so null is returned. Write
            // treats that as nothing to ship.
            if (!Godot.ClassDB.ClassExists("GLTFDocument") || !Godot.ClassDB.ClassExists("GLTFState"))
                return null;
            var document = (Godot.GodotObject)Godot.ClassDB.Instantiate("GLTFDocument");
            var state = (Godot.GodotObject)Godot.ClassDB.Instantiate("GLTFState");
            // Any nonzero result from append_from_file counts as failure.
            var error = (long)document.Call("append_from_file", glbPath, state);
            if (error != 0) return null;
            return document.Call("generate_scene", state).As<Godot.Node>();
        }

        /// <summary>
        /// This searches depth-first in child order and returns the first surface that has a
        /// BaseMaterial3D. Other material types are skipped.
        /// </summary>
        private static Godot.BaseMaterial3D FirstSurfaceMaterial(Godot.Node node)
        {
            if (node is Godot.MeshInstance3D mi && mi.Mesh != null)
            {
                for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                {
                    // A per-instance override takes priority over the material stored on the mesh
                    // surface.
                    var material = mi.GetSurfaceOverrideMaterial(i) ?? mi.Mesh.SurfaceGetMaterial(i);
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
        /// This uses the invariant culture so the decimal point is always '.' in the JSON. It keeps
        /// at most four decimals and drops trailing zeros, so 0.5f is written as 0.5 and 1f as 1.
        /// </summary>
        private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }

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
