using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CmlLib.Core;
using CmlLib.Core.Installers;

using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Progress;
using SerenityCore.Models.Configuration;
using SerenityCore.States;
using SerenityCore.Models.Results;
using SerenityCore.Installation;

namespace SerenityCore;

/// <summary>
/// Coordinates the full launcher lifecycle.
///
/// Responsibilities:
/// - evaluates the current launcher state
/// - determines what needs to happen next
/// - applies install/update progression
/// - hands off self-update work when required
/// - launches the game when ready
/// </summary>
public sealed class LaunchDirector : ILaunchDirector
{
    private readonly IManifestService _manifestService;
    private readonly IUpdateService _updateService;
    private readonly IInstallStateService _installStateService;
    private readonly IModService _modService;
    private readonly IGameLaunchService _gameLaunchService;
    private readonly IGameInstallService _gameInstallService;
    private readonly ISettingsService _settingsService;
    private readonly IAuthService _authService;
    private readonly LauncherOptions _options;
    private readonly ILogger<LaunchDirector> _logger;
    /// <summary>
    /// The forced steps already run by the current install or update, so each runs once.
    /// </summary>
    private readonly HashSet<LaunchState> _forcedStepsDone = new();

    /// <summary>
    /// Indicates whether the current launcher plan allows the game to be launched.
    /// </summary>
    public bool CanRun { get; private set; }

    /// <summary>
    /// Indicates whether the current launcher plan requires some kind of install, update,
    /// repair, or updater handoff before the game can be launched.
    /// </summary>
    public bool NeedsUpdating { get; private set; }

    /// <summary>
    /// The most recently evaluated launcher plan.
    /// </summary>
    public LaunchPlan? CurrentPlan { get; private set; }

    /// <summary>
    /// Indicates whether the current plan requires the main GUI process to hand off to the updater.
    /// </summary>
    public bool IsUpdatingLauncher { get; private set; }

