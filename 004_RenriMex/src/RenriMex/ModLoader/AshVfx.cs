using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>
/// .ashvfx: a particle burst or a light, as JSON. The texture is an ordinary .ashtex; the file
/// only names it, so a custom effect reuses the textures a mod already ships.
///
/// Nothing in it runs code: the file only gives numbers, and every number is clamped to a
/// range (a box, a reach, colours between 0 and 1).
///
/// ParseFile only READS (an error gets a message, not a throw: the game starts regardless).
/// An effect with more than four emitters draws the first four and says so.
/// </summary>
internal static class AshVfx
{
    // ------------------------------------------------------------------ the format

    public const int Format = 1;
    public const string Extension = ".ashvfx";

    // Limits.
    public const int MaxEmitters = 4;
    public const int MaxAmount = 256;
    public const int MaxLights = 1;
    public const int MaxColors = 8;
    public const int MaxFrames = 16;
    public const float MinLifetime = 0.05f;
    public const float MaxLifetime = 10f;
    public const float MaxReach = 10f;        // metres: a particle or a light reaches no further
    public const float MaxLightEnergy = 16f;
    public const float MaxFps = 60f;

    public const string KeyFormat = "format";
    public const string KeyEmitters = "emitters";
    public const string KeyLight = "light";
    public const string KeyName = "name";
    public const string KeyTexture = "texture";
    public const string KeyFlipbook = "flipbook";
    public const string KeyColumns = "columns";
    public const string KeyRows = "rows";
    public const string KeyFps = "fps";
    public const string KeyBlend = "blend";
    public const string KeyAmount = "amount";
    public const string KeyLifetime = "lifetime";
    public const string KeyPosition = "position";
    public const string KeyBox = "box";
    public const string KeyVelocity = "velocity";
    public const string KeySpread = "spread";
    public const string KeyGravity = "gravity";
    public const string KeySize = "size";
    public const string KeyColor = "color";
    public const string KeyBillboard = "billboard";
    public const string KeyEnergy = "energy";
    public const string KeyRange = "range";
    public const string KeyFlicker = "flicker";

    public const string BlendAdd = "add";
    public const string BlendMix = "mix";

    /// <summary>The blends this build draws. "mix" is an ordinary see-through stamp;
    /// "add" lights up what is behind it (fire, sparks, beams) and dims nothing.</summary>
    public static readonly string[] Blends = { BlendMix, BlendAdd };

    // ------------------------------------------------------------------ values

    /// <summary>One particle emitter.</summary>
    internal sealed class Emitter
    {
        public string Name;                       // names the emitter, and how code finds it
        public string Texture;                    // a .ashtex path
        public int Columns = 1, Rows = 1;         // a grid of sprites playing out over each life
        public float Fps;                         // the frame RATE, not the render rate
        public string Blend = BlendMix;
        public int Amount = 16;
        public float Lifetime = 1f;
        public float[] Position = { 0f, 0f, 0f };
        public float[] Box = { 0f, 0f, 0f };      // half size of the emission area
        public float[] Velocity = { 0f, 0f, 0f };
        public float Spread = 0f;                 // half angle cone around Velocity, degrees
        public float[] Gravity = { 0f, 0f, 0f };
        public float SizeStart = 0.1f, SizeEnd = 0.1f;
        public List<float[]> Colors = new() { new float[] { 1f, 1f, 1f, 1f } };
        public bool Billboard = true;
    }

    /// <summary>One light. Flicker makes its energy waver, so a torch isn't a still circle.</summary>
    internal sealed class Light
    {
        public float[] Color = { 1f, 1f, 1f, 1f };
        public float Energy = 1f, Range = 2f;
        public float Flicker = 0f;
        public float[] Position = { 0f, 0f, 0f };
    }

    /// <summary>A whole effect: several emitters and one optional light.</summary>
    internal sealed class Effect
    {
        public readonly List<Emitter> Emitters = new();
        public Light Light;

