namespace SerenityCore.States;

/// <summary>
/// Launcher readiness state determined by startup validation.
/// </summary>
public enum LaunchState
{
    /// <summary>Launcher is currently validating manifests and installation state.</summary>
    Checking,
    /// <summary>All required artifacts match manifests; game can be started.</summary>
    Ready,
    /// <summary>Launcher version is outdated and an update is required.</summary>
    LauncherNeedsUpdate,
    /// <summary>
    /// No valid signed-in account; sign-in must finish before the game can start.
    /// </summary>
    NeedAuthenticating,
    /// <summary>Minecraft assets are missing or outdated and need installation.</summary>
    InstallMinecraft,
    /// <summary>NeoForge loader is missing or outdated and needs installation.</summary>
    InstallNeoforge,
    /// <summary>User-managed mods are out of sync and require downloading/approval.</summary>
    SyncMods
}
