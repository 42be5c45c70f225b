namespace RenriMex.Shared.Core;

using System;
using System.IO;
using System.Text;

/// <summary>
/// The small set of defensive primitives the tools share: HTML escaping, archive entry guards and file name
/// sanitising.
/// </summary>
public static class AshSecure
{
	/// <summary>
	/// Escapes the five HTML metacharacters so untrusted text can be interpolated into generated markup without
	/// becoming markup.
	/// </summary>
	public static string HtmlEscape(string? value)
	{
		if (string.IsNullOrEmpty(value))
			return "";

		return value
			.Replace("&", "&amp;")
			.Replace("<", "&lt;")
			.Replace(">", "&gt;")
			.Replace("\"", "&quot;")
			.Replace("'", "&#39;");
	}

	/// <summary>
	/// Zip-slip / absolute-path / escape guard for archive entry names: extracting an archive by entry name alone
	/// would let a crafted entry write anywhere the user can write.
	/// </summary>
	/// <returns>
	/// <c>false</c> for an empty name, an absolute path, a slash-rooted, drive-qualified or home-relative path, or a
	/// <c>..</c> segment.
	/// </returns>
	public static bool IsSafeRelativeEntry(string? entryPath)
	{
		if (string.IsNullOrWhiteSpace(entryPath))
			return false;

		string normalized = entryPath.Replace('\\', '/').Trim();

		if (normalized.StartsWith("/"))
			return false;
		// Any colon is rejected, which covers drive letters such as C:x and also names that merely
		// contain one.
		if (normalized.Contains(":"))
			return false;
		if (normalized.StartsWith("~"))
			return false;
		// The raw name is also checked so the current platform's own rooting rules apply.
		if (Path.IsPathRooted(entryPath))
			return false;

		foreach (string segment in normalized.Split('/'))
		{
			if (segment == "..")
				return false;
		}

		return true;
	}

	/// <summary>
	/// Resolves <paramref name="relative"/> under <paramref name="root"/> and confirms the resolved path cannot have
	/// escaped the root. Defence in depth behind <see cref="IsSafeRelativeEntry"/>: this verifies the <i>resolved</i>
	/// path.
	/// </summary>
	public static bool TryResolveWithin(string root, string relative, out string fullPath)
	{
		fullPath = "";

		try
		{
			if (string.IsNullOrWhiteSpace(root) || !IsSafeRelativeEntry(relative))
				return false;

			// Path.GetFullPath normalises BOTH operands the same way, so the containment
			// comparison below is between two FullPath-normal strings and cannot disagree on separators.
			string rootFull = Path.GetFullPath(root);
			string candidate = Path.GetFullPath(Path.Combine(rootFull, relative));
			string normalizedRoot = rootFull.EndsWith(Path.DirectorySeparatorChar)
				? rootFull
				: rootFull + Path.DirectorySeparatorChar;

			// The trailing separator stops a sibling such as root-other from matching a root named
			// root.
			if (!candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
				return false;

			fullPath = candidate;
			return true;
		}
		catch
		{
			fullPath = "";
			return false;
		}
	}

	/// <summary>A lossy convenience form for display. Callers that assign to a path must use the Try form.</summary>
	public static string ResolveWithinOrEmpty(string root, string relative)
		=> TryResolveWithin(root ?? "", relative, out string resolved) ? resolved : "";

	/// <summary>
	/// Sanitises a mod-supplied name for use as a single path segment. Filters on
	/// <see cref="char.IsLetterOrDigit(char)"/> — NOT a-z/0-9 — so names in other scripts are kept instead of
	/// collapsing into indistinguishable underscores. The result is lower-cased and at most 80 characters long.
	/// </summary>
	public static string SafeFileName(string? name, string fallback = "mod")
	{
		if (string.IsNullOrWhiteSpace(name))
			return fallback;

		StringBuilder sb = new(name.Length);
		string trimmed = name.Trim().ToLowerInvariant();
		foreach (char c in trimmed)
		{
			// Every other character, including dot and space, becomes an underscore, so "My
			// Mod.v2" becomes "my_mod_v2".
			sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
		}

		string collapsed = sb.ToString().Trim('_');
		// NEVER an empty string: callers join the result into a path.
		if (string.IsNullOrEmpty(collapsed))
			return fallback;
		// Truncation comes after trimming, so a result cut at 80 characters may end in an
		// underscore.
		return collapsed.Length > 80 ? collapsed[..80] : collapsed;
	}
}