        /// <summary>How many particles one play all together puts in the scene.</summary>
        public int Particles
        {
            get { int n = 0; foreach (Emitter e in Emitters) n += e.Amount; return n; }
        }
    }

    // ------------------------------------------------------------------ parse

    /// <summary>Parses a .ashvfx. A file that isn't an effect gives nothing. A value out of range
    /// is clamped with a note, because a file that says 10 000 particles most likely meant
    /// 1 000, and dropping the whole effect would be worse than drawing it smaller.</summary>
    public static Effect Parse(string json, out List<string> problems)
    {
        problems = new List<string>();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (Exception ex) { problems.Add("it is not JSON (" + ex.Message + ")"); return null; }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problems.Add("it is not a JSON object");
                return null;
            }

            // An unknown format is something this build can't read, and saying so is nicer
            // than a string of nonsense "fields read".
            if (root.TryGetProperty(KeyFormat, out JsonElement f))
            {
                // A format that is not a number, or does not fit an int, refuses the file. A file
                // with no format key at all is read as this build's format.
                if (f.ValueKind != JsonValueKind.Number || !f.TryGetInt32(out int v))
                {
                    problems.Add("its format is not a whole number");
                    return null;
                }
                if (v != Format)
                {
                    problems.Add("it declares format " + v + " and this build reads " + Format);
                    return null;
                }
            }

            var fx = new Effect();

            if (root.TryGetProperty(KeyEmitters, out JsonElement emitters))
            {
                if (emitters.ValueKind != JsonValueKind.Array)
                {
                    problems.Add("emitters is not a list");
                }
                else
                {
                    int n = 0;
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (JsonElement e in emitters.EnumerateArray())
                    {
                        n++;
                        // The counter keeps running past the cap, so the note after the loop can
                        // give the file's full emitter count; only the first MaxEmitters are read.
                        if (n > MaxEmitters) continue;

                        // A non-object entry still uses up one of the MaxEmitters places, and it
                        // adds no emitter.
                        if (e.ValueKind != JsonValueKind.Object)
                        {
                            problems.Add("emitter " + n + " is not an object");
                            continue;
                        }

                        Emitter em = ReadEmitter(e, n, problems);
                        // em.Name is never null or blank here, because ReadEmitter substitutes
                        // EmitterN. Two unnamed emitters therefore get different names, since
                        // their indexes differ.
                        if (!seen.Add(em.Name))
                        {
                            problems.Add("two emitters are named '" + em.Name + "': " +
                                         "code switches them by name, so each needs its own");
                        }
                        // A duplicate name is reported, but the emitter is still added, so both
                        // emitters are drawn.
                        fx.Emitters.Add(em);
                    }
                    if (n > MaxEmitters)
                        problems.Add("it has " + n + " emitters and an effect may have at most " +
                                     MaxEmitters + ": the first " + MaxEmitters + " are used");
                }
            }

            if (root.TryGetProperty(KeyLight, out JsonElement light))
            {
                // One light may come as a one-element list, the shape a file is likeliest to be
                // written in once something else already takes a list.
                if (light.ValueKind == JsonValueKind.Array)
                {
                    // The count covers the whole list, including entries that are not objects, so
                    // the note gives what the file actually holds.
                    int count = light.GetArrayLength();
                    if (count > MaxLights)
                        problems.Add("it has " + count + " lights and an effect may have at most " +
                                     MaxLights + ": the first is used");

                    foreach (JsonElement l in light.EnumerateArray())
                    {
                        if (l.ValueKind == JsonValueKind.Object) fx.Light = ReadLight(l, problems);
                        else problems.Add("the light is not an object");
                        // Only the first element is looked at. If it is not an object, the effect
                        // gets no light, even when a later entry is a valid light.
                        break;
                    }
                }
                else if (light.ValueKind == JsonValueKind.Object)
                {
                    fx.Light = ReadLight(light, problems);
                }
                else problems.Add("light is not an object");
            }

            // An effect with neither is a file saying nothing.
            if (fx.Emitters.Count == 0 && fx.Light == null)
                problems.Add("it has no emitters and no light, so it draws nothing");

