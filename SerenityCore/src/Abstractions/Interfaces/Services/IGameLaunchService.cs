using SerenityCore.Installation;
using SerenityCore.Models.Manifests;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Starts the game from an installed environment; install work is expected to be done first.
/// </summary>
public interface IGameLaunchService
{
    /// <summary>
    /// Launches the Minecraft game using the specified manifest and installation environment.
    /// </summary>
    Task LaunchAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        System.Threading.CancellationToken cancellationToken = default);
}
