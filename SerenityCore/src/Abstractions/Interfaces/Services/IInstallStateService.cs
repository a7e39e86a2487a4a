using SerenityCore.Installation;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Provides the current launcher installation state.
/// </summary>
public interface IInstallStateService
{
    /// <summary>
    /// Gets the current installation environment by inspecting the local machine state.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>
    /// A task that resolves to an <see cref="InstallEnvironment" /> describing the current installation state.
    /// </returns>
    Task<InstallEnvironment> GetCurrentEnvironmentAsync(CancellationToken cancellationToken = default);
}
