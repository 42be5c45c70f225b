using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RenriMex.Shared.Core;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Convert what a level designer authored in Blender — or anywhere else — into the
/// one format Godot can be shipped in: a .glb.
///
/// WHAT IS AND IS NOT PROMISED
/// ---------------------------
///   • .glb in, with no scale, yaw or origin shift → byte-for-byte a copy. No Blender.
///   • A file the in-process converter reads → a .glb written in this process, without
///     vertex tangents.
///   • FBX/OBJ/DAE/STL/PLY/X3D/.blend otherwise → a .glb written by Blender. NOT
///     byte-identical across Blender versions, so it must not feed an id.
///   • An unreadable file is an Error, never an exception.
///
/// WHERE IT RUNS
/// -------------
/// <see cref="ToGlb(string, string, Options)"/> writes a small Python script to a temp file,
/// runs Blender in the background against it, and reads its one-line summary.
/// <see cref="FindBlender"/> looks where a normal install is.
/// </summary>
public static class MeshConvert
{
    private const string Source = "MeshConvert";

    /// <summary>The extensions this can turn into a .glb, lowercase and with the dot.</summary>
    public static readonly string[] SupportedInputs = { ".fbx", ".obj", ".blend", ".dae", ".gltf", ".glb", ".stl", ".ply", ".x3d" };

    /// <summary>Overrides the Blender search.</summary>
    public const string BlenderVariable = "RENRIMEX_BLENDER";

