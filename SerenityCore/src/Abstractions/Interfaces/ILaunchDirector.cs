using SerenityCore.Models.Results;
using SerenityCore.States;

namespace SerenityCore.Abstractions.Interfaces;

/// <summary>
/// Defines the GUI-facing contract for launcher orchestration.
/// </summary>
public interface ILaunchDirector
{
    /// <summary>
    /// GUI-facing state flags, read alongside CurrentPlan.
    /// </summary>
    bool CanRun { get; }
    bool NeedsUpdating { get; }
    bool IsUpdatingLauncher { get; }
    /// <summary>
    /// Gets the most recently produced launch plan.
    /// </summary>
    LaunchPlan CurrentPlan { get; }

    /// <summary>
    /// Evaluates the current state of the launcher environment and produces a launch plan.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the evaluation operation.</param>
    /// <returns>A <see cref="LaunchPlan"/> describing whether installation work is required.</returns>
    Task<LaunchPlan> EvaluateAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Executes required installation or update operations for the Minecraft environment.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the installation operation.</param>
    /// <param name="progress">
    /// An optional callback used to receive launcher progress updates during installation or update operations.
    /// </param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task<InstallOrUpdateResult> InstallOrUpdateAsync(
        CancellationToken cancellationToken = default,
        IProgress<Models.Progress.LauncherProgress>? progress = null);
    
    /// <summary>
    /// Starts the Minecraft game.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the launch operation.</param>
    /// <returns>A task representing the asynchronous launch operation.</returns>
    Task LaunchAsync(CancellationToken cancellationToken = default);
}