            // An effect with no emitters and no light is still returned rather than null; the note
            // is the only sign that it draws nothing.
            return fx;
        }
    }

    /// <summary>
    /// A read failure gives null and a single note, the same way a parse failure does, so callers
    /// handle both alike.
    /// </summary>
    public static Effect ParseFile(string path, out List<string> problems)
    {
        string json;
        try { json = File.ReadAllText(path); }
        catch (Exception ex) { problems = new List<string> { "it could not be read (" + ex.Message + ")" }; return null; }
        return Parse(json, out problems);
    }

    /// <summary>The textures an effect's emitters name, in emitter order.</summary>
    public static List<string> TextureRefs(Effect fx)
    {
        var refs = new List<string>();
        // A null effect gives an empty list, so callers can pass Parse's result straight in.
        if (fx == null) return refs;
        foreach (Emitter e in fx.Emitters)
            if (!string.IsNullOrWhiteSpace(e.Texture)) refs.Add(e.Texture);
        return refs;
    }

    private static Emitter ReadEmitter(JsonElement e, int index, List<string> problems)
    {
        var em = new Emitter();
        string where = "emitter " + index;

        // The name becomes a node name, and a dot, a colon or an @ in it is already read as
        // something else there, so such a name is replaced by EmitterN, the fallback an absent
        // name gets too.
        string nm = Str(e, KeyName);
        if (string.IsNullOrWhiteSpace(nm))
        {
            nm = "Emitter" + index;
        }
        else if (nm.IndexOfAny(BadNameChars) >= 0)
        {
            problems.Add("emitter " + index + " is named '" + nm + "', and a node name may not hold " +
                         ". : @ / \" or %: it is renamed Emitter" + index);
            nm = "Emitter" + index;
        }
        em.Name = nm;
        where = "emitter '" + em.Name + "'";

        // A texture that is absent or not a string stays null, and TextureRefs leaves such
        // emitters out.
        em.Texture = Str(e, KeyTexture);

        // A sheet of sprites, up to MaxFrames columns by MaxFrames rows.
        if (e.TryGetProperty(KeyFlipbook, out JsonElement fb))
        {
            if (fb.ValueKind != JsonValueKind.Object) problems.Add(where + ": flipbook is not an object");
            else
            {
                // Columns and rows stay 1 unless the flipbook sets them. A missing fps stays 0,
                // while Columns * Rows can still be above 1.
                em.Columns = ClampInt(fb, KeyColumns, 1, 1, MaxFrames, where, problems);
                em.Rows = ClampInt(fb, KeyRows, 1, 1, MaxFrames, where, problems);
                em.Fps = Clamp(fb, KeyFps, 0, 0, MaxFps, where, problems);
            }
        }

        string blend = Str(e, KeyBlend);
        if (blend != null)
        {
            // The match is ordinal, so "Add" or "ADD" is reported and drawn as mix.
            if (Array.IndexOf(Blends, blend) < 0)
            {
                // Named, not dropped: the emitter is still drawn, with the default blend.
                problems.Add(where + " asks for blend '" + blend + "', and this build draws " +
                             String.Join(" or ", Blends) + ": drawn as " + BlendMix);
            }
            else em.Blend = blend;
        }

        // The current field value is passed as the fallback, so an absent or non-numeric key keeps
        // the class default, for example Amount 16.
        em.Amount = ClampInt(e, KeyAmount, em.Amount, 1, MaxAmount, where, problems);
        em.Lifetime = Clamp(e, KeyLifetime, em.Lifetime, MinLifetime, MaxLifetime, where, problems);

        em.Position = Vec(e, KeyPosition, em.Position, -MaxReach, MaxReach, where, problems);
        // A box is a half size, so it may not go below 0, while position and velocity may.
        em.Box = Vec(e, KeyBox, em.Box, 0, MaxReach, where, problems);
        em.Velocity = Vec(e, KeyVelocity, em.Velocity, -MaxReach, MaxReach, where, problems);
        // Spread is a half angle in degrees, so 180 covers every direction.
        em.Spread = Clamp(e, KeySpread, em.Spread, 0, 180, where, problems);
        em.Gravity = Vec(e, KeyGravity, em.Gravity, -MaxReach, MaxReach, where, problems);

        // Size is one number (the particle keeps it all life) or [start, end] (it grows or
        // shrinks).
        if (e.TryGetProperty(KeySize, out JsonElement size))
        {
            if (size.ValueKind == JsonValueKind.Number && size.TryGetSingle(out float s))
            {
                // A single number sets both ends, so the size stays constant for the particle's
                // whole life.
                em.SizeStart = em.SizeEnd = Fit(s, 0f, MaxReach, where + " size", problems);
            }
            else if (size.ValueKind == JsonValueKind.Array && size.GetArrayLength() == 2 &&
                     size[0].ValueKind == JsonValueKind.Number && size[1].ValueKind == JsonValueKind.Number &&
                     size[0].TryGetSingle(out float a) && size[1].TryGetSingle(out float b))
            {
                em.SizeStart = Fit(a, 0f, MaxReach, where + " size", problems);
                em.SizeEnd = Fit(b, 0f, MaxReach, where + " size", problems);
            }
            else problems.Add(where + ": size is not a number or a [start, end] pair");
        }

        // Colours are a ramp a particle runs through across its life: one colour, a spark that
        // cooled from one colour to black, fire that burnt white -> orange -> red and went out.
        // A string "#RRGGBB[AA]" is a colour; an alpha byte left out means opaque.
        if (e.TryGetProperty(KeyColor, out JsonElement color))
        {
            var ramp = new List<float[]>();
            if (color.ValueKind == JsonValueKind.String)
            {
                AddColor(ramp, color.GetString(), where, problems);
            }
            else if (color.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement c in color.EnumerateArray())
                {
                    // Only colours that parsed count toward MaxColors. Entries that fail to parse
                    // are reported and do not use up a place.
                    if (ramp.Count >= MaxColors)
                    {
                        problems.Add(where + ": more than " + MaxColors + " colours; the rest are dropped");
                        break;
                    }
                    if (c.ValueKind == JsonValueKind.String) AddColor(ramp, c.GetString(), where, problems);
                    else problems.Add(where + ": a colour is not a \"#RRGGBB\" or \"#RRGGBBAA\" string");
                }
            }
            else problems.Add(where + ": color is not a colour or a list of colours");
            // If no colour parsed, the default single white stays, rather than an empty ramp.
            if (ramp.Count > 0) em.Colors = ramp;
        }

        // billboard true (the default) is the particle facing the camera the whole of its life;
        // false leaves it flying true to where it was thrown, which is what a projectile or a
        // toss of coins must do.
        if (e.TryGetProperty(KeyBillboard, out JsonElement billboard))
        {
            if (billboard.ValueKind == JsonValueKind.True || billboard.ValueKind == JsonValueKind.False)
                em.Billboard = billboard.GetBoolean();
            else
                problems.Add(where + ": billboard is not true or false");
        }

        // A flipbook of more than one frame plays only on particles that face the camera.
        if (!em.Billboard && em.Columns * em.Rows > 1)
        {
            problems.Add(where + ": a flipbook plays only on particles that face the camera, " +
                         "so billboard false is drawn as true");
            em.Billboard = true;
        }
        return em;
    }

    private static Light ReadLight(JsonElement l, List<string> problems)
    {
        var light = new Light();
        if (l.TryGetProperty(KeyColor, out JsonElement color))
        {
            var ramp = new List<float[]>();
            // A light takes one colour string only; a list is reported and the default white is
            // kept.
            if (color.ValueKind == JsonValueKind.String) AddColor(ramp, color.GetString(), "the light", problems);
            else problems.Add("the light: color is not a \"#RRGGBB\" string");
            // A colour that failed to parse leaves the default white in place.
            if (ramp.Count > 0) light.Color = ramp[0];
        }
        // Energy 0 is allowed and gives a light with no output. The range is capped at MaxReach,
        // like everything else that reaches.
        light.Energy = Clamp(l, KeyEnergy, light.Energy, 0, MaxLightEnergy, "the light", problems);
        light.Range = Clamp(l, KeyRange, light.Range, 0, MaxReach, "the light", problems);
        // Flicker is a fraction from 0 to 1.
        light.Flicker = Clamp(l, KeyFlicker, light.Flicker, 0, 1, "the light", problems);
        light.Position = Vec(l, KeyPosition, light.Position, -MaxReach, MaxReach, "the light", problems);
        return light;
    }

    /// <summary>"#RRGGBB" or "#RRGGBBAA" as 0..1 floats; the leading "#" is optional and an alpha
    /// byte left out is fully opaque (the way HTML writes the same colours).</summary>
    public static float[] ParseColor(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Surrounding spaces and a single leading "#" are removed before the length check, so "
        // #ff8000 " is accepted.
        s = s.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
        if (s.Length != 6 && s.Length != 8) return null;

        var c = new float[] { 1, 1, 1, 1 };
        // Six digits fill r, g and b, and alpha keeps its preset 1; eight digits overwrite all
        // four. For example, "FF8000" gives 1, 128/255 (about 0.502), 0, 1.
        for (int i = 0; i < s.Length / 2; i++)
        {
            // Any pair that isn't two hex digits refuses the whole colour, rather than leaving
            // that channel at 1.
            if (!int.TryParse(s.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
                return null;
            c[i] = v / 255f;
        }
        return c;
    }

    private static void AddColor(List<float[]> ramp, string s, string where, List<string> problems)
    {
        float[] c = ParseColor(s);
        if (c == null) problems.Add(where + ": '" + s + "' is not a \"#RRGGBB\" or \"#RRGGBBAA\" colour");
        else ramp.Add(c);
    }

    /// <summary>
    /// A key that is present but not a string reads the same as an absent key: null, with no note.
    /// </summary>
    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static float Fit(float v, float lo, float hi, string what, List<string> problems)
    {
        // NaN fails every comparison, so it is tested by name. It becomes lo, while an infinity is
        // clamped to the nearer bound.
        if (float.IsNaN(v) || v < lo || v > hi)
        {
            problems.Add(what + " " + v.ToString(CultureInfo.InvariantCulture) + " is outside " +
                         lo.ToString(CultureInfo.InvariantCulture) + ".." + hi.ToString(CultureInfo.InvariantCulture) + ": clamped");
            // The note gives the value as written, in invariant culture, so it reads the same on
            // every locale.
            return float.IsNaN(v) ? lo : Math.Min(hi, Math.Max(lo, v));
        }
        return v;
    }

    private static float Clamp(JsonElement e, string key, float fallback, float lo, float hi,
                               string where, List<string> problems)
    {
        // An absent key is silent and not a problem. Only a key that is present but wrong gets a
        // note.
        if (!e.TryGetProperty(key, out JsonElement v)) return fallback;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetSingle(out float f))
        {
            problems.Add(where + ": " + key + " is not a number");
            return fallback;
        }
        return Fit(f, lo, hi, where + " " + key, problems);
    }

    private static int ClampInt(JsonElement e, string key, int fallback, int lo, int hi,
                                string where, List<string> problems)
    {
        if (!e.TryGetProperty(key, out JsonElement v)) return fallback;
        // TryGetInt32 fails for a fraction and for a value beyond the int range, and both get the
        // not-whole note.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int i))
        {
            problems.Add(where + ": " + key + " is not a whole number");
            return fallback;
        }
        if (i < lo || i > hi)
        {
            // Too many particles gets its own wording, stating how many are drawn. Every other
            // integer out of range gets the generic clamp note.
            problems.Add(key == KeyAmount && i > hi
                ? where + " asks for " + i + " particles and an emitter may have at most " + hi + ": " + hi + " are drawn"
                : where + " " + key + " " + i + " is outside " + lo + ".." + hi + ": clamped");
            return Math.Min(hi, Math.Max(lo, i));
        }
        return i;
    }

    private static float[] Vec(JsonElement e, string key, float[] fallback, float lo, float hi,
                               string where, List<string> problems)
    {
        if (!e.TryGetProperty(key, out JsonElement v)) return fallback;
        // A vector must have exactly three elements. Two or four keep the whole fallback, with no
        // partial read.
        if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 3)
        {
            problems.Add(where + ": " + key + " is not an [x, y, z] list");
            return fallback;
        }
        var r = new float[3];
        for (int i = 0; i < 3; i++)
        {
            // One bad element discards the whole vector, including elements already read. Clamp
            // notes for earlier elements have still been added.
            if (v[i].ValueKind != JsonValueKind.Number || !v[i].TryGetSingle(out float f))
            {
                problems.Add(where + ": " + key + " is not an [x, y, z] list of numbers");
                return fallback;
            }
            // Each component is clamped on its own, so [20, 0, 0] becomes [10, 0, 0], not a
            // scaled-down vector.
            r[i] = Fit(f, lo, hi, where + " " + key, problems);
        }
        return r;
    }

    // Characters a node name may not hold: "." and ":" split a node path, "@" and "%" start
    // generated or unique names, "/" separates the tree, plus quotes and backslashes.
    private static readonly char[] BadNameChars = { '.', ':', '@', '/', '"', '%', '\\' };
}

