namespace BranoLia;

/// <summary>
/// Gates premium apps behind an entitlement.
///
/// The catalog's "premium" flag means the app is planned, not purchasable yet, so nothing
/// is locked. No payment logic, no dummy licences.
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// The appId argument is not consulted; every id returns true.
    /// </summary>
    public static bool IsUnlocked(string appId)
    {
        // Premium now means only "not purchasable yet" — nothing is, so nothing is locked.
        return true;
    }

    // No entitlement-unlock phrasing anywhere (there's nothing to buy) — the card already
    // carries the real state, this only answers a direct gate.
    public static string LockMessage(string appId)
    {
        // The same text for every appId.
        return "Available in a future version.";
    }
}
