using System.Threading;
using System.Threading.Tasks;
using SerenityCore.Models.Configuration;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Defines a contract for managing and persisting application settings.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Application settings grouped by launcher-level concerns.
    /// </summary>
    LauncherOptions LauncherOptions { get; }

    /// <summary>
    /// Application settings grouped by game runtime concerns.
    /// </summary>
    GameOptions GameOptions { get; }

    /// <summary>
    /// Marks whether the next install or update run reinstalls even when existing files already
    /// match, and saves the flag.
    /// </summary>
    Task SetForceReinstallAsync(bool value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the version to launch next and saves it, so later readiness checks compare against
    /// this value.
    /// </summary>
    Task UpdateLaunchVersionAsync(string newVersion, CancellationToken cancellationToken = default);

    #region Game Options

    /// <summary>
    /// Updates the minimum RAM allocated to the game and saves settings.
    /// </summary>
    Task SetMinimumRamMbAsync(int minimumRamMb, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the maximum RAM allocated to the game and saves settings.
    /// </summary>
    Task SetMaximumRamMbAsync(int maximumRamMb, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates screen resolution settings and saves.
    /// </summary>
    Task SetResolutionAsync(int screenWidth, int screenHeight, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates fullscreen mode setting and saves.
    /// </summary>
    Task SetFullscreenAsync(bool fullscreen, CancellationToken cancellationToken = default);

    #endregion

    /// <summary>
    /// Serializes and writes current settings to disk.
    /// </summary>
    Task SaveLauncherOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads settings from disk and updates current settings.
    /// </summary>
    Task LoadLauncherOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Serializes and writes current settings to disk.
    /// </summary>
    Task SaveGameOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads settings from disk and updates current settings.
    /// </summary>
    Task LoadGameOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads everything from both Launcher and Game settings into the shared <see cref="LauncherOptions"/> and <see cref="GameOptions"/> object.
    /// </summary>
    Task LoadAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves everything from the shared <see cref="LauncherOptions"/> and <see cref="GameOptions"/> object into both Launcher and Game settings
    /// </summary>
    Task SaveAllAsync(CancellationToken cancellationToken = default);
}
