namespace RenriMex.Shared.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// A result that distinguishes success from failure <i>and</i> carries non-fatal warnings, so every load path
/// reports failure the same way. The error is a plain message string.
/// </summary>
public sealed class LoadResult<T>
{
	public bool Ok { get; }
	public T? Value { get; }
	public IReadOnlyList<string> Warnings { get; }

	/// <summary>Non-null exactly when <see cref="Ok"/> is false.</summary>
	public string? Error { get; }

	/// <summary>
	/// Callers build instances only through Success and Failure, which keep Error null exactly when
	/// Ok is true.
	/// </summary>
	private LoadResult(bool ok, T? value, string? error, IReadOnlyList<string> warnings)
	{
		Ok = ok;
		Value = value;
		Error = error;
		Warnings = warnings;
	}

	public static LoadResult<T> Success(T value, IReadOnlyList<string>? warnings = null)
		=> new(true, value, null, warnings ?? Array.Empty<string>());

	/// <summary>
	/// A blank warning is dropped, so HasWarnings stays false.
	/// </summary>
	public static LoadResult<T> Success(T value, string warning)
		=> new(true, value, null, string.IsNullOrWhiteSpace(warning) ? Array.Empty<string>() : new[] { warning });

	/// <summary>
	/// A failure always has no warnings and a default Value.
	/// </summary>
	public static LoadResult<T> Failure(string error) => new(false, default, error, Array.Empty<string>());

	/// <summary>True when the value loaded but there are warnings worth surfacing.</summary>
	public bool HasWarnings => Ok && Warnings.Count > 0;

	public override string ToString()
		=> Ok ? (Warnings.Count > 0 ? $"Success with {Warnings.Count} warning(s)" : "Success") : $"Failure: {Error}";
}
