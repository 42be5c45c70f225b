using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using RenriMex.ModLoader;
using Godot;

namespace RenriMex.AssetBridge;

/// <summary>
/// A resource loader that serves mod assets to the game's own loads: textures, materials, effects,
/// animation clips, sounds and glTF models, resolved to the mod's files, with obvious placeholders for
/// files that are missing. It only claims the paths the owner callback accepts; everything else is left
/// to the game's own loaders. Every decision is reported through the log callback.
/// </summary>
public partial class AssetBridgeLoader : ResourceFormatLoader
{
    private static readonly string[] Extensions = { "png", "tres", "tscn", "gltf", "glb", "wav", "ogg" };

    private static readonly Color SynthAlbedo = new Color(0.37f, 0.53f, 0.71f, 1f);
    private static readonly Color Magenta = new Color(1f, 0f, 1f, 1f);

    private readonly Func<string, bool> _owns;
    private readonly Func<string, bool> _exists;
    private readonly Func<string, string?> _resolve;
    private readonly string _synth, _placeholderSentinel;
    private readonly Action<string>? _log;
    private readonly Action<string, string>? _served;
    private readonly bool _describeScenes;

    // Built once per loader, then only ever served.
    private readonly ImageTexture? _phTexture;
    private readonly AudioStreamWav _phAudio;
    private readonly PackedScene? _phScene;
    // A soft white dot, for effect emitters that name no texture.
    private readonly Texture2D? _softDot;

    // Shaders built on first use and reused; kept as instance state so they survive a script reload.
    private Shader? _edgeHullShader;
    private Shader? _outerOnlyShader;
    private Shader? _outerOnlyFrom;

    /// <param name="owns">True when a path is one this loader serves. Everything else is the game's.</param>
    /// <param name="exists">True when the file behind a served path is actually there.</param>
    /// <param name="resolve">Maps a served path to its file, the placeholder sentinel or the synthesised-material sentinel; null when nothing serves it.</param>
    /// <param name="synth">The value of <paramref name="resolve"/> meaning "build a plain material in memory".</param>
    /// <param name="placeholderSentinel">The value of <paramref name="resolve"/> for a missing file: a magenta texture, a tone or a magenta scene is served instead.</param>
    /// <param name="log">One line per decision.</param>
    /// <param name="served">Told every path that was served and what served it.</param>
    /// <param name="describeScenes">Log the node/mesh/material inventory of every scene served.</param>
    internal AssetBridgeLoader(Func<string, bool> owns, Func<string, bool> exists,
        Func<string, string?> resolve, string synth, string placeholderSentinel, Action<string>? log,
        Action<string, string>? served, bool describeScenes)
    {
        _placeholderSentinel = placeholderSentinel;
        _owns = owns;
        _exists = exists;
        _resolve = resolve;
        _synth = synth;
        _log = log;
        _served = served;
        _describeScenes = describeScenes;
        _phTexture = BuildPlaceholderTexture();
        _phAudio = BuildPlaceholderAudio();
        _phScene = BuildPlaceholderScene();
        _softDot = BuildSoftDot();
        if (_describeScenes && _phScene != null) Describe("<placeholder scene>", _phScene);
        else if (_phScene == null) _log?.Invoke("[assets] !! the placeholder scene failed to pack");
    }

    public override string[] _GetRecognizedExtensions() => Extensions;

    /// <summary>
    /// Every type is accepted here; whether a path is handled is decided by the owner callback in
    /// _RecognizePath and _Load.
    /// </summary>
    public override bool _HandlesType(StringName type) => true;

    public override bool _RecognizePath(string path, StringName type)
    {
        // A throwing callback counts as "not ours", so an error in the owner test hands the path
        // back to the engine instead of failing the load.
        try { return _owns != null && _owns(path); }
        catch { return false; }
    }

    public override bool _Exists(string path)
    {
        try { return _owns != null && _owns(path) && _exists != null && _exists(path); }
        catch { return false; }
    }

