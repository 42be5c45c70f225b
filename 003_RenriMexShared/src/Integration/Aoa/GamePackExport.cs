using System.Collections.Generic;
using System.IO;
using Godot;

namespace RenriMex.Shared.Integration.Aoa;

/// <summary>
/// Pulls loose game files out of <c>aoa.pck</c> by asking the engine to load
/// them from the mounted pack and writing them out as ordinary files.
///
/// Nothing is written to the game's install. The pack is only read from its
/// path, and every output goes under the directory the caller names.
/// </summary>
public static class GamePackExport
{
    /// <summary>
    /// Per process: once a pack is mounted it stays mounted, so later calls report success without
    /// looking at the path they are given.
    /// </summary>
    static bool _mounted;

    /// <summary>Mount the game's pack as a resource pack, once.</summary>
    public static bool Mount(string packPath, out string error)
    {
        error = "";
        if (_mounted) return true;
        if (!File.Exists(packPath)) { error = $"no game data at '{packPath}'"; return false; }
        // The flag is set only after a successful load, so a failed mount can be retried by a
        // later call.
        if (!ProjectSettings.LoadResourcePack(packPath)) { error = $"'{packPath}' is not a readable Godot pack"; return false; }
        _mounted = true;
        return true;
    }

    /// <summary>
    /// Export everything an asset carries into <paramref name="outDir"/>.
    ///
    /// Failures are <i>collected rather than thrown</i>, because a card usually
    /// has a mesh, a material and textures and a single bad one should not
    /// forfeit the others.
    /// </summary>
    public static ExportOutcome Export(GameAsset asset, string outDir)
    {
        var outcome = new ExportOutcome();
        Directory.CreateDirectory(outDir);
        // Every output for the asset shares this stem. For example, "sword/iron" becomes
        // "sword_iron", giving "sword_iron.glb" and "sword_iron_icon.png".
        string stem = Sanitise(asset.DecName);

        // Each part is optional. A null or empty path means the asset has no such part, and
        // nothing is recorded as skipped for it.
        if (!string.IsNullOrEmpty(asset.MeshPath))
            ExportMesh(asset.MeshPath, Path.Combine(outDir, stem + ".glb"), outcome);

        if (!string.IsNullOrEmpty(asset.MaterialPath))
            ExportMaterialTextures(asset.MaterialPath, outDir, stem, outcome);

        if (!string.IsNullOrEmpty(asset.IconPath))
            ExportTexture(asset.IconPath, Path.Combine(outDir, stem + "_icon.png"), outcome);

        if (!string.IsNullOrEmpty(asset.TexturePath))
            ExportTexture(asset.TexturePath, Path.Combine(outDir, stem + "_texture.png"), outcome);

        // The origin record goes only into folders that actually received a file, so a run where
        // everything was skipped leaves no record behind.
        if (outcome.Written.Count > 0) WriteOrigin(outDir, asset);
        return outcome;
    }

    /// <summary>
    /// Load the mesh from the pack as a scene and write it back out as a
    /// binary glTF file.
    /// </summary>
    static void ExportMesh(string decPath, string outPath, ExportOutcome outcome)
    {
        string res = "res://" + decPath.TrimStart('/') + ".glb";
        if (!ResourceLoader.Exists(res))
        {
            outcome.Skipped.Add($"mesh not in the pack: {decPath}");
            return;
        }
        // Reuse lets items that share a mesh take the already loaded resource instead of reading
        // it again.
        var scene = ResourceLoader.Load<PackedScene>(res, null, ResourceLoader.CacheMode.Reuse);
        if (scene is null) { outcome.Skipped.Add($"mesh would not load: {decPath}"); return; }

        // The instance is a new node tree outside any scene tree. It has to be freed by hand, and
        // the finally does that on every path from here on.
        var root = scene.Instantiate();
        if (root is null) { outcome.Skipped.Add($"mesh would not instantiate: {decPath}"); return; }
        try
        {
            var doc = new GltfDocument();
            var state = new GltfState();
            if (doc.AppendFromScene(root, state) != Error.Ok)
            { outcome.Skipped.Add($"mesh could not be read: {decPath}"); return; }
            if (doc.WriteToFilesystem(state, outPath) != Error.Ok)
            { outcome.Skipped.Add($"mesh could not be written: {Path.GetFileName(outPath)}"); return; }
            outcome.Written.Add(outPath);
        }
        finally { root.Free(); }
    }