    /// <summary>
    /// Creates a new launcher director.
    /// </summary>
    public LaunchDirector(
        IManifestService manifestService,
        IUpdateService updateService,
        IInstallStateService installStateService,
        IModService modService,
        IGameLaunchService gameLaunchService,
        IGameInstallService gameInstallService,
        ISettingsService settingsService,
        IAuthService authService,
        LauncherOptions options,
        ILogger<LaunchDirector> logger)
    {
        // Every dependency is required; construction fails immediately rather than at first use
        // deep inside a workflow step.
        _manifestService = manifestService ?? throw new ArgumentNullException(nameof(manifestService));
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _installStateService = installStateService ?? throw new ArgumentNullException(nameof(installStateService));
        _modService = modService ?? throw new ArgumentNullException(nameof(modService));
        _gameLaunchService = gameLaunchService ?? throw new ArgumentNullException(nameof(gameLaunchService));
        _gameInstallService = gameInstallService ?? throw new ArgumentNullException(nameof(gameInstallService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Evaluates the current launcher state and updates internal readiness flags.
    /// </summary>
    public async Task<LaunchPlan> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation("Evaluating launcher state.");

        var launcherNeedsUpdate =
            await _updateService.DoesLauncherNeedUpdating(cancellationToken)
                                .ConfigureAwait(false);

        // A launcher update takes precedence over everything else; the manifest, environment and
        // sign-in checks are skipped, so the plan returned here says nothing about the game's
        // state.
        if (launcherNeedsUpdate)
        {
            _logger.LogInformation("Launcher update is required.");

            var launcherUpdatePlan = new LaunchPlan(
                launcherNeedsUpdate: true,
                minecraftNeedsInstallOrUpdate: false,
                neoforgeNeedsInstallOrUpdate: false,
                modsNeedSync: false,
                needAuthenticating: false);

            ApplyPlan(launcherUpdatePlan);
            return launcherUpdatePlan;
        }

        var manifest =
            await EnsureCurrentManifestAsync(cancellationToken)
                .ConfigureAwait(false);

        var environment =
            await _installStateService.GetCurrentEnvironmentAsync(cancellationToken)
                                      .ConfigureAwait(false);

        var needAuthenticating =
            !(await _authService.IsAuthenticatedAsync(cancellationToken)
                                .ConfigureAwait(false));

        // Version checks are case-insensitive exact matches, so a manifest of "1.21.1" against an
        // installed "1.21" still counts as out of date. A missing install counts as out of date
        // regardless of the stored version.
        var minecraftNeedsInstallOrUpdate =
            IsForced(LaunchState.InstallMinecraft)
            || !environment.MinecraftInstalled
            || !string.Equals(environment.MinecraftVersion, manifest.MinecraftVersion, StringComparison.OrdinalIgnoreCase);

        var neoforgeNeedsInstallOrUpdate =
            IsForced(LaunchState.InstallNeoforge)
            || !environment.NeoforgedInstalled
            || !string.Equals(environment.NeoforgedVersion, manifest.NeoforgedVersion, StringComparison.OrdinalIgnoreCase);

        var modsNeedSync =
            IsForced(LaunchState.SyncMods) || DoModsNeedSync(manifest, environment);

        var plan = new LaunchPlan(
            launcherNeedsUpdate: false,
            minecraftNeedsInstallOrUpdate: minecraftNeedsInstallOrUpdate,
            neoforgeNeedsInstallOrUpdate: neoforgeNeedsInstallOrUpdate,
            modsNeedSync: modsNeedSync,
            needAuthenticating: needAuthenticating);

        _logger.LogInformation(
            "Launcher evaluation completed. State: {State}, NeedAuthenticating: {NeedAuthenticating}, ForceReinstall: {ForceReinstall}, MinecraftNeedsInstallOrUpdate: {MinecraftNeedsInstallOrUpdate}, NeoForgeNeedsInstallOrUpdate: {NeoForgeNeedsInstallOrUpdate}, ModsNeedSync: {ModsNeedSync}",
            plan.State,
            needAuthenticating,
            _options.ForceReinstall,
            minecraftNeedsInstallOrUpdate,
            neoforgeNeedsInstallOrUpdate,
            modsNeedSync);

        ApplyPlan(plan);
        return plan;
    }

    /// <summary>
    /// Executes the install/update/authentication sequence until the launcher
    /// is in a runnable state.
    ///
    /// If the launcher itself needs updating first, this method hands off that
    /// work to the updater service and exits cleanly.
    /// </summary>
    public async Task<InstallOrUpdateResult> InstallOrUpdateAsync(
        CancellationToken cancellationToken = default,
        IProgress<LauncherProgress>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cleared on every run so a flag left over from an earlier handoff does not carry into
        // this one.
        IsUpdatingLauncher = false;
        _forcedStepsDone.Clear();

        _logger.LogInformation("Starting install or update workflow.");

        ReportProgress(
            progress,
            LaunchState.Checking,
            "Checking launcher state...");

        var plan = await EvaluateAsync(cancellationToken).ConfigureAwait(false);

        // Each pass handles only the single state the plan reports, then re-evaluates from
        // scratch, so work happens one step at a time in whatever priority LaunchPlan.State gives.
        // If a step finishes without changing what EvaluateAsync sees, the same state comes back
        // and the loop keeps repeating it; only cancellation or an exception ends it then. A step
        // forced by ForceReinstall is recorded once it has run, so it is not forced again.
        while (!plan.CanRun)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("Processing launch state {LaunchState}.", plan.State);

            switch (plan.State)
            {
                case LaunchState.LauncherNeedsUpdate:
                    // Set before the updater starts, so ApplyPlan below logs the handoff and
                    // callers can see it even if LaunchUpdaterAsync throws.
                    IsUpdatingLauncher = true;
                    _logger.LogWarning("Launcher updater handoff is beginning.");

                    ReportProgress(
                        progress,
                        LaunchState.LauncherNeedsUpdate,
                        "Launching updater...");

                    var launcherManifest =
                        await _manifestService.GetLauncherManifestAsync(cancellationToken)
                                              .ConfigureAwait(false);

                    await _updateService.LaunchUpdaterAsync(launcherManifest, cancellationToken)
                                        .ConfigureAwait(false);

                    ApplyPlan(plan);

                    _logger.LogInformation(
                        "Updater launched successfully. Returning UpdaterLaunched result.");

                    // Returns without the final runnable check; the caller is expected to let the
                    // updater take over rather than launch the game.
                    return InstallOrUpdateResult.UpdaterLaunched;

                case LaunchState.NeedAuthenticating:
                    _logger.LogInformation("Authentication is required.");

                    ReportProgress(
                        progress,
                        LaunchState.NeedAuthenticating,
                        "Signing in...");

                    await _authService.AuthenticateAsync(cancellationToken)
                                      .ConfigureAwait(false);

                    _logger.LogInformation("Authentication completed successfully.");
                    break;

                case LaunchState.InstallMinecraft:
                    _logger.LogInformation("Minecraft installation or repair is required.");

                    ReportProgress(
                        progress,
                        LaunchState.InstallMinecraft,
                        "Preparing Minecraft installation...");

                    // Manifest and environment are fetched again for each step because an earlier
                    // step in the same run may have changed what is installed.
                    var minecraftInstallManifest =
                        await EnsureCurrentManifestAsync(cancellationToken)
                            .ConfigureAwait(false);

                    var minecraftInstallEnvironment =
                        await _installStateService.GetCurrentEnvironmentAsync(cancellationToken)
                                                  .ConfigureAwait(false);

                    // The Minecraft installer takes event handlers while the NeoForge installer
                    // takes IProgress; both are null when no progress sink was given, so the
                    // installers run without reporting.
                    EventHandler<InstallerProgressChangedEventArgs>? minecraftFileProgress =
                        CreateMinecraftFileProgressHandler(progress);

                    EventHandler<ByteProgress>? minecraftByteProgress =
                        CreateMinecraftByteProgressHandler(progress);

                    await _gameInstallService.EnsureMinecraftInstalledAsync(
                        minecraftInstallManifest,
                        minecraftInstallEnvironment,
                        cancellationToken,
                        minecraftFileProgress,
                        minecraftByteProgress)
                        .ConfigureAwait(false);

                    _logger.LogInformation("Minecraft installation or repair step completed.");
                    break;

                case LaunchState.InstallNeoforge:
                    _logger.LogInformation("NeoForge installation or repair is required.");

                    ReportProgress(
                        progress,
                        LaunchState.InstallNeoforge,
                        "Preparing NeoForge installation...");

                    var neoForgeInstallManifest =
                        await EnsureCurrentManifestAsync(cancellationToken)
                            .ConfigureAwait(false);

                    var neoForgeInstallEnvironment =
                        await _installStateService.GetCurrentEnvironmentAsync(cancellationToken)
                                                  .ConfigureAwait(false);

                    IProgress<InstallerProgressChangedEventArgs>? neoForgeFileProgress =
                        CreateNeoForgeFileProgress(progress);

                    IProgress<ByteProgress>? neoForgeByteProgress =
                        CreateNeoForgeByteProgress(progress);

                    await _gameInstallService.EnsureNeoForgeInstalledAsync(
                        neoForgeInstallManifest,
                        neoForgeInstallEnvironment,
                        cancellationToken,
                        neoForgeFileProgress,
                        neoForgeByteProgress)
                        .ConfigureAwait(false);

                    _logger.LogInformation("NeoForge installation or repair step completed.");
                    break;

                case LaunchState.SyncMods:
                    _logger.LogInformation("Mod synchronization is required.");

                    ReportProgress(
                        progress,
                        LaunchState.SyncMods,
                        "Checking mod files...");

                    var modSyncManifest =
                        await EnsureCurrentManifestAsync(cancellationToken)
                            .ConfigureAwait(false);

                    var modSyncEnvironment =
                        await _installStateService.GetCurrentEnvironmentAsync(cancellationToken)
                                                  .ConfigureAwait(false);

                    IProgress<Models.Progress.DownloadProgress>? modProgress =
                        CreateModProgress(progress);

                    await _modService.ProcessModsAsync(
                        modSyncManifest,
                        modSyncEnvironment,
                        modProgress,
                        cancellationToken)
                        .ConfigureAwait(false);

                    _logger.LogInformation("Mod synchronization step completed.");
                    break;

                // Normally not reached because the loop ends when the plan can run; kept as a
                // no-op so a Ready state that still reports CanRun false re-evaluates instead of
                // throwing.
                case LaunchState.Ready:
                    _logger.LogDebug("Launch state is Ready inside install loop.");
                    break;

                // Any state added to LaunchState without a case here stops the workflow rather
                // than looping without end.
                default:
                    _logger.LogError(
                        "Unsupported launch state encountered: {LaunchState}.",
                        plan.State);

                    throw new InvalidOperationException(
                        $"Unsupported launch state '{plan.State}'.");
            }

            // Re-evaluation is what moves the loop forward; the steps never mark their own work as
            // done, so the next state always comes from the freshly detected environment and
            // manifest, apart from the forced steps recorded here.
            if (_options.ForceReinstall)
                _forcedStepsDone.Add(plan.State);

            plan = await EvaluateAsync(cancellationToken).ConfigureAwait(false);
        }

        // The flag is cleared only after the loop reaches a runnable plan, so a failed or
        // cancelled run leaves it set and the next run reinstalls everything again.
        if (_options.ForceReinstall)
        {
            _logger.LogInformation(
                "Force reinstall flag was set. Resetting it after successful install/update workflow.");

            await _settingsService.SetForceReinstallAsync(false, cancellationToken)
                                  .ConfigureAwait(false);
        }

        // If ForceReinstall is still true in _options, the forced steps already run here are not
        // forced again, so this evaluation sees only what is really missing.
        plan = await EvaluateAsync(cancellationToken).ConfigureAwait(false);

        // Guards against the settings reset above leaving the plan non-runnable; the caller gets
        // an exception rather than a Ready result.
        if (!plan.CanRun)
        {
            _logger.LogError(
                "Install or update workflow completed, but launcher is still not runnable. Final state: {LaunchState}.",
                plan.State);

            throw new InvalidOperationException(
                "Install/update completed, but the launcher is still not in a runnable state.");
        }

        ReportProgress(
            progress,
            LaunchState.Ready,
            "Launcher is ready.");

        _logger.LogInformation(
            "Install or update workflow completed successfully. Launcher is ready.");

        return InstallOrUpdateResult.Ready;
    }

    /// <summary>
    /// Launches the game using the current runnable launcher installation.
    ///
    /// This method assumes <see cref="EvaluateAsync"/> or
    /// <see cref="InstallOrUpdateAsync"/> has already determined that the
    /// launcher is ready to run.
    /// </summary>
    public async Task LaunchAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation("Launch requested.");

        // Evaluates only when no plan exists yet; a plan left from earlier is trusted as it
        // stands, so changes on disk since then are not seen before launch.
        if (CurrentPlan is null)
        {
            _logger.LogDebug(
                "No current launch plan was available. Evaluating launcher state before launch.");

            await EvaluateAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!CanRun)
        {
            _logger.LogError(
                "Launch was requested while the launcher was not in a runnable state.");

            throw new InvalidOperationException(
                "Launcher cannot run because installation or updates are still required.");
        }

        // The environment is read before the manifest refresh; the manifest call may download a
        // newer manifest, and the game is launched with that one even though readiness was judged
        // against the older one.
        var environment =
            await _installStateService.GetCurrentEnvironmentAsync(cancellationToken)
                                      .ConfigureAwait(false);

        var manifest =
            await EnsureCurrentManifestAsync(cancellationToken)
                .ConfigureAwait(false);

        _logger.LogInformation(
            "Starting game launch. MinecraftVersion: {MinecraftVersion}, NeoForgeVersion: {NeoForgeVersion}",
            environment.MinecraftVersion,
            environment.NeoforgedVersion);

        await _gameLaunchService.LaunchAsync(
            manifest,
            environment,
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Game launch call completed.");
    }

    /// <summary>
    /// Ensures the local Evnonex core manifest is present and current.
    /// </summary>
    private async Task<ManifestModel> EnsureCurrentManifestAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Ensuring current Evnonex manifest is available.");

        var localManifest =
            await _manifestService.GetLocalSerenityManifestAsync(cancellationToken)
                                  .ConfigureAwait(false);

        // The remote version is fetched on every call, even when a local manifest exists, so each
        // evaluation and each install step needs the remote source to be reachable.
        var remoteVersion =
            await _manifestService.GetRemoteSerenityManifestVersionAsync(cancellationToken)
                                  .ConfigureAwait(false);

        if (localManifest is null)
        {
            _logger.LogInformation(
                "No local Evnonex manifest was found. Downloading remote manifest.");
        }
        else if (localManifest.SerenityVersion != remoteVersion)
        {
            _logger.LogInformation(
                "Local Evnonex manifest version {LocalVersion} differs from remote version {RemoteVersion}. Downloading updated manifest.",
                localManifest.SerenityVersion,
                remoteVersion);
        }

        // Versions are compared with plain inequality, so any difference, older or newer, causes a
        // fresh download.
        if (localManifest is null || localManifest.SerenityVersion != remoteVersion)
        {
            localManifest =
                await _manifestService.GetSerenityManifestAsync(cancellationToken)
                                      .ConfigureAwait(false);
        }

        // A null result after refresh is treated as fatal, so callers never receive a null
        // manifest.
        if (localManifest is null)
        {
            _logger.LogError("Local Evnonex manifest was still unavailable after refresh.");

            throw new FileNotFoundException(
                "Local core manifest was not found after refresh.");
        }

        _logger.LogDebug(
            "Current Evnonex manifest is available. Version: {EvnonexVersion}",
            localManifest.SerenityVersion);

        return localManifest;
    }

