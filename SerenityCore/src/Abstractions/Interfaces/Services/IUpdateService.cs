using System.Threading;
using System.Threading.Tasks;
using SerenityCore.Models.Manifests;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Defines a contract for managing launcher updates and update manifest validation.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Returns true when the installed launcher version is behind the published manifest; a failed
    /// check should not be read as up to date.
    /// </summary>
    Task<bool> DoesLauncherNeedUpdating(CancellationToken cancellationToken);

    /// <summary>
    /// Starts the external updater for the given manifest; the caller should expect the launcher to
    /// exit once the updater takes over.
    /// </summary>
    Task LaunchUpdaterAsync(LauncherManifestModel newManifest, CancellationToken cancellationToken);
}
