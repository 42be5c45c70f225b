/*
 * Builds the Hub's diagnostics context from fixed identity and feed fields plus a lazily run check
 * list over the given mods root. IsInstalled is false in dev builds or when the update status is
 * NotInstalled. Checks is an iterator, so each check runs only when ExtraChecks is enumerated, in
 * order: game folder, loader, bindings, mods folder, signature.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriMex.Shared.Core;

namespace BranoLia;

/// <summary>The Hub's diagnostics context: its identity and feed, plus the game, loader and mods checks.</summary>
public static class HubDiagnostics
{
    public static DiagnosticsContext BuildContext(string modsRoot) => new()
    {
        AppId = "hub",
        AppDisplayName = "RenriMex Hub",
        AppVersion = AppVersion.Current,
        FeedBaseUrl = FeedClient.UpdateFeedBase,
        ClientUserAgent = FeedClient.UserAgent,
        IsInstalled = HubUpdateStatus.State != HubUpdateStatus.Kind.NotInstalled && !AppVersion.IsDev,
        InstallRoot = ModLoaderPatcher.BundledLoaderDir(),
        ExtraSectionTitle = "Game, loader and mods",
        ExtraChecks = () => Checks(modsRoot),
    };

    private static IEnumerable<DiagItem> Checks(string modsRoot)
    {
        string? game = ModLoaderPatcher.FindGameDir();
        yield return new DiagItem("game folder", game == null ? DiagStatus.Fail : DiagStatus.Ok, game ?? "not found");
        var state = ModLoaderPatcher.GetState();
        yield return new DiagItem("mod loader", state == ModLoaderPatcher.State.Enabled ? DiagStatus.Ok : DiagStatus.Warn, state.ToString());
        var compat = LoaderCompat.Read(game);
        // The bindings row appears only when compatibility data is present, so the list can have
        // four or five items.
        if (compat.Present)
            yield return new DiagItem("loader bindings", compat.Compatible ? DiagStatus.Ok : DiagStatus.Fail,
                $"{compat.UnresolvedCount} unresolved, entity layer {compat.Generation}");
        bool rootOk = !string.IsNullOrEmpty(modsRoot) && Directory.Exists(modsRoot);
        // rootOk is tested first, so GetDirectories never sees a missing path; only subfolders
        // holding mod.json count, e.g. two subfolders with one mod.json gives "(1 mod(s))".
        yield return new DiagItem("mods folder", rootOk ? DiagStatus.Ok : DiagStatus.Warn,
            rootOk ? $"{modsRoot} ({Directory.GetDirectories(modsRoot).Count(d => File.Exists(Path.Combine(d, "mod.json")))} mod(s))" : "not set");
        // A missing signature probe is reported as Info, not Warn or Fail.
        yield return new DiagItem("signature check", ModSignatureProbe.Available ? DiagStatus.Ok : DiagStatus.Info,
            ModSignatureProbe.Available ? "available" : "not available in this loader build");
    }
}
