using System;
using System.IO;
using System.Text.Json;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using Godot;

namespace RenriMex.Shared.Integration;

/// <summary>
/// Parses an asset-index JSON file into an <see cref="AssetIndex"/>.
/// Purely declarative: it reads a file, never introspects assets.
/// </summary>
public static class AssetIndexReader
{
    private const string Source = "AssetIndex";

    /// <summary>Reads and parses an asset index from an absolute or base-relative path.
    /// Never throws — returns a failed <see cref="LoadResult{T}"/> instead.</summary>
    public static LoadResult<AssetIndex> Read(string path)
    {
        try
        {
            string global = ProjectSettings.GlobalizePath(path);
            string resolved = File.Exists(global) ? global : path;
            if (!File.Exists(resolved))
                return LoadResult<AssetIndex>.Failure($"Index not found at '{path}'.");

            string json = File.ReadAllText(resolved);
            // JSON null deserialises to null rather than throwing, so it is reported as its own
            // failure.
            AssetIndex? index = JsonSerializer.Deserialize<AssetIndex>(json, AshJson.Default);
            if (index is null)
                return LoadResult<AssetIndex>.Failure("Parsed index was null.");

            AshLog.Info(Source, $"Loaded asset index for mod '{index.Mod}' with {index.Assets.Count} assets.");
            return LoadResult<AssetIndex>.Success(index);
        }
        catch (Exception ex)
        {
            AshLog.Exception(Source, $"Failed to read asset index '{path}'", ex);
            // Every exception, including malformed JSON and IO errors, is logged and returned as a
            // failure.
            return LoadResult<AssetIndex>.Failure(ex.Message);
        }
    }
}
