// The shared library's example: exports a definition bundle as an Ascent of Ashes mod.
//   ExportExample <bundle.json> <mod folder> [--game <game folder>]
// The mod folder holds the bundle's art (icons/, models/, sounds/); the mod is written under <mod folder>/export.
// With --game, the game's own art named in its Decs is extracted from its pack first, into <mod folder>/game-art,
// by a second copy of this program (the game-pack job), as GamePackRunner starts it.
using System.Text.Json;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using RenriMex.Shared.Integration.Aoa;

if (GamePackWorker.JobPathFrom(args) is { } job)
    return GamePackWorker.Run(job);

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: ExportExample <bundle.json> <mod folder> [--game <game folder>]");
    return 2;
}

string modRoot = Path.GetFullPath(args[1]);
int game = Array.IndexOf(args, "--game");
if (game >= 0 && game + 1 < args.Length)
{
    var install = GameInstall.At(args[game + 1]);
    if (!install.IsComplete) { Console.Error.WriteLine("game folder incomplete: " + install.MissingPiece); return 1; }
    var assets = GameCatalogue.Read(install.DecsDir, out var warnings).Where(a => a.HasArt).ToList();
    warnings.ForEach(w => Console.WriteLine("catalogue: " + w));
    var result = GamePackRunner.Run(install, assets, Path.Combine(modRoot, "game-art"),
        (done, total, name) => Console.WriteLine($"extracted {done}/{total} {name}"));
    Console.WriteLine(result.Ok ? $"game art: {result.Written.Count} file(s) written, {result.Skipped.Count} skipped" : "game art: " + result.Error);
}

var bundle = JsonSerializer.Deserialize<DefinitionBundle>(File.ReadAllText(args[0]), AshJson.Default);
if (bundle == null) { Console.Error.WriteLine("not a definition bundle: " + args[0]); return 1; }
string? dir = new AoaModExporter().Export(modRoot, string.IsNullOrWhiteSpace(bundle.About.Name) ? bundle.Mod : bundle.About.Name, bundle);
Console.WriteLine(dir ?? "export failed");
return dir == null ? 1 : 0;
