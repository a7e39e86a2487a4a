using SerenityCore.Models.Manifests;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Provides access to Serenity manifest data and operations.
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// Gets the remote Serenity manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The downloaded <see cref="ManifestModel"/>.</returns>
    Task<ManifestModel> GetSerenityManifestAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the local Serenity manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The local <see cref="ManifestModel"/>.</returns>
    Task<ManifestModel?> GetLocalSerenityManifestAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the launcher-owned installed mods manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The installed mods manifest.</returns>
    Task<InstalledModsManifestModel> GetInstalledModsManifestAsync(
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the launcher's manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The downloaded <see cref="LauncherManifestModel"/>.</returns>
    Task<LauncherManifestModel> GetLauncherManifestAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the local launcher manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The local <see cref="LauncherManifestModel"/>.</returns>
    Task<LauncherManifestModel?> GetLocalLauncherManifestAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the remote launcher's manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The downloaded <see cref="LauncherManifestModel"/>.</returns>
    Task<LauncherManifestModel> GetRemoteLauncherManifestAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets only the version from the remote Serenity manifest.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The downloaded <see cref="Version"/>.</returns>
    Task<Version> GetRemoteSerenityManifestVersionAsync(CancellationToken cancellationToken = default);
}
