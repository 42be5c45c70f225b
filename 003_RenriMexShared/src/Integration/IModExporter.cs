using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration;

/// <summary>Turns a definition bundle into a game mod; implementations are told apart by <see cref="Id"/>.</summary>
public interface IModExporter
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>Writes the mod for <paramref name="bundle"/> under <paramref name="modRoot"/>; the folder written, or null on failure.</summary>
    string Export(string modRoot, string modName, DefinitionBundle bundle);
}

/// <summary>The kind of asset a definition names: what folder and what file types it is looked for in.</summary>
public enum AssetKind
{
    Icon,
    Audio,
    Model,
}

/// <summary>Where an exporter finds the files a bundle's asset specs name (a mod folder, or an asset index).</summary>
public interface IAssetSource
{
    ResolvedAsset Resolve(string spec, AssetKind kind);
    string Describe();
}
