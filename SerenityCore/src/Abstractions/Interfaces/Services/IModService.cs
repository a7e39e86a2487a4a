using SerenityCore.Installation;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Progress;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Mod installation; the result is recorded in the launcher-owned installed mods manifest instead
/// of being returned.
/// </summary>
public interface IModService
{
    /// <summary>
    /// Processes all Serenity mod files and writes the launcher-owned installed mods manifest.
    /// </summary>
    /// <param name="manifest">The remote manifest.</param>
    /// <param name="environment">The current installation environment.</param>
    /// <param name="progress">An optional progress reporter.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    Task ProcessModsAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