    public override string _GetResourceType(string path)
    {
        // The type per extension: ImageTexture for .png, a material for .tres, AudioStream for sounds,
        // PackedScene for everything else.
        try
        {
            // An empty type string tells the engine this loader has nothing for the path.
            if (_owns == null || !_owns(path)) return "";
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return "ImageTexture";
            // A .tres served from a mod material using the plant shader is a ShaderMaterial; any other
            // .tres is a StandardMaterial3D.
            if (path.EndsWith(".tres", StringComparison.OrdinalIgnoreCase))
                return _exists != null && _exists(path) && _resolve(path) is { } file
                    && file.EndsWith(".ashmat", StringComparison.OrdinalIgnoreCase)
                    && AshMat.ShaderOfFile(file) == "plant"
                    ? "ShaderMaterial" : "StandardMaterial3D";
            if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)) return "AudioStream";
            // Anything that reaches this line is .tscn, .gltf or .glb, and all three are served as
            // scenes: models from LoadScene, and effects and clips packed as scenes by LoadEffect
            // and LoadAnimation.
            return "PackedScene"; // .tscn, .gltf, .glb
        }
        catch { return ""; }
    }

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        try
        {
            // Only paths the owner callback accepts are handled here; any other path reports
            // not-found so the engine tries its other loaders.
            if (_owns == null || !_owns(path)) return (Variant)(int)Error.FileNotFound;
            var disk = _resolve(path);
            if (disk == null) return (Variant)(int)Error.FileNotFound;
            // The sentinels are compared by ordinal equality against the resolved value, so a real
            // file whose path happened to equal a sentinel would be treated as that sentinel.
            if (string.Equals(disk, _placeholderSentinel, StringComparison.Ordinal))
            {
                // Which placeholder is served depends on the requested path's extension: .png gets
                // the checker texture, .ogg and .wav the tone, and every other extension the
                // magenta scene, including .tres, which then gets a scene where a material was
                // expected.
                Variant ph = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? _phTexture
                    : (path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
                       || path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        ? (Variant)_phAudio
                        : _phScene;
                _served?.Invoke(path, "<placeholder>");
                return ph;
            }
            if (string.Equals(disk, _synth, StringComparison.Ordinal))
            {
                _served?.Invoke(path, "<synthesised in memory>");
                // A fresh material is built on every call, so no two loads of a synthesised path
                // share an instance.
                return new StandardMaterial3D { AlbedoColor = SynthAlbedo };
            }
            Variant vfx;
            if (disk.EndsWith(".ashmat", StringComparison.OrdinalIgnoreCase)) vfx = LoadMaterial(disk);
            else if (disk.EndsWith(".ashvfx", StringComparison.OrdinalIgnoreCase)) vfx = LoadEffect(disk);
            else if (disk.EndsWith(".ashanim", StringComparison.OrdinalIgnoreCase)) vfx = LoadAnimation(disk);
            else if (disk.EndsWith(".ashtex", StringComparison.OrdinalIgnoreCase)) vfx = LoadPrecompressed(disk);
            else if (disk.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) vfx = LoadPng(disk);
            else if (disk.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) vfx = (Variant)AudioStreamWav.LoadFromFile(disk);
            else if (disk.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)) vfx = (Variant)AudioStreamOggVorbis.LoadFromFile(disk);
            else if (disk.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)
                     || disk.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) vfx = LoadScene(disk, path);
            else
            {
                _log?.Invoke($"[assets] resolved '{path}' to '{disk}', which has no loader here");
                return (Variant)(int)Error.FileUnrecognized;
            }
            // The loaders return an error code as an int on failure.
            if (vfx.VariantType == Variant.Type.Int) return vfx;
            _served?.Invoke(path, disk);
            return vfx;
        }
        catch (Exception e)
        {
            _log?.Invoke($"[assets] loading '{path}' threw {e.GetType().Name}: {e.Message}");
            return (Variant)(int)Error.Failed;
        }
    }

    // A picture the mod has already compressed and mipped (.ashtex), optionally deflated.
    private Variant LoadPrecompressed(string disk)
    {
        var file = File.ReadAllBytes(disk);
        // TryParse receives the length separately from the array.
        if (!AshTexFormat.TryParse(file.Length >= 20 ? file : (byte[])file.Clone(),
                file.Length, out var head, out var why))
        {
            _log?.Invoke("[assets] '" + disk + "' is not a texture this loader can read: " + why);
            return (Variant)(int)Error.FileCorrupt;
        }
        byte[] payload;
        if (head.Deflated)
        {
            try
            {
                // The declared inflated size is only an initial capacity, and the stream still
                // grows past it; the length check below is what enforces the header's size. A
                // declared size above int.MaxValue overflows the cast.
                using var output = new MemoryStream((int)head.InflatedSize);
                // The compressed data starts right after the header and runs to the end of the
                // file.
                using (var input = new MemoryStream(file, head.HeaderSize, file.Length - head.HeaderSize))
                using (var z = new ZLibStream(input, CompressionMode.Decompress))
                    z.CopyTo(output);
                payload = output.ToArray();
            }
            catch (Exception e)
            {
                _log?.Invoke($"[assets] '{disk}' would not decompress ({e.GetType().Name}: {e.Message})");
                return (Variant)(int)Error.FileCorrupt;
            }
            // A short or long inflation means the mip chain would not fit the declared size and
            // mip count, so it is refused before Image.CreateFromData sees it.
            if (payload.Length != head.InflatedSize)
            {
                _log?.Invoke($"[assets] '{disk}' inflated to {payload.Length} bytes, not the {head.InflatedSize} its header declares");
                return (Variant)(int)Error.FileCorrupt;
            }
        }
        else
        {
            payload = new byte[file.Length - head.HeaderSize];
            Array.Copy(file, head.HeaderSize, payload, 0, payload.Length);
        }
        // The payload is always taken as BPTC RGBA with the header's mip flag; no other compressed
        // format is read from this container.
        var image = Image.CreateFromData(head.Width, head.Height, head.Mipmaps, Image.Format.BptcRgba, payload);
        return ImageTexture.CreateFromImage(image);
    }

    private Variant LoadMaterial(string disk)
    {
        var mat = new StandardMaterial3D();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(disk));
            var root = doc.RootElement;
            var format = GetInt(root, "format", 1);
            if (format != 1)
            {
                _log?.Invoke(
                    $"[assets] '{disk}' declares format {format}, and this loader reads 1 - using the stand-in material instead");
                return new StandardMaterial3D { AlbedoColor = SynthAlbedo };
            }

            // The shading model: 'plant' uses the game's own plant material, 'pbr' is physically based,
            // anything else is toon-shaded.
            var shader = AshMat.ShaderOf(root, out var shaderErr);
            if (shader == null)
            {
                _log?.Invoke($"[assets] '{disk}': {shaderErr} - using the stand-in material instead");
                return new StandardMaterial3D { AlbedoColor = SynthAlbedo };
            }
            float alphaCut;
            // The plant shader returns a duplicate of the game's crop material. Only when that
            // material is not a shader material does the code fall through and build a standard
            // material.
            if (shader == "plant")
            {
                var shared = LoadPlantMaterial(root, disk);
                if (shared != null) return shared;
            }
            mat.AlbedoColor = GetColor(root, "albedo_color", Colors.White);
            // A plant that fell back to a standard material still cuts out at the crop material's threshold.
            alphaCut = GetFloat(root, "alpha_scissor",
                shader == "plant" ? PlantScissor : -1f);
            if (alphaCut >= 0f)
            {
                mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                mat.AlphaScissorThreshold = alphaCut;
            }
            // An unknown transparency name is logged and builds solid.
            var transparency = AshMat.TransparencyOf(root, out var transparencyErr);
            if (transparency == null)
                _log?.Invoke($"[assets] '{disk}': {transparencyErr} - built solid");
            else if (transparency == "alpha")
            {
                mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                // Alpha-blended materials write stencil reference 0, probably so they don't keep a
                // stencil mark set elsewhere; an "edges" outline below overwrites these stencil
                // settings with reference 128.
                mat.StencilMode = BaseMaterial3D.StencilModeEnum.Custom;
                mat.StencilFlags = (int)BaseMaterial3D.StencilFlagsEnum.Write;
                mat.StencilCompare = BaseMaterial3D.StencilCompareEnum.Always;
                mat.StencilReference = 0;
            }
            else if (transparency == "hash")
                mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaHash;
            // Transparency set above replaced the scissor mode, so a scissor value only holds when
            // the material stays opaque; the log says so rather than silently dropping it.
            if (alphaCut >= 0f && transparency != null && transparency != "opaque")
                _log?.Invoke($"[assets] '{disk}': alpha_scissor is ignored under transparency '{transparency}'");
            if (shader == "pbr")
            {
                mat.Roughness = GetFloat(root, "roughness", 1f);
                mat.Metallic = GetFloat(root, "metallic", 0f);
            }
            else
            {
                // Toon shading: toon diffuse, no specular.
                mat.DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon;
                mat.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
                // Roughness and metallic are forced to zero for toon shading, so any values in the
                // file are ignored unless the shader is "pbr".
                mat.Roughness = 0f;
                mat.Metallic = 0f;
            }
            // The outline, unless the mod turns it off; never for plant materials.
            if (shader != "plant" && GetBool(root, "outline", true))
            {
                switch (OutlineStyle(root, disk))
                {
                    case "edges":
                        mat.StencilMode = BaseMaterial3D.StencilModeEnum.Custom;
                        mat.StencilFlags = (int)BaseMaterial3D.StencilFlagsEnum.Write;
                        mat.StencilCompare = BaseMaterial3D.StencilCompareEnum.Always;
                        // Stencil reference 128 marks this material's pixels for the screen-space
                        // edge pass that EdgeOutline sets up, while EdgeHull draws the hull.
                        mat.StencilReference = 128;
                        mat.NextPass = EdgeHull(root);
                        EdgeOutline.Ensure(_log);
                        break;
                    default:
                        mat.NextPass = Outline(root, disk);
                        break;
                }
            }
            // The maps: an absent one is left off; one that names nothing served is logged and left off.
            var albedo = Texture(root, "albedo", disk);
            if (albedo != null) mat.AlbedoTexture = albedo;
            var normal = Texture(root, "normal", disk);
            if (normal != null)
            {
                mat.NormalEnabled = true;
                mat.NormalTexture = normal;
                mat.NormalScale = GetFloat(root, "normal_scale", 1f);
            }
            var rough = Texture(root, "roughness_texture", disk);
            if (rough != null) mat.RoughnessTexture = rough;
            var metal = Texture(root, "metallic_texture", disk);
            if (metal != null) mat.MetallicTexture = metal;
            var glow = Texture(root, "emission_texture", disk);
            // With an emission texture the emission defaults to white at energy 1, without one to none.
            var emit = GetColor(root, "emission", glow != null ? Colors.White : new Color(0f, 0f, 0f, 1f));
            // An energy of zero or less leaves emission disabled, even when a colour is given.
            var glowEnergy = GetFloat(root, "emission_energy", glow != null ? 1f : 0f);
            if (glowEnergy > 0f)
            {
                mat.EmissionEnabled = true;
                mat.Emission = emit;
                mat.EmissionEnergyMultiplier = glowEnergy;
                if (glow != null)
                {
                    mat.EmissionTexture = glow;
                    mat.EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply;
                }
            }
            return mat;
        }
        catch (Exception e)
        {
            _log?.Invoke($"[assets] '{disk}' is not a material this loader can read ({e.GetType().Name}: {e.Message}) — using the stand-in material instead");
            return new StandardMaterial3D { AlbedoColor = SynthAlbedo };
        }
    }

    /// <summary>A mod's animation clip (.ashanim), packed as a scene holding an AnimationPlayer with the clip
    /// in its default library, its tracks aimed at HumanRig/Skeleton3D by bone name. A file that cannot be
    /// read gives an empty one-second clip.</summary>
    private Variant LoadAnimation(string disk)
    {
        var name = Path.GetFileNameWithoutExtension(disk);
        var clip = AshAnim.ParseFile(disk, out var messages);
        foreach (var m in messages)
            _log?.Invoke("[assets] '" + disk + "': " + m + (clip == null ? " - the clip is left empty (the pawn holds still)" : ""));

        var anim = new Godot.Animation { ResourceName = name, Length = 1f };
        if (clip != null)
        {
            // A zero Fps would make the step infinite; this relies on AshAnim.ParseFile returning
            // only clips with a positive frame rate.
            var step = 1f / clip.Fps;
            anim.Length = clip.Seconds;
            anim.Step = step;

            var hips = anim.AddTrack(Godot.Animation.TrackType.Position3D);
            anim.TrackSetPath(hips, "HumanRig/Skeleton3D:DEF-Hips");
            // Hip positions are packed three floats per frame. Example: frame 2 reads indexes 6, 7
            // and 8.
            for (var f = 0; f < clip.Frames; f++)
                anim.PositionTrackInsertKey(hips, f * step,
                    new Godot.Vector3(clip.Hips[f * 3], clip.Hips[f * 3 + 1], clip.Hips[f * 3 + 2]));

            var boneCount = clip.Bones.Length;
            for (var b = 0; b < boneCount; b++)
            {
                var track = anim.AddTrack(Godot.Animation.TrackType.Rotation3D);
                anim.TrackSetPath(track, "HumanRig/Skeleton3D:" + clip.Bones[b]);
                for (var f = 0; f < clip.Frames; f++)
                {
                    // Rotations are frame-major, four floats per bone. Example: with 20 bones,
                    // frame 1 of bone 3 starts at (1*20+3)*4 = 92.
                    var o = (f * boneCount + b) * 4;
                    anim.RotationTrackInsertKey(track, f * step,
                        new Godot.Quaternion(clip.Rotations[o], clip.Rotations[o + 1], clip.Rotations[o + 2], clip.Rotations[o + 3]));
                }
            }
        }

        var root = new Godot.Node3D { Name = name };
        try
        {
            var library = new Godot.AnimationLibrary();
            library.AddAnimation(name, anim);
            var player = new Godot.AnimationPlayer { Name = "AnimationPlayer" };
            // The empty name makes this the default library, so the clip is addressed by its bare
            // name.
            player.AddAnimationLibrary("", library);
            root.AddChild(player);
            // Only nodes owned by the root are saved by PackedScene.Pack, so the player must be
            // owned before packing.
            player.Owner = root;

            var packed = new Godot.PackedScene();
            var error = packed.Pack(root);
            if (error != Error.Ok)
            {
                _log?.Invoke($"[assets] '{disk}' built but could not be packed: {error}");
                return (Variant)(int)error;
            }
            if (clip != null) _log?.Invoke(
                $"[assets] clip '{name}': {clip.Frames} frames at {clip.Fps:0.#} fps ({clip.Seconds:0.##} s), {clip.Bones.Length} bone(s)");
            return packed;
        }
        finally { root.Free(); }
    }

    /// <summary>A mod's effect (.ashvfx): a Node3D holding one GpuParticles3D per emitter, and an
    /// OmniLight3D with an optional flicker. A file that cannot be read gives an empty scene.</summary>
    private Variant LoadEffect(string disk)
    {
        var name = Path.GetFileName(disk);
        var fx = AshVfx.ParseFile(disk, out var messages);
        foreach (var m in messages)
            _log?.Invoke("[assets] '" + disk + "': " + m + (fx == null ? " - the effect is left out (an empty scene)" : ""));

        var root = new Godot.Node3D { Name = Path.GetFileNameWithoutExtension(disk) };
        try
        {
            int emitters = 0;
            if (fx != null)
            {
                foreach (var e in fx.Emitters)
                {
                    var gpu = BuildEmitter(e, disk);
                    root.AddChild(gpu);
                    // Without an owner, the emitter would be left out of the packed scene.
                    gpu.Owner = root;
                    emitters++;
                }
                if (fx.Light != null) AddLight(root, fx.Light);
            }

            var packed = new Godot.PackedScene();
            var error = packed.Pack(root);
            if (error != Error.Ok)
            {
                _log?.Invoke($"[assets] '{disk}' built but could not be packed: {error}");
                return (Variant)(int)error;
            }
            if (fx != null) _log?.Invoke(
                $"[assets] effect '{name}': {emitters} emitter(s), {fx.Particles} particle(s), " +
                (fx.Light != null ? fx.Light.Flicker > 0f ? "a flickering light" : "a light" : "no light"));
            if (_describeScenes) Describe(disk, packed);
            return packed;
        }
        finally { root.Free(); }
    }

    private GpuParticles3D BuildEmitter(AshVfx.Emitter e, string disk)
    {
        // The quad is sized to the larger of the start and end sizes, and the curve scales down
        // from there. The floor of 1e-3 keeps the divisions below from dividing by zero when both
        // sizes are 0.
        var scale = Math.Max(Math.Max(e.SizeStart, e.SizeEnd), 1e-3f);
        var speed = V3(e.Velocity);
        var speedMag = speed.Length();

        var process = new ParticleProcessMaterial
        {
            Direction = speedMag > 1e-5f ? speed / speedMag : Godot.Vector3.Up,
            InitialVelocityMin = speedMag * 0.8f,
            InitialVelocityMax = speedMag * 1.2f,
            Spread = e.Spread,
            Gravity = V3(e.Gravity),
            ScaleMin = 1f,
            ScaleMax = 1f,                 // the curve carries the size
        };
        var box = V3(e.Box);
        if (box.LengthSquared() > 0f)
        {
            process.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
            process.EmissionBoxExtents = box;
        }
        else process.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Point;

        // The size over a particle's life, relative to the quad, which carries the largest size.
        var sizeCurve = new Godot.Curve();
        sizeCurve.AddPoint(new Godot.Vector2(0f, e.SizeStart / scale), 0f, 0f,
            Godot.Curve.TangentMode.Free, Godot.Curve.TangentMode.Free);
        sizeCurve.AddPoint(new Godot.Vector2(1f, e.SizeEnd / scale), 0f, 0f,
            Godot.Curve.TangentMode.Free, Godot.Curve.TangentMode.Free);
        process.ScaleCurve = new Godot.CurveTexture { Curve = sizeCurve };

        // The colour over a particle's life, its stops spaced evenly.
        var gradient = new Godot.Gradient();
        // A gradient needs two stops to span a lifetime, so a single colour is doubled into a flat
        // ramp. An empty colour list is not handled here, and gives a ramp with no stops.
        var stops = e.Colors.Count == 1 ? new List<float[]> { e.Colors[0], e.Colors[0] } : e.Colors;
        var offsets = new float[stops.Count];
        var colours = new Godot.Color[stops.Count];
        for (var i = 0; i < stops.Count; i++)
        {
            // Example: four stops sit at offsets 0, 1/3, 2/3 and 1.
            offsets[i] = stops.Count == 1 ? 0f : (float)i / (stops.Count - 1);
            colours[i] = new Godot.Color(stops[i][0], stops[i][1], stops[i][2], stops[i][3]);
        }
        gradient.Offsets = offsets;
        gradient.Colors = colours;
        process.ColorRamp = new Godot.GradientTexture1D { Gradient = gradient };

        // A sprite sheet plays at its authored frame rate over the particle's life.
        var frames = e.Columns * e.Rows;
        if (frames > 1)
        {
            // Anim speed counts sheet cycles per lifetime. Example: 8 frames at 16 fps over a 2 s
            // life gives 16*2/8 = 4 loops. With no fps, the sheet plays once per life.
            var rate = e.Fps > 0f ? e.Fps * e.Lifetime / frames : 1f;
            process.AnimSpeedMin = rate;
            process.AnimSpeedMax = rate;
        }

        // Unlit, coloured by the ramp, receiving no shadows.
        var draw = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,                                   // the ramp's colour
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = e.Blend == "add" ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = e.Billboard ? BaseMaterial3D.BillboardModeEnum.Particles : BaseMaterial3D.BillboardModeEnum.Disabled,
            BillboardKeepScale = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,                 // a billboard's visibility is not its orientation
            ParticlesAnimHFrames = e.Columns,
            ParticlesAnimVFrames = e.Rows,
            ParticlesAnimLoop = true,
            DisableReceiveShadows = true,
        };
        // The texture the effect names, or the soft dot when it names none or nothing serves it.
        var texture = string.IsNullOrEmpty(e.Texture) ? null : TextureRef(e.Texture, "texture", disk);
        draw.AlbedoTexture = texture ?? _softDot;

        var gpu = new GpuParticles3D
        {
            Name = e.Name,
            Amount = e.Amount,
            Lifetime = e.Lifetime,
            Position = V3(e.Position),
            ProcessMaterial = process,
            DrawPass1 = new Godot.QuadMesh { Size = new Godot.Vector2(scale, scale), Material = draw },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Emitting = true,
        };
        // A box around the farthest a particle can travel in its lifetime.
        var half = speedMag * e.Lifetime + 0.5f * V3(e.Gravity).Length() * e.Lifetime * e.Lifetime
                   + box.Length() + scale;
        // The box is centred on the emitter and 2*half wide, so particles are not culled while
        // still on screen.
        gpu.VisibilityAabb = new Godot.Aabb(new Godot.Vector3(-half, -half, -half), new Godot.Vector3(2 * half, 2 * half, 2 * half));
        return gpu;
    }

    private static void AddLight(Godot.Node3D root, AshVfx.Light l)
    {
        var light = new Godot.OmniLight3D
        {
            Name = "Light",
            LightColor = new Godot.Color(l.Color[0], l.Color[1], l.Color[2]),
            LightEnergy = l.Energy,
            OmniRange = l.Range,
            Position = V3(l.Position),
            ShadowEnabled = false,
        };
        root.AddChild(light);
        light.Owner = root;
        if (l.Flicker <= 0f) return; // steady light

        // An irregular cycle of the energy around its authored value, looped by an autoplaying player.
        float[] dip = { 0f, 0.7f, -0.4f, 0.9f, -0.8f, 0.2f, -0.3f, 1.0f, -0.6f, 0.4f, -1f, 0.5f, 0f };
        var anim = new Godot.Animation { Length = 2.4f, LoopMode = Godot.Animation.LoopModeEnum.Linear };
        var track = anim.AddTrack(Godot.Animation.TrackType.Value);
        anim.TrackSetPath(track, "Light:light_energy");
        for (var i = 0; i < dip.Length; i++)
            anim.TrackInsertKey(track, i * 0.2f, l.Energy * (1f + l.Flicker * dip[i]));
        var library = new Godot.AnimationLibrary();
        library.AddAnimation("flicker", anim);
        var player = new Godot.AnimationPlayer { Name = "Flicker" };
        player.AddAnimationLibrary("", library);
        player.Autoplay = "flicker";
        root.AddChild(player);
        player.Owner = root;
    }

    private static Godot.Vector3 V3(float[] a) => new(a[0], a[1], a[2]);

    // A plant material is a duplicate of the game's crop material with the mod's values set on it.
    private const float PlantScissor = 0.1f; // the game's crop material (Textures/Plants/PotatoMat.tres)

    private Godot.ShaderMaterial? LoadPlantMaterial(JsonElement root, string disk)
    {
        if (ResourceLoader.Load("res://Textures/Plants/PotatoMat.tres", "", ResourceLoader.CacheMode.Reuse)
                is not Godot.ShaderMaterial source)
        {
            _log?.Invoke($"[assets] '{disk}' asks for the plant shader, and the game's crop material "
                + "(res://Textures/Plants/PotatoMat.tres) is not a shader material on this build - "
                + "building a standard material with a cut-out instead");
            return null;
        }
        // The copy is shallow, so textures and the shader stay shared with the game's own crop
        // material and only the parameters set here differ.
        var mat = (Godot.ShaderMaterial)source.Duplicate(false);
        if (Texture(root, "albedo", disk) is { } albedo)
            mat.SetShaderParameter("texture_albedo", albedo);
        // Only keys the mod actually gives are set, and every other parameter keeps the crop
        // material's value.
        if (root.TryGetProperty("albedo_color", out _))
            mat.SetShaderParameter("albedo", GetColor(root, "albedo_color", Colors.White));
        if (root.TryGetProperty("alpha_scissor", out _))
            mat.SetShaderParameter("alpha_scissor_threshold", GetFloat(root, "alpha_scissor", PlantScissor));
        if (root.TryGetProperty("sway_strength", out _))
        {
            // One strength for both sway axes.
            var sway = GetFloat(root, "sway_strength", 0.025f);
            mat.SetShaderParameter("sway_strength_x", sway);
            mat.SetShaderParameter("sway_strength_z", sway);
        }
        if (root.TryGetProperty("sway_speed", out _))
            mat.SetShaderParameter("sway_speed", GetFloat(root, "sway_speed", 1.5f));
        return mat;
    }

    /// <summary>A map the mod points at by path; null when the key is absent, and a logged refusal when
    /// it names a file nothing serves.</summary>
    private Texture2D? Texture(JsonElement root, string key, string owner)
    {
        if (!root.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.String) return null;
        return TextureRef(e.GetString()!, key, owner);
    }

    // One map's served file as a texture; null when the path names nothing really served (logged under
    // the owner's name). Shared with the effect emitters' textures.
    private Texture2D? TextureRef(string reference, string key, string owner)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var disk = _resolve(reference);
        // A reference to a missing or synthesised asset gives no map at all, rather than the
        // magenta checker or a material.
        if (disk == null || disk == _placeholderSentinel || disk == _synth)
        {
            _log?.Invoke(
                $"[assets] '{owner}' names {key} '{reference}', which nothing serves — that map " +
                "is left off the material");
            return null;
        }
        var loaded = disk.EndsWith(".ashtex", StringComparison.OrdinalIgnoreCase)
            ? LoadPrecompressed(disk) : LoadPng(disk);
        // A decode failure was already logged by the loader, so it just leaves the map off here.
        if (loaded.VariantType == Variant.Type.Int) return null;
        _served?.Invoke(reference, disk);
        return loaded.As<Texture2D>();
    }

    /// <summary>The game's own outline material; a copy of it when the mod sets a width or asks for the
    /// outer-only outline. Null, logged, when the game's outline material is not there.</summary>
    private Material? Outline(JsonElement root, string disk)
    {
        if (ResourceLoader.Load("res://Textures/CustomOutlineMat.tres", "", ResourceLoader.CacheMode.Reuse)
                is not Material game)
        {
            _log?.Invoke($"[assets] '{disk}': the game's outline material (res://Textures/CustomOutlineMat.tres) "
                + "is not there on this build - the material is built without an outline");
            return null;
        }
        var hasWidth = root.TryGetProperty("outline_width", out _);
        var outerOnly = GetBool(root, "outline_outer_only", false);
        // With neither a width nor outer-only, the game's own material instance is shared as is. A
        // non-shader outline material is also shared unchanged, because it has no parameters to
        // set.
        if ((!hasWidth && !outerOnly) || game is not ShaderMaterial shared) return game;
        var mat = (ShaderMaterial)shared.Duplicate(false);
        if (hasWidth)
            mat.SetShaderParameter("Width", GetFloat(root, "outline_width", 0.02f));
        if (outerOnly)
        {
            var shader = OuterOnlyShader(shared.Shader);
            if (shader != null) mat.Shader = shader;
            else _log?.Invoke("[assets] '" + disk + "': this game build's outline shader has no vertex function to change - it keeps the plain outline");
        }
        return mat;
    }

    /// <summary>The outline style the material names; "hull" when it names none or an unknown one.</summary>
    private string OutlineStyle(JsonElement root, string disk)
    {
        if (!root.TryGetProperty("outline_style", out var e)) return "hull";
        var style = e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // A non-string style becomes null, which is never in the list, so it is logged and falls
        // back to "hull".
        if (Array.IndexOf(AshMat.OutlineStyles, style) >= 0) return style!;
        _log?.Invoke($"[assets] '{disk}': outline_style '{e}' is not one of {string.Join(", ", AshMat.OutlineStyles)} - it gets the game's outline");
        return "hull";
    }

    // A back-face hull grown along the vertex tangent; solid black moves the hull off screen.
    private const string EdgeHullCode =
        "shader_type spatial;\n" +
        "render_mode blend_mix, depth_draw_opaque, depth_test_default, cull_front, diffuse_toon, specular_disabled, unshaded;\n" +
        "\n" +
        "uniform float Width = 0.02;\n" +
        "uniform vec4 Color : source_color = vec4(0.0, 0.0, 0.0, 1.0);\n" +
        "\n" +
        "void vertex() {\n" +
        "\t// solid black: the screen-space pass inks this piece, so the hull goes off screen (no fragments at all)\n" +
        "\tbool solid = Color.a >= 0.999 && max(Color.r, max(Color.g, Color.b)) <= 0.001;\n" +
        "\tvec3 grown = VERTEX + TANGENT * Width;\n" +
        "\tPOSITION = solid ? vec4(2.0, 2.0, 2.0, 1.0) : PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(grown, 1.0));\n" +
        "}\n" +
        "\n" +
        "void fragment() {\n" +
        "\tALBEDO = Color.rgb;\n" +
        "}\n";

    private Material EdgeHull(JsonElement root)
    {
        // One shader is shared by every edge material; only the per-material parameters differ.
        _edgeHullShader ??= new Shader { Code = EdgeHullCode };
        var mat = new ShaderMaterial { Shader = _edgeHullShader };
        mat.SetShaderParameter("Width", GetFloat(root, "outline_width", 0.02f));
        mat.SetShaderParameter("Color", new Color(0f, 0f, 0f, 1f));
        return mat;
    }

    /// <summary>A copy of the game's outline shader with its hull pushed back, or null when this build's
    /// shader cannot be edited that way (then the plain outline is kept).</summary>
    private Shader? OuterOnlyShader(Shader? game)
    {
        if (game == null) return null;
        // The cache is keyed on the source shader instance, so if the game's outline shader
        // changes, the pushed-back copy is rebuilt.
        if (_outerOnlyShader != null && _outerOnlyFrom == game) return _outerOnlyShader;
        var code = AshMat.OutlinePushedBack(game.Code, 0.15f);
        // A null here is not cached, so the edit is tried again on every material that asks for
        // it.
        if (code == null) return null;
        _outerOnlyFrom = game;
        return _outerOnlyShader = new Shader { Code = code };
    }

    private static bool GetBool(JsonElement root, string key, bool fallback)
        => root.TryGetProperty(key, out var e)
           ? e.ValueKind == JsonValueKind.True || (e.ValueKind != JsonValueKind.False && fallback)
           : fallback;

    private static int GetInt(JsonElement root, string key, int fallback)
        => root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)
            ? n : fallback;

    private static float GetFloat(JsonElement root, string key, float fallback)
        => root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out var n)
            ? n : fallback;

    private static Color GetColor(JsonElement root, string key, Color fallback)
    {
        if (!root.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Array) return fallback;
        var vals = new[] { fallback.R, fallback.G, fallback.B, fallback.A };
        int i = 0;
        // Missing or non-numeric entries keep the fallback's channel. Example: [1, 0.5] over white
        // gives (1, 0.5, 1, 1). Entries past the fourth are ignored.
        foreach (var c in e.EnumerateArray())
        {
            if (i >= 4) break;
            if (c.ValueKind == JsonValueKind.Number && c.TryGetSingle(out var n)) vals[i] = n;
            i++;
        }
        return new Color(vals[0], vals[1], vals[2], vals[3]);
    }

    private Variant LoadPng(string disk)
    {
        var image = new Godot.Image();
        var error = image.LoadPngFromBuffer(File.ReadAllBytes(disk));
        if (error != Error.Ok)
        {
            _log?.Invoke($"[assets] '{disk}' failed to decode as PNG: {error}");
            return (Variant)(int)error;
        }
        // Mipmaps, so a filtered texture samples properly at a distance.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private Variant LoadScene(string disk, string path)
    {
        // GLTFDocument reads .glb and .gltf alike.
        var doc = new Godot.GltfDocument();
        var state = new Godot.GltfState();
        var error = doc.AppendFromFile(disk, state);
        if (error != Error.Ok)
        {
            _log?.Invoke($"[assets] '{disk}' failed to parse as glTF: {error}");
            return (Variant)(int)error;
        }
        // The generated scene is packed below and freed afterwards.
        var root = doc.GenerateScene(state, 30f, false, true);
        try
        {
            // Tangents matter because the edge hull grows along TANGENT; without them that outline has
            // nothing to grow along.
            EnsureTangents(disk, root, FileCarriesTangents(state));
            ApplyPartMaterials(disk, path, root);
            var packed = new Godot.PackedScene();
            error = packed.Pack(root);
            if (error != Error.Ok)
            {
                _log?.Invoke($"[assets] '{disk}' parsed but could not be packed: {error}");
                return (Variant)(int)error;
            }
            if (_describeScenes) Describe(disk, packed);
            return packed;
        }
        finally { root?.Free(); }
    }

    /// <summary>
    /// Replaces a generated model's surface materials with the mod's own: a surface whose material name
    /// maps to a served .ashmat gets that material; any other surface keeps the material built from the file.
    /// </summary>
    private void ApplyPartMaterials(string disk, string path, Godot.Node root)
    {
        // Without a requested path there is no basis for mapping material names, so every surface
        // keeps its built material.
        if (string.IsNullOrEmpty(path)) return;
        int applied = 0;
        foreach (var mi in AllMeshInstances(root))
        {
            if (mi.Mesh is not Godot.ArrayMesh mesh) continue;
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                var named = mesh.SurfaceGetMaterial(surface)?.ResourceName;
                if (AshMat.PartMaterialPath(path, named) is not { } served) continue;
                if (_owns == null || !_owns(served)) continue;
                // Only .ashmat targets are applied. A placeholder or synthesised sentinel is
                // skipped, because it does not end in .ashmat.
                if (_resolve(served) is not { } road || !road.EndsWith(".ashmat", StringComparison.OrdinalIgnoreCase))
                    continue;           // a name nothing serves keeps the built material
                var material = LoadMaterial(road);
                if (material.Obj is Godot.Material mat)
                {
                    mesh.SurfaceSetMaterial(surface, mat);
                    _served?.Invoke(served, road);
                    applied++;
                }
            }
        }
        if (applied > 0) _log?.Invoke($"[assets] '{disk}': {applied} part material(s) from the mod's .ashmat files");
    }

    /// <summary>Whether every primitive in the glTF's JSON declares a TANGENT attribute. Read errors count
    /// as carrying tangents.</summary>
    private static bool FileCarriesTangents(Godot.GltfState state)
    {
        try
        {
            var json = state.Json;
            // With no JSON or no meshes, the file is taken to carry tangents, so nothing is
            // generated for it.
            if (json == null || !json.ContainsKey("meshes")) return true;
            foreach (Godot.Variant mesh in json["meshes"].AsGodotArray())
            {
                var dict = mesh.AsGodotDictionary();
                if (!dict.ContainsKey("primitives")) continue;
                foreach (Godot.Variant prim in dict["primitives"].AsGodotArray())
                {
                    var p = prim.AsGodotDictionary();
                    // A primitive without attributes cannot carry tangents.
                    if (!p.ContainsKey("attributes")) return false;
                    if (!p["attributes"].AsGodotDictionary().ContainsKey("TANGENT")) return false;
                }
            }
            return true;
        }
        catch (Exception) { return true; }
    }

    private static float[] Flat(Godot.Vector3[] a)
    {
        var f = new float[a.Length * 3];
        for (int i = 0; i < a.Length; i++) { f[3 * i] = a[i].X; f[3 * i + 1] = a[i].Y; f[3 * i + 2] = a[i].Z; }
        return f;
    }

    /// <summary>Pre order.</summary>
    private static System.Collections.Generic.IEnumerable<Godot.MeshInstance3D> AllMeshInstances(Godot.Node n)
    {
        if (n is Godot.MeshInstance3D m) yield return m;
        foreach (var c in n.GetChildren()) foreach (var inner in AllMeshInstances(c)) yield return inner;
    }

    // ------------- describe: an inventory of a served scene, diagnostic only -------------
    private sealed class Tally
    {
        public int Nodes, Meshes, Skinned, Skeletons, Bones, Surfaces, Shaded, AlbedoBound, NextPass, Tangents, Particles, Lights;
        public readonly List<string> Anims = new(), Detail = new();
    }

    private void Describe(string disk, Godot.PackedScene packed)
    {
        Godot.Node? root = null;
        try
        {
            // The scene is instantiated only to count its contents, and the instance is freed in
            // the finally block.
            root = packed.Instantiate();
            if (root == null) { _log?.Invoke("[assets] '" + disk + "' packed but instantiates to null"); return; }
            var t = new Tally();
            Walk(root, t);
            var name = Path.GetFileName(disk);
            _log?.Invoke($"[assets] scene '{name}': nodes={t.Nodes} meshes={t.Meshes} " +
                         $"skinnedMeshes={t.Skinned} skeletons={t.Skeletons} bones={t.Bones} " +
                         $"particles={t.Particles} lights={t.Lights} " +
                         $"animations=[{string.Join(", ", t.Anims)}]");
            _log?.Invoke($"[assets] scene '{name}' surfaces: {t.Surfaces} shaded={t.Shaded} " +
                         $"albedoBound={t.AlbedoBound} nextPass={t.NextPass} tangents={t.Tangents} " +
                         $"[{string.Join(" | ", t.Detail)}]");
        }
        catch (Exception e)
        {
            _log?.Invoke("[assets] could not describe '" + disk + "': " + e.GetType().Name);
        }
        finally
        {
            root?.Free();   // the instance was only ever inspected; the served resource is the PackedScene
        }
    }

    private static void Walk(Godot.Node n, Tally t)
    {
        t.Nodes++;
        if (n is Godot.Skeleton3D sk) { t.Skeletons++; t.Bones += sk.GetBoneCount(); }
        if (n is Godot.GpuParticles3D) t.Particles++;
        if (n is Godot.Light3D) t.Lights++;
        if (n is Godot.MeshInstance3D mi)
        {
            t.Meshes++;
            if (mi.Skin != null) t.Skinned++;
            TallySurfaces(mi, t);
        }
        if (n is Godot.AnimationPlayer ap)
            foreach (var name in ap.GetAnimationList())
            {
                var a = ap.GetAnimation(name);
                t.Anims.Add(a == null ? name + "=NULL" : $"{name} len={a.Length:0.###}s tracks={a.GetTrackCount()}");
            }
        foreach (var c in n.GetChildren()) Walk(c, t);
    }

    private static void TallySurfaces(Godot.MeshInstance3D mi, Tally t)
    {
        var mesh = mi.Mesh;
        if (mesh == null) return;
        int surfaces = mesh.GetSurfaceCount();
        for (int s = 0; s < surfaces; s++)
        {
            t.Surfaces++;
            if (mesh is Godot.ArrayMesh am
                && ((long)am.SurfaceGetFormat(s) & (long)Godot.Mesh.ArrayFormat.FormatTangent) != 0)
                t.Tangents++;
            // The material the surface draws with: the override, the surface override, then the mesh's own.
            string where; Godot.Material? mat;
            // The surface's material is looked for in the order the engine uses: the
            // whole-instance override, then the surface override, then the mesh's own.
            if ((mat = mi.MaterialOverride) != null) where = "override";
            else if ((mat = mi.GetSurfaceOverrideMaterial(s)) != null) where = "surfaceOverride";
            else if ((mat = mesh.SurfaceGetMaterial(s)) != null) where = "mesh";
            else where = "NONE";
            if (mat == null) { t.Detail.Add($"{mi.Name}[{s}] {where}"); continue; }
            t.Shaded++;
            if (mat.NextPass != null) t.NextPass++;
            string kind;
            if (mat is Godot.BaseMaterial3D std)
            {
                var tex = std.AlbedoTexture;
                kind = tex == null ? "albedo=NULL" : $"albedo={tex.GetWidth()}x{tex.GetHeight()}";
                if (tex != null) t.AlbedoBound++;
            }
            else if (mat is Godot.ShaderMaterial)
            {
                kind = "shaderMaterial";
            }
            else kind = "material=" + mat.GetType().Name;
            t.Detail.Add($"{mi.Name}[{s}] {where} {kind}{(mat.NextPass != null ? " +nextPass" : "")}");
        }
    }

    // A white dot whose alpha falls off smoothly from the centre, with mipmaps.
    private static Godot.Texture2D BuildSoftDot()
    {
        int n = 64;
        var img = Godot.Image.CreateEmpty(n, n, false, Godot.Image.Format.Rgba8);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // The pixel centres are mapped to -1..1, so the dot is symmetric with no
                // off-by-half bias.
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                float edge = Math.Max(0f, 1f - (float)Math.Sqrt(u * u + v * v));
                // Smoothstep of the radial falloff gives an alpha of 1 at the centre, 0 at and
                // beyond radius 1, and no hard ring.
                img.SetPixel(x, y, new Godot.Color(1f, 1f, 1f, edge * edge * (3f - 2f * edge)));
            }
        img.GenerateMipmaps();
        return Godot.ImageTexture.CreateFromImage(img);
    }

    /// <summary>A magenta and dark grey checker, served for a texture that is missing.</summary>
    private static ImageTexture BuildPlaceholderTexture()
    {
        var img = Godot.Image.CreateEmpty(64, 64, false, Godot.Image.Format.Rgb8);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                img.SetPixel(x, y, ((x / 8 + y / 8) % 2 == 0)
                    ? Magenta : new Godot.Color(0.1f, 0.1f, 0.1f, 1f));
        return Godot.ImageTexture.CreateFromImage(img);
    }

    /// <summary>A short mono 16-bit rising tone, served for a sound that is missing, so the gap is
    /// audible.</summary>
    private static AudioStreamWav BuildPlaceholderAudio()
    {
        // 0.3 s at 22050 Hz gives 6615 samples, or 13230 bytes at 16 bits.
        int rate = 22050, n = (int)(rate * 0.3);
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)rate;
            // The pitch sweeps linearly from 440 Hz to 1100 Hz.
            double freq = 440 + 660 * (t / 0.3);
            // A half-sine envelope starts and ends at zero, so the tone does not click.
            double env = Math.Sin(Math.PI * (t / 0.3));
            short s = (short)(Math.Sin(2 * Math.PI * freq * t) * env * 8000);
            // The samples are stored little-endian, low byte first, as 16-bit PCM data expects.
            data[i * 2] = (byte)(s & 0xFF);
            data[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = rate, Stereo = false, Data = data };
    }

    /// <summary>The scene served when a scene is missing: one magenta cube and a smaller magenta one, so
    /// the missing asset is obvious.</summary>
    private static PackedScene? BuildPlaceholderScene()
    {
        var root = new Godot.Node3D { Name = "RenriMexMissingAsset" };
        var mat = new StandardMaterial3D { AlbedoColor = Magenta };
        AddPart(root, "Body", new Godot.BoxMesh { Size = new Godot.Vector3(0.5f, 0.5f, 0.5f) }, mat);
        AddPart(root, "Leaf", new Godot.BoxMesh { Size = new Godot.Vector3(0.2f, 0.2f, 0.2f) }, mat);
        var packed = new PackedScene();
        var error = packed.Pack(root);
        // Packing copies the tree's state, so the nodes can be freed whether or not packing
        // succeeded.
        root.Free();
        return error == Error.Ok ? packed : null;
    }

    private static void AddPart(Godot.Node root, string name, Godot.Mesh mesh, Godot.Material mat)
    {
        var mi = new Godot.MeshInstance3D { Name = name, Mesh = mesh, MaterialOverride = mat };
        root.AddChild(mi);
        // Without an owner, the part would be dropped by Pack.
        mi.Owner = root;
    }
}
