namespace SerenityCore.Utilities.Enums;

/// <summary>
/// Logical pipeline stages shown while the full launch flow is running.
/// </summary>
public enum LauncherStage
{
    /// <summary>
    /// Runs first, so an outdated launcher stops the flow before any install work begins.
    /// </summary>
    CheckingForLauncherUpdates,
    /// <summary>
    /// Runs before the manifest and install steps, so a failed sign-in leaves files untouched.
    /// </summary>
    Authenticating,
    /// <summary>
    /// Fetches the manifest that the validation step compares installed files against.
    /// </summary>
    DownloadingManifest,
    /// <summary>
    /// Decides which of the install stages below need to run at all.
    /// </summary>
    ValidatingInstallation,

    // real work
    InstallingJava,
    InstallingMinecraft,
    InstallingNeoForge,
    SyncingMods,
    LaunchingGame,

    /// <summary>
    /// Final state after the game process has been started.
    /// </summary>
    Completed
}