// ============================================================== AshAnim

/// <summary>
/// A humanoid pose clip: hips position and every bone's rotation, one row per frame, as raw
/// binary floats.
///
/// The quaternions are written x, y, z, w. The hips are whole-body translation (what a crouch
/// moves).
/// </summary>
internal static class AshAnim
{
    // ------------------------------------------------------------------ the format

    public const string Extension = ".ashanim";
    public const string Magic = "ASHANIM1";
    public const int Version = 1;

    // These caps bound the size of the arrays a clip allocates: each frame is
    // (3 + 4*bones) floats.
    public const float MinFps = 1f;
    public const float MaxFps = 120f;
    public const int MaxFrames = 3600;
    public const int MaxBones = 128;
    public const int MaxNameBytes = 64;

    /// <summary>The path prefix of the humanoid rig's bone tracks.</summary>
    public const string TrackPrefix = "HumanRig/Skeleton3D:";

    /// <summary>The hips bone. Without its rotation track the body doesn't turn when the clip plays.</summary>
    public const string HipsBone = "DEF-Hips";

    /// <summary>The bones of the game's human rig. A bone NOT in this list is reported, because
    /// it animates nothing.</summary>
    public static readonly HashSet<string> HumanBones = new(StringComparer.Ordinal)
    {
        // torso, head, arms, fingers
        "root", "DEF-Hips", "DEF-Midsection", "DEF-Midsection.001", "DEF-Chest", "DEF-Neck",
        "DEF-Neck.001", "DEF-Head",
        "DEF-shoulder.L", "DEF-upper_arm.L", "DEF-upper_arm.L.001", "DEF-forearm.L",
        "DEF-forearm.L.001", "DEF-hand.L", "HandAttachment.L",
        "DEF-f_index.01.L", "DEF-f_index.02.L", "DEF-f_index.03.L",
        "DEF-thumb.01.L", "DEF-thumb.02.L", "DEF-thumb.03.L",
        "DEF-palm.01.L", "DEF-f_middle.01.L", "DEF-f_middle.02.L", "DEF-f_middle.03.L",
        "DEF-palm.02.L", "DEF-f_ring.01.L", "DEF-f_ring.02.L", "DEF-f_ring.03.L",
        "DEF-palm.03.L", "DEF-f_pinky.01.L", "DEF-f_pinky.02.L", "DEF-f_pinky.03.L",
        "DEF-palm.04.L",
        "DEF-shoulder.R", "DEF-upper_arm.R", "DEF-upper_arm.R.001", "DEF-forearm.R",
        "DEF-forearm.R.001", "DEF-hand.R", "HandAttachment.R",
        "DEF-f_index.01.R", "DEF-f_index.02.R", "DEF-f_index.03.R",
        "DEF-thumb.01.R", "DEF-thumb.02.R", "DEF-thumb.03.R",
        "DEF-palm.01.R", "DEF-f_middle.01.R", "DEF-f_middle.02.R", "DEF-f_middle.03.R",
        "DEF-palm.02.R", "DEF-f_ring.01.R", "DEF-f_ring.02.R", "DEF-f_ring.03.R",
        "DEF-palm.03.R", "DEF-f_pinky.01.R", "DEF-f_pinky.02.R", "DEF-f_pinky.03.R",
        "DEF-palm.04.R",
        // breasts, pelvis and legs
        "DEF-breast.L", "DEF-breast.R", "DEF-pelvis.L", "DEF-pelvis.R",
        "DEF-thigh.L", "DEF-thigh.L.001", "DEF-shin.L", "DEF-shin.L.001",
        "DEF-foot.L", "DEF-toe.L",
        "DEF-thigh.R", "DEF-thigh.R.001", "DEF-shin.R", "DEF-shin.R.001",
        "DEF-foot.R", "DEF-toe.R"
    };