    /// <summary>
    /// Determines whether the installed mod set differs from the manifest's required mod set.
    ///
    /// This performs a direct comparison of mod count, file name, SHA-512 hash, and file size
    /// between the manifest and the environment's managed mods manifest.
    /// </summary>
    /// <param name="manifest">The current core manifest.</param>
    /// <param name="environment">The detected installation environment.</param>
    /// <returns>
    /// True when the installed mod set needs to be synchronized; otherwise false.
    /// </returns>
    private static bool DoModsNeedSync(
        ManifestModel manifest,
        InstallEnvironment environment)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        // Only files typed as Mod take part; other manifest entries never trigger a mod sync.
        var requiredMods = manifest.Files
            .Where(file => file.Type == Utilities.Enums.FileType.Mod)
            .ToList();

        var installedMods = environment.InstalledModsManifest.Mods;

        // Differing counts mean a sync without looking at individual files. With equal counts, the
        // loop below matches each required mod by file name, case-insensitively.
        if (requiredMods.Count != installedMods.Count)
        {
            return true;
        }

        foreach (var requiredMod in requiredMods)
        {
            // Matching by name alone means a duplicate name among the installed mods can hide a
            // missing one; FirstOrDefault always picks the first match.
            var installedMod = installedMods.FirstOrDefault(mod =>
                string.Equals(
                    mod.FileName,
                    requiredMod.FileName,
                    StringComparison.OrdinalIgnoreCase));

            if (installedMod is null)
            {
                return true;
            }

            // Hashes are compared case-insensitively, so the same SHA-512 written in upper or
            // lower case hex still counts as a match.
            if (!string.Equals(
                    installedMod.Sha512Hash,
                    requiredMod.Sha512Hash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (installedMod.Size != requiredMod.Size)
            {
                return true;
            }
        }

        // Reached only when the counts are equal and every required mod has a name match with the
        // same hash and size. An empty manifest with no installed mods also lands here.
        return false;
    }

    /// <summary>
    /// True when ForceReinstall forces this step and the current run has not yet run it.
    /// </summary>
    private bool IsForced(LaunchState step)
        => _options.ForceReinstall && !_forcedStepsDone.Contains(step);

    /// <summary>
    /// Applies a launch plan to the current director state.
    /// </summary>
    private void ApplyPlan(LaunchPlan plan)
    {
        // IsUpdatingLauncher is not derived from the plan; it is set only by InstallOrUpdateAsync,
        // so the logged value reflects that method's state.
        CurrentPlan = plan ?? throw new ArgumentNullException(nameof(plan));
        NeedsUpdating = plan.NeedsUpdating;
        CanRun = plan.CanRun;

        _logger.LogInformation(
            "Applied launch plan. State: {LaunchState}, CanRun: {CanRun}, NeedsUpdating: {NeedsUpdating}, IsUpdatingLauncher: {IsUpdatingLauncher}",
            plan.State,
            CanRun,
            NeedsUpdating,
            IsUpdatingLauncher);
    }

    /// <summary>
    /// Reports a single launcher progress update if a callback is available.
    /// </summary>
    private static void ReportProgress(
        IProgress<LauncherProgress>? progress,
        LaunchState phase,
        string statusMessage,
        string? currentItemName = null,
        long? bytesCompleted = null,
        long? bytesTotal = null,
        double? bytesPerSecond = null,
        int? tasksCompleted = null,
        int? tasksTotal = null)
    {
        // Progress is optional throughout; with no sink every report is dropped quietly.
        if (progress is null)
            return;

        progress.Report(new LauncherProgress(
            phase: phase,
            statusMessage: statusMessage,
            currentItemName: currentItemName,
            bytesCompleted: bytesCompleted,
            bytesTotal: bytesTotal,
            bytesPerSecond: bytesPerSecond,
            tasksCompleted: tasksCompleted,
            tasksTotal: tasksTotal));
    }

    /// <summary>
    /// Creates a Minecraft installer file-progress handler that forwards installer progress
    /// into launcher progress updates.
    /// </summary>
    private static EventHandler<InstallerProgressChangedEventArgs>? CreateMinecraftFileProgressHandler(
        IProgress<LauncherProgress>? progress)
    {
        if (progress is null)
        {
            return null;
        }

        return (_, args) =>
        {
            progress.Report(new LauncherProgress(
                phase: LaunchState.InstallMinecraft,
                statusMessage: args.EventType.ToString(),
                currentItemName: args.Name,
                tasksCompleted: args.ProgressedTasks,
                tasksTotal: args.TotalTasks));
        };
    }

    /// <summary>
    /// Creates a Minecraft installer byte-progress handler that forwards byte progress
    /// into launcher progress updates.
    /// </summary>
    private static EventHandler<ByteProgress>? CreateMinecraftByteProgressHandler(
        IProgress<LauncherProgress>? progress)
    {
        if (progress is null)
        {
            return null;
        }

        return (_, args) =>
        {
            progress.Report(new LauncherProgress(
                phase: LaunchState.InstallMinecraft,
                statusMessage: "Downloading Minecraft files...",
                currentItemName: null,
                bytesCompleted: args.ProgressedBytes,
                bytesTotal: args.TotalBytes));
        };
    }

    /// <summary>
    /// Creates a NeoForge installer file-progress handler that forwards installer progress
    /// into launcher progress updates.
    /// </summary>
    private static IProgress<InstallerProgressChangedEventArgs>? CreateNeoForgeFileProgress(
        IProgress<LauncherProgress>? progress)
    {
        if (progress is null)
        {
            return null;
        }

        // Progress<T> captures the current synchronization context when it is built, so these
        // callbacks may be posted to that context instead of running on the installer's thread,
        // unlike the Minecraft event handlers.
        return new Progress<InstallerProgressChangedEventArgs>(args =>
        {
            progress.Report(new LauncherProgress(
                phase: LaunchState.InstallNeoforge,
                statusMessage: args.EventType.ToString(),
                currentItemName: args.Name,
                tasksCompleted: args.ProgressedTasks,
                tasksTotal: args.TotalTasks));
        });
    }

    /// <summary>
    /// Creates a NeoForge installer byte-progress handler that forwards byte progress
    /// into launcher progress updates.
    /// </summary>
    private static IProgress<ByteProgress>? CreateNeoForgeByteProgress(
        IProgress<LauncherProgress>? progress)
    {
        if (progress is null)
        {
            return null;
        }

        return new Progress<ByteProgress>(args =>
        {
            progress.Report(new LauncherProgress(
                phase: LaunchState.InstallNeoforge,
                statusMessage: "Downloading NeoForge files...",
                currentItemName: null,
                bytesCompleted: args.ProgressedBytes,
                bytesTotal: args.TotalBytes));
        });
    }

    /// <summary>
    /// Creates a mod progress handler that forwards mod download progress
    /// into launcher progress updates.
    /// </summary>
    private static IProgress<Models.Progress.DownloadProgress>? CreateModProgress(
        IProgress<LauncherProgress>? progress)
    {
        if (progress is null)
        {
            return null;
        }

        return new Progress<Models.Progress.DownloadProgress>(downloadProgress =>
        {
            // A null status message from the mod service falls back to a generic download message,
            // so the launcher status text is never null.
            progress.Report(new LauncherProgress(
                phase: LaunchState.SyncMods,
                statusMessage: downloadProgress.StatusMessage ?? "Downloading mod...",
                currentItemName: downloadProgress.FileName,
                bytesCompleted: downloadProgress.BytesDownloaded,
                bytesTotal: downloadProgress.TotalBytes,
                bytesPerSecond: downloadProgress.BytesPerSecond));
        });
    }
}
