namespace Launcher;

/// <summary>The result of diffing an inventory against the current manifest: what
/// to upload and the manifest to publish. <paramref name="Changed"/> holds the
/// changed files; <paramref name="UploadBytes"/> is the total bytes to upload.</summary>
public sealed record PatchPlan(
    PatchManifest Manifest,
    PatchManifest? Previous,
    string GameDir,
    string LauncherExe,
    string OutDir,
    IReadOnlyList<PatchFile> Changed,
    IReadOnlyList<string> Removed,
    long UploadBytes,
    IReadOnlySet<string> PublishedBlobs)
{
    /// <summary>
    /// Both hashes null counts as unchanged; a launcher appearing or disappearing counts as
    /// changed.
    /// </summary>
    public bool LauncherChanged => Manifest.Launcher?.Sha256 != Previous?.Launcher?.Sha256;
    /// <summary>
    /// Without a previous manifest, the plan always needs publishing.
    /// </summary>
    public bool HasChanges => Previous is null || Changed.Count > 0 || Removed.Count > 0 || LauncherChanged;
}
