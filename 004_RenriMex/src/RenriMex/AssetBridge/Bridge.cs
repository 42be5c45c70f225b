using Godot;

namespace RenriMex.AssetBridge;

/// <summary>
/// Entry point the GDScript loader calls after it finds this assembly next to itself and
/// reflection-loads it.
/// </summary>
public static class Bridge
{
    /// <summary>
    /// The CONTRACT the loader checks BEFORE trusting this assembly.
    ///
    /// The .gd loader carries the same number and compares it to what Install is given, so a
    /// stale binary on either side refuses to register instead of serving assets through a
    /// policy from a different version.
    ///
    /// Bump it on ANY change to either side's behavior or to Install's signature.
    /// </summary>
    public const int ContractVersion = 5;

    /// <summary>
    /// Holds the loader registered this session; non-null means Install already succeeded and later
    /// calls return early.
    /// </summary>
    private static AssetBridgeLoader? _installed;

    /// <summary>Returns null on success, or a reason string the loader logs and walks away from.</summary>
    public static string? Install(
        int loaderContractVersion,
        System.Func<string, bool> owns,
        System.Func<string, bool> exists,
        System.Func<string, string?> resolve,
        string synthSentinel,
        string placeholderSentinel,
        System.Action<string> log,
        System.Action<string, string> served,
        bool describeScenes)
    {
        // FIRST, before anything is used: a signature change is not detectable as a thrown
        // exception (see ContractVersion above), so the number is the only check that works.
        if (loaderContractVersion != ContractVersion)
            return $"contract mismatch: loader speaks v{loaderContractVersion}, AshAssetBridge.dll speaks " +
                   $"v{ContractVersion}. One of the two binaries is stale. Refusing to register rather than " +
                   "serve assets through a policy from a different version.";

        // Checked after the version so a mismatch is reported as such; log and served may be null
        // and are null-checked where used.
        if (owns == null || exists == null || resolve == null
            || string.IsNullOrEmpty(synthSentinel) || string.IsNullOrEmpty(placeholderSentinel))
            return "install refused: the resolver delegates were not supplied";

        // ONCE per editor session, enforced here and not in the caller: a second Install call
        // is a no-op instead of a second registration.
        if (_installed != null)
            return null;

        // Any throw from construction or registration becomes a returned reason string, so the
        // loader logs it instead of failing its own load.
        try
        {
            var loader = new AssetBridgeLoader(owns, exists, resolve, synthSentinel, placeholderSentinel, log, served, describeScenes);
            // atFront puts this loader ahead of the built-in ones, so owned paths are claimed here
            // before any other loader sees them.
            ResourceLoader.AddResourceFormatLoader(loader, atFront: true);
            // Set only after registration succeeds, so a throw above leaves the next Install free
            // to try again.
            _installed = loader;
            if (log != null)
            {
                // Reads the version of the GodotSharp assembly this binary runs against; null if
                // the assembly carries none.
                var godotVersion = typeof(GodotObject).Assembly.GetName().Version?.ToString();
                log($"[assets] bridge registered (contract v{ContractVersion}, GodotSharp {godotVersion})");
            }
            return null;
        }
        catch (System.Exception e)
        {
            return "install threw " + e.GetType().Name + ": " + e.Message;
        }
    }
}