    // ------------------------------------------------------------------ parse (validator + tests)

    /// <summary>A decoded clip. Frame f's bone b rotation starts at
    /// Rotations[(f * Bones.Length + b) * 4] (x, y, z, w).</summary>
    internal sealed class Clip
    {
        public float Fps;
        public int Frames;
        public string[] Bones;
        public float[] Hips;          // x, y, z per frame
        public float[] Rotations;     // x, y, z, w per bone, per frame

        /// <summary>
        /// Frames is at least 2 and Fps at least 1, so this never divides by zero. For example, 31
        /// frames at 30 fps give 1 second, because time runs between the first frame and the last.
        /// </summary>
        public float Seconds => (Frames - 1) / Fps;
    }

    /// <summary>Parses an .ashanim. This never throws: a file it can't use gives null and the
    /// reason; a usable clip may still come with notes about bones it can't drive.</summary>
    public static Clip Parse(byte[] data, out List<string> problems)
    {
        problems = new List<string>();
        // The fixed header is 24 bytes: 8 magic, then version, fps, frames and bone count as 4
        // bytes each. BitConverter reads them in the machine's byte order.
        if (data == null || data.Length < 24)
        {
            problems.Add("it is too short to be a clip");
            return null;
        }
        if (System.Text.Encoding.ASCII.GetString(data, 0, 8) != Magic)
        {
            problems.Add("it doesn't start with ASHANIM1, so it isn't a .ashanim");
            return null;
        }
        int version = BitConverter.ToInt32(data, 8);
        if (version != Version)
        {
            problems.Add($"it is version {version}, and this loader reads version {Version}");
            return null;
        }
        float fps = BitConverter.ToSingle(data, 12);
        int frames = BitConverter.ToInt32(data, 16);
        int boneCount = BitConverter.ToInt32(data, 20);
        // The negated comparisons also reject NaN, which fails both tests.
        if (!(fps >= MinFps) || !(fps <= MaxFps))
        {
            problems.Add($"its frame rate is {fps}; a clip runs at {MinFps}-{MaxFps} fps");
            return null;
        }
        if (frames < 2 || frames > MaxFrames)
        {
            problems.Add($"it has {frames} frames; a clip has 2 to {MaxFrames}");
            return null;
        }
        if (boneCount < 1 || boneCount > MaxBones)
        {
            problems.Add($"it names {boneCount} bones; a clip names 1 to {MaxBones}");
            return null;
        }

        int pos = 24;
        var bones = new string[boneCount];
        for (int b = 0; b < boneCount; b++)
        {
            // Every length prefix is checked against the data before it is read, so a clip cut
            // short inside its names is refused rather than read past the end.
            if (pos + 2 > data.Length)
            {
                problems.Add("it ends inside its bone names");
                return null;
            }
            ushort len = BitConverter.ToUInt16(data, pos); pos += 2;
            // A name has 1 to MaxNameBytes bytes of UTF-8. The count is in bytes, so a name can
            // hold fewer characters than that.
            if (len < 1 || len > MaxNameBytes || pos + len > data.Length)
            {
                problems.Add($"bone {b}'s name is {len} bytes long");
                return null;
            }
            bones[b] = System.Text.Encoding.UTF8.GetString(data, pos, len); pos += len;
        }
        // Names are compared ordinally, so "DEF-Hips" and "def-hips" are two different bones.
        var dup = bones.GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) { problems.Add($"it names the bone '{dup.Key}' twice"); return null; }

