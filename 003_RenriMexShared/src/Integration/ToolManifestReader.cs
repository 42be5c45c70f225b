/*
 * Loads a tool manifest from a Godot-style or plain file path, checks that it has an id, and
 * reports every outcome through a LoadResult instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using RenriMex.Shared.Contracts;
using RenriMex.Shared.Core;
using Godot;

namespace RenriMex.Shared.Integration;

public static class ToolManifestReader
{
    private const string Source = "ToolManifest";

    public static LoadResult<ToolManifest> Read(string path)
    {
        try
        {
            string abs = ProjectSettings.GlobalizePath(path);
            // If the globalized path doesn't exist, the original string is tried as given, so both
            // engine-style and plain filesystem paths resolve.
            string resolved = System.IO.File.Exists(abs) ? abs : path;
            if (!System.IO.File.Exists(resolved))
            {
                return LoadResult<ToolManifest>.Failure($"Manifest not found at '{path}'.");
            }
            string text = System.IO.File.ReadAllText(resolved);
            ToolManifest? manifest = JsonSerializer.Deserialize<ToolManifest>(text, AshJson.Default);
            if (manifest == null)
            {
                return LoadResult<ToolManifest>.Failure("Parsed manifest was null.");
            }

            // Deserializing without error is not enough: a blank or whitespace-only id also fails.
            if (string.IsNullOrWhiteSpace(manifest.Id))
            {
                return LoadResult<ToolManifest>.Failure("Manifest is missing required 'id'.");
            }

            return LoadResult<ToolManifest>.Success(manifest);
        }
        catch (Exception ex)
        {
            // Read, parse and deserialization errors are logged under the ToolManifest source and
            // returned as a failure carrying the exception message.
            AshLog.Exception(Source, $"Failed to read tool manifest '{path}'", ex);
            return LoadResult<ToolManifest>.Failure(ex.Message);
        }
    }
}