    /// <summary>
    /// Pull the texture maps out of the game's material.
    ///
    /// The material already names what each map is <i>for</i>, so this copies
    /// that across rather than guessing from file names.
    /// </summary>
    static void ExportMaterialTextures(string decPath, string outDir, string stem, ExportOutcome outcome)
    {
        string res = "res://" + decPath.TrimStart('/') + ".tres";
        if (!ResourceLoader.Exists(res))
        { outcome.Skipped.Add($"material not in the pack: {decPath}"); return; }

        // The as cast turns any material that is not a BaseMaterial3D into null instead of
        // throwing, and that case is reported as skipped.
        var mat = ResourceLoader.Load(res, "", ResourceLoader.CacheMode.Reuse) as BaseMaterial3D;
        if (mat is null)
        { outcome.Skipped.Add($"material is not a standard material: {decPath}"); return; }

        // The suffix names the file and labels skip messages. A stem "crate" gives
        // "crate_albedo.png" … "crate_ao.png".
        var maps = new (BaseMaterial3D.TextureParam Param, string Suffix)[]
        {
            (BaseMaterial3D.TextureParam.Albedo,    "albedo"),
            (BaseMaterial3D.TextureParam.Normal,    "normal"),
            (BaseMaterial3D.TextureParam.Roughness, "roughness"),
            (BaseMaterial3D.TextureParam.Metallic,  "metallic"),
            (BaseMaterial3D.TextureParam.Emission,  "emission"),
            (BaseMaterial3D.TextureParam.AmbientOcclusion, "ao"),
        };

        foreach (var (param, suffix) in maps)
        {
            var tex = mat.GetTexture(param);
            // An empty slot is normal for a material and is not reported as skipped.
            if (tex is null) continue;
            // GetImage may yield null, and SaveImage reports that case instead of failing.
            SaveImage(tex.GetImage(), Path.Combine(outDir, $"{stem}_{suffix}.png"), suffix, outcome);
        }
    }

    /// <summary>
    /// Export a loose texture file — an icon, or the game's own <c>_texture.png</c>.
    /// </summary>
    static void ExportTexture(string decPath, string outPath, ExportOutcome outcome)
    {
        string res = "res://" + decPath.TrimStart('/') + ".png";
        if (!ResourceLoader.Exists(res))
        { outcome.Skipped.Add($"texture not in the pack: {decPath}"); return; }

        var tex = ResourceLoader.Load<Texture2D>(res, null, ResourceLoader.CacheMode.Reuse);
        if (tex is null) { outcome.Skipped.Add($"texture would not load: {decPath}"); return; }
        SaveImage(tex.GetImage(), outPath, Path.GetFileName(outPath), outcome);
    }

    /// <summary>
    /// The label appears only in skip messages. Callers pass the map suffix or the output file
    /// name.
    /// </summary>
    static void SaveImage(Image img, string outPath, string label, ExportOutcome outcome)
    {
        if (img is null) { outcome.Skipped.Add($"{label}: no image data"); return; }

        // PNG has no GPU-compressed representation, so a compressed image is
        // decompressed before it is saved.
        if (img.IsCompressed())
        {
            var err = img.Decompress();
            if (err != Error.Ok) { outcome.Skipped.Add($"{label}: cannot decode ({err})"); return; }
        }
        if (img.SavePng(outPath) != Error.Ok)
        { outcome.Skipped.Add($"{label}: could not be written"); return; }
        // Only files that were really saved land in Written, and that list decides whether an
        // origin record is made.
        outcome.Written.Add(outPath);
    }