        // The pose table: hips (3 floats) then bones*4 floats per frame, and nothing after it.
        long rows = (long)frames * (3L + boneCount * 4L) * 4L;
        if (data.Length - pos != rows)
        {
            problems.Add($"its pose data is {data.Length - pos} bytes, and {frames} frames of {boneCount} bones is exactly {rows}");
            return null;
        }

        var clip = new Clip { Fps = fps, Frames = frames, Bones = bones,
            Hips = new float[frames * 3], Rotations = new float[frames * boneCount * 4] };

        // The hips come first, all frames; a value out of reach refuses the clip.
        for (int i = 0; i < clip.Hips.Length; i++)
        {
            float v = BitConverter.ToSingle(data, pos);
            // 10 m here matches AshVfx.MaxReach in value, but it is written as a literal, not tied
            // to that constant.
            if (!float.IsFinite(v) || Math.Abs(v) > 10f)
            {
                problems.Add("the hips move out of reach (a value that isn't a number, or over 10 m)");
                return null;
            }
            clip.Hips[i] = v;
            pos += 4;
        }

        int badQuat = 0;
        int total = frames * boneCount;
        for (int i = 0; i < total; i++)
        {
            float x = BitConverter.ToSingle(data, pos), y = BitConverter.ToSingle(data, pos + 4);
            float z = BitConverter.ToSingle(data, pos + 8), w = BitConverter.ToSingle(data, pos + 12);
            pos += 16;
            // A quaternion slightly off unit length from float rounding is renormalized; one far
            // from unit length is replaced by the identity and counted, so a clip assembled by
            // hand doesn't read silently different than asked.
            double len = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
            // Lengths from 0.5 to 1.5 are treated as rounding and divided out. Anything outside
            // that, or NaN, becomes the identity, which is the rest pose.
            if (!double.IsFinite(len) || len < 0.5 || len > 1.5)
            {
                badQuat++; x = y = z = 0f; w = 1f; len = 1d;
            }
            clip.Rotations[i * 4] = (float)(x / len);
            clip.Rotations[i * 4 + 1] = (float)(y / len);
            clip.Rotations[i * 4 + 2] = (float)(z / len);
            clip.Rotations[i * 4 + 3] = (float)(w / len);
        }
        if (badQuat > 0)
            problems.Add($"{badQuat} bone rotation(s) aren't rotations (not unit quaternions), so those bones hold the rest pose there");

        // Bones outside the human rig animate nothing.
        var missed = bones.Where(b => !HumanBones.Contains(b)).ToList();
        if (missed.Count > 0)
            problems.Add($"{missed.Count} bone(s) aren't in the game's human rig ({string.Join(", ", missed.Take(4))}{(missed.Count > 4 ? ", ..." : "")}), so they animate nothing");
        // A clip without the hips bone is still returned; the note is the only consequence.
        if (!bones.Contains(HipsBone))
            problems.Add($"it has no {HipsBone} rotation track; the hips still move, but the body won't turn with them");

        return clip;
    }

    public static Clip ParseFile(string path, out List<string> problems)
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception ex) { problems = new List<string>() { "it can't be read: " + ex.Message }; return null; }
        return Parse(data, out problems);
    }
}
