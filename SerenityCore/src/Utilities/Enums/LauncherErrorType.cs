namespace SerenityCore.Utilities.Enums;

/// <summary>
/// Categories of errors that can occur while the launcher is running.
/// </summary>
public enum LauncherErrorType
{
    /// <summary>
    /// General fallback jesus take the wheel.
    /// </summary>
    Unknown,

    /// <summary>
    /// Stuff like: no internet, timeouts, DNS issues.
    /// </summary>
    Network,

    /// <summary>
    /// Problems downloading or reading version manifests.
    /// </summary>
    Manifest,

    /// <summary>
    /// Microsoft / Mojang account validation or full auth failure.
    /// </summary>
    Authentication,

    /// <summary>
    /// Failures while downloading game or NeoForge files.
    /// </summary>
    Download,

    /// <summary>
    /// Extraction, validation, missing files, corrupted installs.
    /// </summary>
    Installation,

    /// <summary>
    /// Launcher self-update steps.
    /// </summary>
    Update,

    /// <summary>
    /// Failing to complete the final game launch step.
    /// </summary>
    Launch,

    /// <summary>
    /// Configuration and settings failures.
    /// </summary>
    Configuration,

    /// <summary>
    /// Stuff like: user cancellations/aborts.
    /// </summary>
    Cancelled
}
