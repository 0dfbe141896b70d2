namespace Launcher;

/// <summary>State of the game server.</summary>
public enum ServerState
{
    /// <summary>
    /// The first member is the default value, so an unset state reads as Unknown.
    /// </summary>
    Unknown,
    Online,
    Maintenance,
    Offline,
}

/// <summary>
/// Meant to be called in order: fetch the manifest, find the outdated files against it, then apply
/// exactly that list.
/// </summary>
public interface IPatchService
{
    /// <summary>Downloads the remote patch manifest.</summary>
    Task<PatchManifest> GetManifestAsync(CancellationToken ct);

    /// <summary>Finds the local files that differ from the manifest.</summary>
    Task<IReadOnlyList<PatchFile>> FindOutdatedAsync(
        PatchManifest manifest,
        string gameDir,
        bool verifyAll,
        IProgress<PatchProgress> progress,
        CancellationToken ct);

    /// <summary>Downloads the outdated files into the game dir.</summary>
    Task ApplyAsync(
        PatchManifest manifest,
        IReadOnlyList<PatchFile> files,
        string gameDir,
        IProgress<PatchProgress> progress,
        CancellationToken ct);
}