    static void WriteOrigin(string outDir, GameAsset asset)
    {
        string path = Path.Combine(outDir, ".renrimex-origin.json");
        // An existing record is never replaced, so it keeps naming the first asset exported into
        // this folder.
        if (File.Exists(path)) return;

        // Belongs to the game's developer, not to whoever publishes the result.
        // Recorded so this output is not mistaken for something cleanly
        // redistributable.
        var record = new OriginRecord
        {
            Pack        = "Ascent of Ashes (game data)",
            License     = "proprietary",
            Attribution = "Ascent of Ashes",
            Notes       = $"Extracted from {"aoa.pck"} by the RenriMex Mod Kit. " +
                          $"First entry: {asset.DecType}/{asset.DecName}. " +
                          "The game developer's asset — see the licence policy before redistributing.",
        };
        // A failure here does not fail the export. The files already written stay counted.
        try
        {
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(record,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Path names can carry characters a file name cannot; the outputs are
    /// workspace files, so keep them single and portable.
    /// </summary>
    static string Sanitise(string name)
    {
        // Each invalid character is replaced one for one, so the length is unchanged. Only an
        // empty name needs the fallback.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // An empty name would give bare outputs like ".glb". The fallback gives "asset.glb"
        // instead.
        return name.Length > 0 ? name : "asset";
    }
}

/// <summary>
/// The job handed to the extracting process, as a file. It carries no engine
/// types, so both sides can read it.
/// </summary>
public sealed class GamePackJob
{
    /// <summary>
    /// Used both ways. The JSON names come from the attributes, so both processes agree on them.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Where the game lives — the only place the pack is ever read from.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("packPath")]
    public string PackPath { get; set; } = "";

    /// <summary>Where the files go.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("outDir")]
    public string OutDir { get; set; } = "";

    /// <summary>
    /// Items are exported in list order, each one independently of the others.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("items")]
    public List<GamePackJobItem> Items { get; set; } = new();

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Malformed JSON yields null instead of an exception, so the worker can still report it in its
    /// result file.
    /// </summary>
    public static GamePackJob? FromJson(string json)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<GamePackJob>(json, Options); }
        catch { return null; }
    }
}

public sealed class GamePackJobItem
{
    [System.Text.Json.Serialization.JsonPropertyName("decType")]  public string DecType  { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("decName")]  public string DecName  { get; set; } = "";
    /// <summary>
    /// Null or empty means the asset lacks that part, and export passes over it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("meshPath")] public string? MeshPath { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("materialPath")] public string? MaterialPath { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("iconPath")]    public string? IconPath    { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("texturePath")] public string? TexturePath { get; set; }

    /// <summary>
    /// Field-for-field copy in both directions. A property added to GameAsset must be added here
    /// too, or it never reaches the worker.
    /// </summary>
    public static GamePackJobItem From(GameAsset a) => new()
    {
        DecType = a.DecType, DecName = a.DecName, MeshPath = a.MeshPath,
        MaterialPath = a.MaterialPath, IconPath = a.IconPath, TexturePath = a.TexturePath,
    };

    public GameAsset ToAsset() => new()
    {
        DecType = DecType, DecName = DecName, MeshPath = MeshPath,
        MaterialPath = MaterialPath, IconPath = IconPath, TexturePath = TexturePath,
    };
}

/// <summary>The extracting run's answer: what was written, and anything it couldn't do.</summary>
public sealed class GamePackResult
{
    /// <summary>The command-line switch the job file path follows.</summary>
    public const string JobFlag = "--renrimex-gamepack-job";

    /// <summary>Prefix of the stdout lines that report progress.</summary>
    public const string ProgressPrefix = "GAMEPACK-PROGRESS ";

    /// <summary>Whether the run produced anything at all.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>
    /// Full paths of every file produced, across all items.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("written")]
    public List<string> Written { get; set; } = new();

    /// <summary>
    /// One reason per part that failed. These entries alone do not make Ok false.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("skipped")]
    public List<string> Skipped { get; set; } = new();

    /// <summary>Why, when <see cref="Ok"/> is false.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("error")] public string Error { get; set; } = "";

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this,
        new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    public static GamePackResult? FromJson(string json)
    {
        // Default options are enough here, because names are matched through the attributes.
        try { return System.Text.Json.JsonSerializer.Deserialize<GamePackResult>(json); }
        catch { return null; }
    }

    /// <summary>Where the result for a given job file is written.</summary>
    public static string ResultPathFor(string jobPath) => jobPath + ".result.json";
}
