using CmlLib.Core.Installers;
using SerenityCore.Installation;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Results;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Defines the game installation contract responsible for Minecraft setup.
/// </summary>
public interface IGameInstallService
{
    /// <summary>
    /// Ensures the required Minecraft version is downloaded and available.
    /// </summary>
    /// <param name="manifest">The remote Serenity manifest.</param>
    /// <param name="environment">The current installation environment.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    /// <param name="minecraftProgress">An optional handler used to receive installation progress reporting.</param>
    /// <param name="byteProgress">An optional handler used to receive byte progress reporting.</param>
    Task EnsureMinecraftInstalledAsync(ManifestModel manifest, InstallEnvironment environment,
        CancellationToken cancellationToken = default, EventHandler<InstallerProgressChangedEventArgs>? minecraftProgress = null,
        EventHandler<CmlLib.Core.ByteProgress>? byteProgress = null);

    /// <summary>
    /// Ensures the required NeoForge version is installed.
    /// </summary>
    /// <param name="manifest">The remote Serenity manifest.</param>
    /// <param name="environment">The current installation environment.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    /// <param name="progress"> An optional callback used to receive installation progress reporting.</param>
    /// <param name="byteProgress">An optional callback used to receive byte progress reporting.</param>
    Task EnsureNeoForgeInstalledAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken = default, IProgress<InstallerProgressChangedEventArgs>? progress = null, IProgress<CmlLib.Core.ByteProgress>? byteProgress = null);

    /// <summary>
    /// Verifies the presence and integrity of all required game files.
    /// </summary>
    /// <param name="manifest">The remote Serenity manifest.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    Task VerifyFilesAsync(ManifestModel manifest, CancellationToken cancellationToken = default);
}
