namespace Launcher;

/// <summary>
/// Updates the launcher executable itself, apart from the game files that IPatchService handles.
/// </summary>
public interface ILauncherUpdateService
{
    /// <summary>True when the running exe is older than the published launcher.</summary>
    bool IsUpdateAvailable(PatchManifest manifest);

    /// <summary>Downloads the new exe and restarts into it.</summary>
    Task UpdateAndRestartAsync(LauncherRelease release, CancellationToken ct);

    /// <summary>Deletes what a previous update left behind.</summary>
    void CleanupPreviousVersion();
}