    /// <summary>True when <paramref name="path"/>'s extension is one this can convert.</summary>
    public static bool CanConvert(string path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedInputs.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Where Blender is, or null. Environment variable, then where an install puts it.</summary>
    public static string FindBlender()
    {
        // An environment variable that points at a missing file is ignored, and the search
        // continues rather than failing.
        string env = Environment.GetEnvironmentVariable(BlenderVariable);
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // OS conventions FIRST, the user's home folder LAST, so a stray copy somewhere
        // under home cannot shadow a proper install.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var roots = new List<string>
        {
            Path.Combine(programFiles, "Blender Foundation"),
            Path.Combine(programFilesX86, "Blender Foundation"),
            Path.Combine(localApp, "Programs"),
            Path.Combine(home, "blender-portable"),
            home
        };
        // Roots are searched in list order and the first blender.exe found wins. Each root is
        // walked up to three directory levels deep.
        foreach (string root in roots)
        {
            string exe = SearchFor(root, "blender.exe", depth: 3);
            if (exe != null) return exe;
        }

        // Last: PATH.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                // Path.Combine can throw on characters that are invalid in a path, which is why
                // each PATH entry gets its own try.
                string candidate = Path.Combine(dir.Trim(), "blender.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* a malformed PATH entry is not worth crashing over */ }
        }
        return null;
    }

    private static string SearchFor(string root, string fileName, int depth)
    {
        // depth counts the levels still allowed below root. At depth 0 only root itself is
        // checked, and a negative depth stops the walk.
        if (depth < 0 || !Directory.Exists(root)) return null;
        try
        {
            string here = Path.Combine(root, fileName);
            if (File.Exists(here)) return here;
            foreach (string sub in Directory.EnumerateDirectories(root))
            {
                string found = SearchFor(sub, fileName, depth - 1);
                if (found != null) return found;
            }
        }
        catch { /* no permission is not worth crashing over — keep looking */ }
        return null;
    }

    public sealed class ConvertResult
    {
        public string Error;
        public string OutputPath;
        public int Objects;
        public long Triangles;
        public float SizeX, SizeY, SizeZ;
        public float ScaleApplied = 1f;
        public Backend By = Backend.None;
        public readonly List<string> Notes = new();
        /// <summary>
        /// Both conditions are needed: an early return may leave Error null while no output was
        /// ever written.
        /// </summary>
        public bool Ok => Error == null && OutputPath != null;
        /// <summary>True when the file was already a .glb and was copied through rather
        /// than converted — no geometry was read, so <see cref="Objects"/> is a real
        /// count from the glTF JSON but <see cref="Triangles"/> stays 0.</summary>
        public bool Passthrough;
        /// <summary>
        /// 0 when no size was read, and AddSizeNotes treats that as unknown.
        /// </summary>
        public float LongestEdge => Math.Max(SizeX, Math.Max(SizeY, SizeZ));
    }

    /// <summary>
    /// How this converter turned a mesh into geometry, recorded so the result can
    /// explain itself.
    /// </summary>
    public enum Backend
    {
        None,
        /// <summary>The file was already glTF and was copied through untouched.</summary>
        Passthrough,
        /// <summary>In this process. NO tangents are written.</summary>
        Managed,
        /// <summary>Blender, writing a .glb. Tangents are exported.</summary>
        Blender,
    }

    public sealed class Options
    {
        /// <summary>Multiplier applied to the whole model's size.</summary>
        public float Scale = 1f;
        /// <summary>Turn about the up axis, in degrees. Only the in-process converter applies it.</summary>
        public float YawDegrees;
        /// <summary>Shift of the origin. Only the in-process converter applies it.</summary>
        public Vector3 OriginShift;
        public int TimeoutSeconds = 300;
        /// <summary>Override for this one conversion; null = <see cref="FindBlender"/>.</summary>
        public string BlenderPath;
    }

    /// <summary>
    /// Turn <paramref name="input"/> into a .glb at <paramref name="outputPath"/>.
    /// Every outcome — copied through, converted, or refused — comes back in the result.
    /// </summary>
    public static ConvertResult ToGlb(string input, string outputPath, Options options = null)
    {
        options ??= new Options();
        var result = new ConvertResult { ScaleApplied = options.Scale };

        if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
        {
            result.Error = $"'{input}' does not exist.";
            return result;
        }
        if (!CanConvert(input))
        {
            result.Error = $"{Path.GetExtension(input)} is not a mesh format this can read " +
                           $"({string.Join(", ", SupportedInputs)}).";
            return result;
        }

        // Already glTF with nothing to apply: copying it is both the correct answer and,
        // for a .glb, byte-for-byte what the designer made.
        if (Path.GetExtension(input).Equals(".glb", StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(options.Scale - 1f) < 0.0001f &&
            Math.Abs(options.YawDegrees) < 0.001f &&
            options.OriginShift.LengthSquared() < 1e-12f)
            return Passthrough(input, outputPath, result);

        // WHERE IT CAN, WITHOUT BLENDER
        // -----------------------------
        // What the in-process converter reads is handled here, without a second
        // application. Tangents are NOT written on this path, and the result says so.
        //
        // If this fails the Blender path still runs below when Blender is available.
        if (MeshConvertManaged.Handles(input))
        {
            MeshConvertManaged.Outcome managed = MeshConvertManaged.Convert(
                input, outputPath, options.Scale, options.YawDegrees, options.OriginShift);
            result.Notes.AddRange(managed.Notes);

            if (managed.Converted)
            {
                result.Objects = managed.Objects;
                result.Triangles = managed.Triangles;
                result.SizeX = managed.SizeX;
                result.SizeY = managed.SizeY;
                result.SizeZ = managed.SizeZ;
                result.By = Backend.Managed;
                result.OutputPath = Path.GetFullPath(outputPath);
                AddSizeNotes(input, result);
                // Say what that costs rather than shipping the limit in silence.
                result.Notes.Add("no vertex tangents: this path bakes part colours into a palette swatch, so the UVs " +
                                 "are a colour index rather than an unwrap and a tangent basis cannot be derived " +
                                 "from them. Harmless unless a material uses a normal map — that needs a real " +
                                 "unwrap and an export with tangents enabled.");
                return result;
            }
            if (managed.Error != null)
                result.Notes.Add("the in-process converter declined it (" + managed.Error + ") — used Blender instead");

            // A refusal that does not call for Blender stands when there is no Blender
            // to fall back on.
            if (!(managed.NeedsBlender || managed.Error == null ||
                  options.BlenderPath != null || FindBlender() != null))
            {
                result.Error = managed.Error;
                return result;
            }
        }

        // The Blender pass only takes a scale, so a yaw or an origin shift is refused
        // rather than dropped.
        if (Math.Abs(options.YawDegrees) > 0.001f || options.OriginShift.LengthSquared() > 1e-12f)
        {
            result.Error = $"'{Path.GetFileName(input)}' has to go through Blender, which this only asks for a scale — " +
                           "a yaw or an origin shift would be dropped without saying so. Convert it to .glb or .obj first, " +
                           "where the in-process path applies all three.";
            return result;
        }

        // An explicit BlenderPath that does not exist gives "not found"; it never falls back to
        // the search. Only a null BlenderPath triggers FindBlender.
        string blender = options.BlenderPath != null
            ? (File.Exists(options.BlenderPath) ? options.BlenderPath : null)
            : FindBlender();
        if (blender == null)
        {
            result.Error = $"'{Path.GetFileName(input)}' needs Blender, which was not found. Set {BlenderVariable} " +
                           $"to its executable, or export this asset as glTF from the application that made it — " +
                           $"every major package can, and that needs nothing installed.";
            return result;
        }

        // The converter is a script file run with --python; the arguments travel as an
        // argument list, so there is no shell quoting to get right.
        string scriptPath = Path.Combine(Path.GetTempPath(), "renrimex-meshconvert-" + Guid.NewGuid().ToString("N")[..8] + ".py");

        try
        {
            // No BOM — a BOM is U+FEFF at index 0, which Python would reject.
            File.WriteAllText(scriptPath, ScriptSource, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));

            var startInfo = new ProcessStartInfo
            {
                FileName = blender,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // --factory-startup — the pipe must not inherit whatever plugins a designer
            // happens to have installed, or the same FBX converts differently on two
            // machines and every failure is "works for me".
            foreach (string a in new[]
            {
                "-b", "--factory-startup", "--python", scriptPath, "--",
                input, Path.GetFullPath(outputPath),
                options.Scale.ToString("R", CultureInfo.InvariantCulture)
            }) startInfo.ArgumentList.Add(a);

            using Process process = Process.Start(startInfo);
            if (process == null) { result.Error = "Blender would not start."; return result; }

            Task<string> stderrRead = process.StandardError.ReadToEndAsync();
            // Both reads run asynchronously, so the timeout below measures the whole run and a
            // process that hangs while holding stdout open is still killed.
            Task<string> stdoutRead = process.StandardOutput.ReadToEndAsync();
            // Both streams are drained while waiting. If either pipe is left unread and Blender
            // fills its buffer, Blender blocks on the write and the wait below only ends at the timeout.
            if (!process.WaitForExit(options.TimeoutSeconds * 1000))
            {
                // Kill(true) also ends any child processes Blender started. A process that has
                // already exited throws, which is ignored.
                try { process.Kill(true); } catch { }
                result.Error = $"Blender did not finish within {options.TimeoutSeconds}s.";
                return result;
            }
            string stdout = stdoutRead.Result;
            string stderr = stderrRead.Result;

            // The summary is parsed before any error is decided, so a refused conversion still
            // carries whatever counts and size the script printed.
            ReadFacts(stdout, result);

            // A failure the script reported is quoted exactly; the tail of stderr covers
            // a crash that produced no report.
            string reported = FirstLineAfter(stdout, "ASHCONV-ERROR ");
            // The script's error marker is checked before the exit code because fail() exits with
            // 0. Checked the other way round, a reported failure would read as a success.
            if (reported != null) { result.Error = reported; return result; }
            if (process.ExitCode != 0) { result.Error = $"Blender exited {process.ExitCode}. " + Tail(stderr); return result; }
            if (!File.Exists(outputPath)) { result.Error = "Blender reported success but wrote no file."; return result; }
            // A file Blender imported without bringing any geometry across is refused
            // rather than shipped as an empty model.
            if (!result.Passthrough && (result.Objects == 0 || result.Triangles == 0))
            {
                result.Error = $"'{Path.GetFileName(input)}' converted to an EMPTY model " +
                    $"({result.Objects} object(s), {result.Triangles} triangle(s)). " +
                    $"Its geometry may be in a format Blender read but could not bring across.";
                return result;
            }

            result.OutputPath = Path.GetFullPath(outputPath);
            result.By = Backend.Blender;
            AddSizeNotes(input, result);
            AshLog.Info(Source, $"{Path.GetFileName(input)} → {Path.GetFileName(outputPath)}: " +
                        $"{result.Objects} object(s), {result.Triangles:N0} triangle(s), " +
                        $"{result.SizeX:0.##} x {result.SizeY:0.##} x {result.SizeZ:0.##} m");
            return result;
        }
        catch (Exception e)
        {
            result.Error = "The conversion failed: " + e.Message;
            return result;
        }
        finally
        {
            try { if (File.Exists(scriptPath)) File.Delete(scriptPath); } catch { }
        }
    }

    /// <summary>A .glb the engine was given as-is — no Blender, no geometry read.</summary>
    private static ConvertResult Passthrough(string input, string outputPath, ConvertResult result)
    {
        try
        {
            // Returns -1 for a file that is not binary glTF and 0 for JSON with no meshes array.
            // Both fail the meshes <= 0 check below.
            int meshes = CountGlbMeshes(input);
            // A glTF that declares no meshes is the same empty-model case Blender's import
            // reports — refusing it here keeps one behaviour whichever extension a file has.
            if (meshes <= 0) { result.Error = $"'{Path.GetFileName(input)}' is a glTF file containing no meshes."; return result; }

            string full = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Skip the copy when converting a file onto itself.
            if (!string.Equals(Path.GetFullPath(input), full, StringComparison.OrdinalIgnoreCase))
                File.Copy(input, full, overwrite: true);

            result.Objects = meshes;
            result.Passthrough = true;
            result.By = Backend.Passthrough;
            result.OutputPath = full;
            result.Notes.Add("already glTF — used as-is, no conversion tool needed");
            AddTangentNotes(input, result);
            AshLog.Info(Source, $"{Path.GetFileName(input)} is already glTF ({meshes} mesh(es)) — passed through.");
            return result;
        }
        catch (Exception e)
        {
            result.Error = "That glTF file could not be read: " + e.Message;
            return result;
        }
    }

    // ---------------------------------------------------------------- tangents
    //
    // A mesh that ships without tangents says so at import time, read from the file
    // itself rather than inferred from exporter defaults.
    //
    // The JSON is parsed rather than handed to a glTF library — this count is not worth
    // a dependency.

    /// <summary>What a converted .glb actually carries in the way of tangents.</summary>
    public sealed class TangentReport
    {
        public int PrimitivesMissingTangent;
        public int PrimitivesWithTangent;
        public int NormalMappedMaterials;
        public int Materials;
        public bool Unreadable;

        public bool AnyMissing => !Unreadable && PrimitivesMissingTangent > 0;

        /// <summary>Missing tangents WITH a normal map is the finding that costs: a tangent-space map sampled against no basis.</summary>
        public bool NormalMappedWithoutTangents => AnyMissing && NormalMappedMaterials > 0;
    }

    private static void AddTangentNotes(string input, ConvertResult result)
    {
        // Inspected on the file that will ship, or on the input when there is none.
        TangentReport t = InspectTangents(result.OutputPath ?? input);
        // An unreadable file or a mesh with tangents everywhere adds no note. Being a diagnostic,
        // this must never change the outcome.
        if (t.Unreadable || !t.AnyMissing) return;

        if (t.NormalMappedWithoutTangents)
            result.Notes.Add(
                $"⛔ {t.PrimitivesMissingTangent} primitive(s) carry no vertex tangents, and " +
                $"{t.NormalMappedMaterials} of {t.Materials} material(s) use a normal map — which is " +
                "sampled in a tangent space that is not there. Re-export with tangents enabled " +
                "(in Blender's glTF exporter that is 'Geometry ▸ Tangents'; it is OFF by default).");
        else
            result.Notes.Add(
                $"{t.PrimitivesMissingTangent} primitive(s) carry no vertex tangents. Nothing here needs " +
                "them — no material uses a normal map — but the game's outline pass asks for them and " +
                "will say so in the log. Harmless; enable tangents on export if you want the log quiet.");
    }

    /// <summary>
    /// Read a .glb's JSON chunk and count primitives with and without a TANGENT attribute.
    /// Returns an <c>Unreadable</c> report rather than throwing — a diagnostic
    /// must never turn a shippable asset into a failed import.
    /// </summary>
    public static TangentReport InspectTangents(string glbPath)
    {
        var report = new TangentReport();
        try
        {
            string json = ReadGlbJson(glbPath);
            if (json == null) { report.Unreadable = true; return report; }

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            if (root.TryGetProperty("meshes", out JsonElement meshes) && meshes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement mesh in meshes.EnumerateArray())
                {
                    if (!mesh.TryGetProperty("primitives", out JsonElement prims) || prims.ValueKind != JsonValueKind.Array) continue;
                    foreach (JsonElement prim in prims.EnumerateArray())
                    {
                        // A primitive with no attributes object counts as missing a tangent.
                        bool has = prim.TryGetProperty("attributes", out JsonElement attrs)
                            && attrs.TryGetProperty("TANGENT", out _);
                        if (has) report.PrimitivesWithTangent++; else report.PrimitivesMissingTangent++;
                    }
                }
            }
            if (root.TryGetProperty("materials", out JsonElement mats) && mats.ValueKind == JsonValueKind.Array)
            {
                report.Materials = mats.GetArrayLength();
                foreach (JsonElement mat in mats.EnumerateArray())
                    if (mat.TryGetProperty("normalTexture", out _)) report.NormalMappedMaterials++;
            }
        }
        catch
        {
            report.Unreadable = true;
        }
        return report;
    }

    /// <summary>The JSON chunk of a binary .glb, or null for anything else.</summary>
    private static string ReadGlbJson(string path)
    {
        using FileStream fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        if (fs.Length < 20) return null;                 // 12-byte header + 8-byte chunk header minimum
        if (br.ReadUInt32() != 0x46546C67) return null;  // "glTF"
        br.ReadUInt32();                                 // version
        br.ReadUInt32();                                 // total length
        // This is the first chunk's length. The glTF header's version and total length are skipped
        // unchecked.
        int len = (int)br.ReadUInt32();
        uint type = br.ReadUInt32();
        if (type != 0x4E4F534A) return null;             // "JSON" must be the FIRST chunk
        // The length is checked against the file size before ReadBytes, so a corrupt header yields
        // null rather than a huge allocation. A length of 2^31 or more turns negative in the int
        // cast and is caught by len <= 0.
        if (len <= 0 || len > fs.Length) return null;    // a length beyond the file must degrade, not throw
        return Encoding.UTF8.GetString(br.ReadBytes(len));
    }

    /// <summary>meshes[] length, read without loading a library.</summary>
    private static int CountGlbMeshes(string path)
    {
        using FileStream fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        if (fs.Length < 20) return -1;
        if (br.ReadUInt32() != 0x46546C67) return -1;    // "glTF"
        br.ReadUInt32(); br.ReadUInt32();
        int len = (int)br.ReadUInt32();
        uint type = br.ReadUInt32();
        if (type != 0x4E4F534A) return -1;               // "JSON" must be the FIRST chunk
        // The same guard as in ReadGlbJson. A -1 here is treated by Passthrough as "no meshes",
        // while a JSON parse failure throws and becomes its "could not be read" error.
        if (len <= 0 || len > fs.Length) return -1;     // a length beyond the file must degrade, not throw
        string json = Encoding.UTF8.GetString(br.ReadBytes(len));
        using JsonDocument doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("meshes", out JsonElement m) && m.ValueKind == JsonValueKind.Array
            ? m.GetArrayLength() : 0;
    }

    /// <summary>The giant/tiny warning, by extension: only an FBX/DAE is likely authored in a unit that is not metres.</summary>
    private static void AddSizeNotes(string input, ConvertResult r)
    {
        // Only FBX/DAE get the centimetre hint. Any other format over 10 m gets a generic prompt
        // to check the size.
        bool interchange = Path.GetExtension(input).ToLowerInvariant() is ".fbx" or ".dae";
        float edge = r.LongestEdge;
        if (edge > 10f)
            r.Notes.Add($"it measures {edge:0.#} m across" +
                (interchange ? " — FBX and DAE are usually authored in centimetres, so a scale of 0.01 may be what this wants"
                             : " — check that is the size you meant"));
        else if (edge > 0 && edge < 0.05f)
            r.Notes.Add($"it measures only {edge:0.###} m across — a scale of 100 may be what this wants");
    }

    private static void ReadFacts(string stdout, ConvertResult r)
    {
        string line = FirstLineAfter(stdout, "ASHCONV ");
        if (line == null) return;
        foreach (string part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            // Only the first '=' splits the token, so a value may itself contain '='. Unknown keys
            // are ignored.
            string key = part[..eq], val = part[(eq + 1)..];
            switch (key)
            {
                case "objects": r.Objects = ParseInt(val); break;
                // tris is parsed as int, so a count above int.MaxValue fails to parse and reads as
                // 0, despite Triangles being a long.
                case "tris": r.Triangles = ParseInt(val); break;
                case "size":
                    string[] s = val.Split(',');
                    // A size without exactly three components leaves all three axes at 0.
                    if (s.Length == 3) { r.SizeX = ParseFloat(s[0]); r.SizeY = ParseFloat(s[1]); r.SizeZ = ParseFloat(s[2]); }
                    break;
            }
        }
    }

    private static int ParseInt(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    private static float ParseFloat(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

    private static string FirstLineAfter(string text, string marker)
    {
        foreach (string line in text.Split('\n'))
        {
            int i = line.IndexOf(marker, StringComparison.Ordinal);
            // The marker can sit anywhere in a line, and only the first matching line counts. Trim
            // strips the '\r' left over from a CRLF.
            if (i >= 0) return line[(i + marker.Length)..].Trim();
        }
        return null;
    }

    private static string Tail(string s, int lines = 3)
    {
        string[] all = s.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The last three non-empty stderr lines are joined with " | " to fit in a single-line
        // error. Fewer lines are returned whole.
        return string.Join(" | ", all.Skip(Math.Max(0, all.Length - lines)).Select(x => x.Trim()));
    }

    /// <summary>
    /// Runs inside Blender under <c>--python</c>. The paths and the scale arrive as the
    /// arguments after <c>--</c>, never interpolated into Python source.</summary>
    private const string ScriptSource = @"
import bpy, sys, os
from mathutils import Vector

argv = sys.argv[sys.argv.index('--') + 1:]
src, dst, scale = argv[0], argv[1], float(argv[2])
ext = os.path.splitext(src)[1].lower()

def fail(msg):
    print('ASHCONV-ERROR ' + msg, flush=True)
    sys.exit(0)          # reported through the marker, not through an exit code

try:
    if ext == '.blend':
        # A .blend IS a scene, so it is opened rather than imported into an empty one.
        bpy.ops.wm.open_mainfile(filepath=src)
    else:
        bpy.ops.wm.read_factory_settings(use_empty=True)
        if ext in ('.gltf', '.glb'):
            bpy.ops.import_scene.gltf(filepath=src)
        elif ext == '.fbx':
            bpy.ops.import_scene.fbx(filepath=src)
        elif ext == '.obj':
            bpy.ops.wm.obj_import(filepath=src)
        elif ext == '.dae':
            bpy.ops.wm.collada_import(filepath=src)
        elif ext == '.stl':
            bpy.ops.wm.stl_import(filepath=src)
        elif ext == '.ply':
            bpy.ops.wm.ply_import(filepath=src)
        elif ext == '.x3d':
            bpy.ops.import_scene.x3d(filepath=src)
        else:
            fail('unsupported extension ' + ext)
except Exception as e:
    fail('import failed: ' + str(e))

meshes = [o for o in bpy.data.objects if o.type == 'MESH']
if not meshes:
    print('ASHCONV objects=0 tris=0 size=0,0,0', flush=True)
    fail('the file contained no mesh objects')

if scale != 1.0:
    for o in bpy.data.objects:
        if o.parent is None:
            o.location = o.location * scale
            o.scale = tuple(c * scale for c in o.scale)
    bpy.context.view_layer.update()

tris = 0
mn = Vector((1e18, 1e18, 1e18))
mx = Vector((-1e18, -1e18, -1e18))
for o in meshes:
    me = o.data
    for poly in me.polygons:
        tris += max(1, len(poly.vertices) - 2)
    for corner in o.bound_box:
        v = o.matrix_world @ Vector(corner)
        mn = Vector((min(mn.x, v.x), min(mn.y, v.y), min(mn.z, v.z)))
        mx = Vector((max(mx.x, v.x), max(mx.y, v.y), max(mx.z, v.z)))

size = mx - mn
print('ASHCONV objects=%d tris=%d size=%.6f,%.6f,%.6f' % (len(meshes), tris, size.x, size.y, size.z), flush=True)

try:
    bpy.ops.export_scene.gltf(
        filepath=dst,
        export_format='GLB',
        export_yup=True,              # Blender is Z-up, glTF is Y-up
        use_selection=False,
        export_apply=True,            # bake modifiers, or the mod ships an unmodified base mesh
        export_tangents=True,         # !! DEFAULTS TO FALSE - see the note above the caller
    )
except Exception as e:
    fail('export failed: ' + str(e))
";
}
