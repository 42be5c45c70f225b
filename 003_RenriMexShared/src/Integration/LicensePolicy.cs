using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.Shared.Integration;

/// <summary>
/// What each known licence actually permits, plus the rule the store package inherits.
///
/// A licence id not in <see cref="Known"/> is not deemed redistributable. It needs a reviewed
/// entry first. That default is the one that matters for a paid package: a font slipping in under
/// a licence nobody registered is exactly how a removal happens six months late.
///
/// A licence's terms are decided here, once, for all of RenriMex. Packaging
/// compares ids; it never interprets terms itself.
/// </summary>
public static class LicensePolicy
{
    public const string OwnWork = "own-work";

    /// <param name="Redistributable">May be sold inside a paid package at all.</param>
    /// <param name="AttributionRequired">Must carry its licence text and credit wherever it ships.</param>
    /// <param name="Caution">What a human has to check. Empty when the terms are plain.</param>
    public readonly record struct Terms(bool Redistributable, bool AttributionRequired, string Caution);

    /// <summary>
    /// Case-insensitive, so "Own work" and "own-work" style spellings of the same id match
    /// regardless of which spelling a source used.
    /// </summary>
    private static readonly Dictionary<string, Terms> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // CC0 and other waivers: nothing attached, nothing required.
            [OwnWork] = new(true, false, ""),
            ["CC0-1.0"] = new(true, false, ""),
            ["Unlicense"] = new(true, false, ""),
            ["PD"] = new(true, false, ""),

            // Permissive: fine to ship, fine to paste a notice for.
            ["MIT"] = new(true, true, ""),
            ["Apache-2.0"] = new(true, true, ""),
            ["BSD-3-Clause"] = new(true, true, ""),

            // Redistributable in a package, but the catalog has to say what it is.
            ["OFL-1.1"] = new(true, true,
                "a font under OFL may not be sold on its own and keeps its name reserved"),
            ["CC-BY-3.0"] = new(true, true, ""),

            // Attribution, and share-alike which travels with the asset into the whole package.
            ["CC-BY-4.0"] = new(true, true, ""),
            ["CC-BY-SA-4.0"] = new(true, true,
                "share-alike: a mod shipping this may have to be licensed share-alike too — check before publishing"),

            // The two paid-store traps. Non-commercial cannot be given to paying buyers at all;
            // no-derivatives means a conversion or retexture is a derivative. Flagged as not
            // redistributable, with the reason spelled out for a human.
            ["CC-BY-NC-4.0"] = new(false, true,
                "non-commercial: unsettled for a mod shipped alongside a paid game"),
            ["CC-BY-ND-4.0"] = new(false, true,
                "no-derivatives: converting or retexturing the asset is a derivative"),

            // Never redistributable, for anyone.
            ["proprietary"] = new(false, false, "proprietary: not licensed for redistribution"),
            ["study-only"] = new(false, false,
                "study only: bought as reference, never to ship inside a mod"),
            ["unreleasable"] = new(false, false, "marked unreleasable by whoever ingested it"),
        };

    /// <summary>Null for a licence with no reviewed entry, which callers treat as not redistributable.</summary>
    public static Terms? Lookup(string? license)
        => string.IsNullOrWhiteSpace(license)
            ? null
            : Known.TryGetValue(license.Trim(), out Terms terms) ? terms : null;

    /// <summary>
    /// This compares against OwnWork with the same trimming and case rule as Lookup. A null licence
    /// yields false.
    /// </summary>
    public static bool IsOwnWork(string? license)
        => string.Equals(license?.Trim(), OwnWork, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every reviewed licence id, for intake to offer instead of a typo going in unchecked.</summary>
    public static IEnumerable<string> KnownIds => Known.Keys.OrderBy(static x => x, StringComparer.Ordinal);
}
