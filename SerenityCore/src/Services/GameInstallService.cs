using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CmlLib.Core;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installers;
using Microsoft.Extensions.Logging;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Installation;
using SerenityCore.Models;
using SerenityCore.Models.Manifests;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Services;

/// <summary>
/// Installs Minecraft and NeoForge for the installation director.
/// </summary>
public sealed class GameInstallService : IGameInstallService
{
    /// <summary>
    /// The file name is joined to the manifests folder, so a clean deletes the mod record alongside
    /// the game files and forces mods to be reinstalled.
    /// </summary>
    private const string INSTALLED_MODS_MANIFEST_FILE_NAME = "InstalledModsManifest.json";

    private readonly IFileStore _fileStore;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<GameInstallService> _logger;
    /// <summary>
    /// Cached with the launcher and cleared together with it in CleanOldInstallAsync, so a fresh
    /// path is built after a wipe.
    /// </summary>
    private EvnonexPath? _gamePath;
    /// <summary>
    /// Shared by all install steps of this instance, so progress handlers attached on first
    /// creation stay attached until a clean clears the cache.
    /// </summary>
    private MinecraftLauncher? _minecraftLauncher;

    /// <summary>
    /// Initializes a new instance of the <see cref="GameInstallService"/> class.
    /// </summary>
    /// <param name="fileStore">The file store used to locate game directories.</param>
    /// <param name="settingsService">The settings service used to persist the launch version.</param>
    /// <param name="logger">The logger used by this service.</param>
    public GameInstallService(
        IFileStore fileStore,
        ISettingsService settingsService,
        ILogger<GameInstallService> logger)
    {
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Ensures the Minecraft version required by the manifest is installed.
    /// </summary>
    /// <param name="manifest">The remote manifest containing the required Minecraft version.</param>
    /// <param name="environment">The current local install environment.</param>
    /// <param name="cancellationToken">The token used to cancel the install operation.</param>
    /// <param name="minecraftProgress">The optional file progress reporter for CmlLib.</param>
    /// <param name="byteProgress">The optional byte progress reporter for CmlLib.</param>
    /// <returns>A task representing the install operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="manifest"/> or <paramref name="environment"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">Thrown when the manifest does not contain a Minecraft version.</exception>
    public async Task EnsureMinecraftInstalledAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken = default,
        EventHandler<InstallerProgressChangedEventArgs>? minecraftProgress = null,
        EventHandler<ByteProgress>? byteProgress = null)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(manifest.MinecraftVersion))
        {
            _logger.LogError("Minecraft installation could not start because the manifest did not contain a Minecraft version.");
            throw new InvalidDataException("Minecraft version is missing.");
        }

        _logger.LogInformation(
            "Ensuring Minecraft is installed. Required version: {RequiredVersion}, Installed: {Installed}, Current version: {CurrentVersion}",
            manifest.MinecraftVersion,
            environment.MinecraftInstalled,
            environment.MinecraftVersion);

        // Version names are compared ignoring case, so "1.21.1" and "1.21.1" in different casing
        // count as the same install.
        bool alreadyInstalled = environment.MinecraftInstalled &&
                                string.Equals(
                                    environment.MinecraftVersion,
                                    manifest.MinecraftVersion,
                                    StringComparison.OrdinalIgnoreCase);

        if (alreadyInstalled)
        {
            _logger.LogInformation(
                "Minecraft version {MinecraftVersion} is already installed and matches the manifest.",
                manifest.MinecraftVersion);
            return;
        }

        // True only when something is installed under another version; a missing install skips the
        // wipe and goes straight to installing.
        bool versionMismatch = environment.MinecraftInstalled &&
                               !string.Equals(
                                   environment.MinecraftVersion,
                                   manifest.MinecraftVersion,
                                   StringComparison.OrdinalIgnoreCase);

        if (versionMismatch)
        {
            _logger.LogWarning(
                "Minecraft version mismatch detected. Installed version: {InstalledVersion}, Required version: {RequiredVersion}. Cleaning old install.",
                environment.MinecraftVersion,
                manifest.MinecraftVersion);
            // The wipe also drops the cached launcher, so the launcher fetched next is a fresh
            // instance rooted at the emptied game folder.
            await CleanOldInstallAsync(cancellationToken).ConfigureAwait(false);
        }

        // Progress handlers only take effect if this call creates the launcher; when one is
        // already cached the handlers passed here are ignored.
        MinecraftLauncher launcher = GetOrCreateLauncher(minecraftProgress, byteProgress);

        _logger.LogInformation(
            "Starting Minecraft installation for version {MinecraftVersion}.",
            manifest.MinecraftVersion);

        // Installs the vanilla version named by the manifest; files already present are kept by
        // the library rather than downloaded again.
        await launcher.InstallAsync(manifest.MinecraftVersion, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Minecraft installation completed for version {MinecraftVersion}.",
            manifest.MinecraftVersion);
    }

    /// <summary>
    /// Ensures the NeoForge version required by the manifest is installed.
    /// </summary>
    /// <param name="manifest">The remote manifest containing the required Minecraft and NeoForge versions.</param>
    /// <param name="environment">The current local install environment.</param>
    /// <param name="cancellationToken">The token used to cancel the install operation.</param>
    /// <param name="progress">The optional file progress reporter for NeoForge.</param>
    /// <param name="byteProgress">The optional byte progress reporter for NeoForge.</param>
    /// <returns>A task representing the install operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="manifest"/> or <paramref name="environment"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">Thrown when the manifest does not contain the required Minecraft or NeoForge versions.</exception>
    public async Task EnsureNeoForgeInstalledAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken = default,
        IProgress<InstallerProgressChangedEventArgs>? progress = null,
        IProgress<ByteProgress>? byteProgress = null)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(manifest.MinecraftVersion))
        {
            _logger.LogError("NeoForge installation could not start because the manifest did not contain a Minecraft version.");
            throw new InvalidDataException("Minecraft version is missing.");
        }

        if (string.IsNullOrWhiteSpace(manifest.NeoforgedVersion))
        {
            _logger.LogError("NeoForge installation could not start because the manifest did not contain a NeoForge version.");
            throw new InvalidDataException("NeoForge version is missing.");
        }

        _logger.LogInformation(
            "Ensuring NeoForge is installed. Required version: {RequiredVersion}, Installed: {Installed}, Current version: {CurrentVersion}",
            manifest.NeoforgedVersion,
            environment.NeoforgedInstalled,
            environment.NeoforgedVersion);

        bool alreadyInstalled = environment.NeoforgedInstalled &&
                                string.Equals(
                                    environment.NeoforgedVersion,
                                    manifest.NeoforgedVersion,
                                    StringComparison.OrdinalIgnoreCase);

        if (alreadyInstalled)
        {
            _logger.LogInformation(
                "NeoForge version {NeoForgeVersion} is already installed and matches the manifest.",
                manifest.NeoforgedVersion);
            return;
        }

        // A NeoForge mismatch wipes the whole game folder, including the base game, because both
        // share one directory.
        bool neoForgeMismatch = environment.NeoforgedInstalled &&
                                !string.Equals(
                                    environment.NeoforgedVersion,
                                    manifest.NeoforgedVersion,
                                    StringComparison.OrdinalIgnoreCase);

        if (neoForgeMismatch)
        {
            _logger.LogWarning(
                "NeoForge version mismatch detected. Installed version: {InstalledVersion}, Required version: {RequiredVersion}. Cleaning old install and returning control to the director.",
                environment.NeoforgedVersion,
                manifest.NeoforgedVersion);
            // Returns without installing; the caller is expected to rescan the environment and
            // call again, since the environment passed in now describes files that no longer
            // exist.
            await CleanOldInstallAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // NeoForge installs on top of the vanilla version, so the base game must match the
        // manifest before the NeoForge installer runs.
        if (!environment.MinecraftInstalled ||
            !string.Equals(
                environment.MinecraftVersion,
                manifest.MinecraftVersion,
                StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "Minecraft base installation is missing or mismatched before NeoForge installation. Ensuring Minecraft version {MinecraftVersion} first.",
                manifest.MinecraftVersion);
            // No progress handlers are passed, so this nested base install reports no progress
            // even when the caller supplied reporters for NeoForge.
            await EnsureMinecraftInstalledAsync(manifest, environment, cancellationToken).ConfigureAwait(false);
        }

        // Called after any base install so it picks up the launcher that install created, rather
        // than a second instance.
        MinecraftLauncher launcher = GetOrCreateLauncher();

        _logger.LogInformation(
            "Starting NeoForge installation. Minecraft version: {MinecraftVersion}, NeoForge version: {NeoForgeVersion}",
            manifest.MinecraftVersion,
            manifest.NeoforgedVersion);

        await InstallNeoForgeAsync(launcher, manifest, environment, cancellationToken, progress, byteProgress)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "NeoForge installation completed. Verifying Minecraft files for version {MinecraftVersion}.",
            manifest.MinecraftVersion);

        // Runs the vanilla install again after NeoForge so files the NeoForge step may have relied
        // on but not fetched are checked and completed.
        await launcher.InstallAsync(manifest.MinecraftVersion, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Minecraft file verification completed after NeoForge installation.");
    }

    /// <summary>
    /// Verifies the Minecraft version files required by the manifest.
    /// </summary>
    /// <param name="manifest">The remote manifest containing the required Minecraft version.</param>
    /// <param name="cancellationToken">The token used to cancel the verification operation.</param>
    /// <returns>A task representing the verification operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="manifest"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">Thrown when the manifest does not contain a Minecraft version.</exception>
    public async Task VerifyFilesAsync(ManifestModel manifest, CancellationToken cancellationToken = default)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(manifest.MinecraftVersion))
        {
            _logger.LogError("File verification could not start because the manifest did not contain a Minecraft version.");
            throw new InvalidDataException("Minecraft version is missing.");
        }

        MinecraftLauncher launcher = GetOrCreateLauncher();

        _logger.LogInformation(
            "Verifying Minecraft files for version {MinecraftVersion}.",
            manifest.MinecraftVersion);

        // Verification reuses the install call: it checks existing files and downloads only those
        // missing or damaged.
        await launcher.InstallAsync(manifest.MinecraftVersion, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Minecraft file verification completed for version {MinecraftVersion}.",
            manifest.MinecraftVersion);
    }

    /// <summary>
    /// Deletes local game files and cached state so the installer can install from scratch.
    /// </summary>
    /// <param name="cancellationToken">The token used to cancel the cleanup operation.</param>
    /// <returns>A task representing the cleanup operation.</returns>
    private async Task CleanOldInstallAsync(CancellationToken cancellationToken)
    {
        // Checked only once at the start; after deletion begins the cleanup runs to the end so the
        // folder and the mods record are not left half removed.
        cancellationToken.ThrowIfCancellationRequested();

        // GetOrCreate is used, so the folder may be created here only to be deleted right after;
        // the existence check below still holds.
        string gamePath = GetMinecraftPath();

        _logger.LogInformation("Cleaning old game installation at path {GamePath}.", gamePath);

        if (Directory.Exists(gamePath))
        {
            // Recursive delete removes the whole game tree; it throws if a file is locked, for
            // example while the game is still running.
            Directory.Delete(gamePath, recursive: true);
            _logger.LogInformation("Deleted game directory {GamePath}.", gamePath);
        }
        else
        {
            _logger.LogDebug(
                "Game directory {GamePath} did not exist. No game files needed deletion.",
                gamePath);
        }

        string installedModsManifestPath = Path.Combine(
            _fileStore.Get(FolderLocation.Manifests),
            INSTALLED_MODS_MANIFEST_FILE_NAME);

        if (File.Exists(installedModsManifestPath))
        {
            File.Delete(installedModsManifestPath);
            _logger.LogInformation(
                "Deleted installed mods manifest at {InstalledModsManifestPath}.",
                installedModsManifestPath);
        }
        else
        {
            _logger.LogDebug(
                "Installed mods manifest {InstalledModsManifestPath} did not exist.",
                installedModsManifestPath);
        }

        // Both fields are dropped together so the next GetOrCreateLauncher builds a new path and
        // launcher for the emptied folder.
        _gamePath = null;
        _minecraftLauncher = null;
        _logger.LogDebug("Cleared cached Minecraft launcher state.");

        // An empty launch version marks that no NeoForge profile is installed until
        // InstallNeoForgeAsync stores a new one.
        await _settingsService.UpdateLaunchVersionAsync(string.Empty, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Cleared stored launch version after cleaning the old install.");
    }

    /// <summary>
    /// Gets the shared launcher instance, creating it when required.
    /// </summary>
    /// <param name="minecraftProgress">The optional file progress reporter.</param>
    /// <param name="byteProgress">The optional byte progress reporter.</param>
    /// <returns>The launcher instance.</returns>
    private MinecraftLauncher GetOrCreateLauncher(
        EventHandler<InstallerProgressChangedEventArgs>? minecraftProgress = null,
        EventHandler<ByteProgress>? byteProgress = null)
    {
        // Returns the cached instance as is; handlers passed on later calls are never attached.
        if (_minecraftLauncher is not null)
        {
            _logger.LogDebug("Reusing existing MinecraftLauncher instance.");
            return _minecraftLauncher;
        }

        _logger.LogInformation("Creating a new MinecraftLauncher instance.");

        _gamePath = new EvnonexPath(_fileStore);
        _minecraftLauncher = new MinecraftLauncher(_gamePath);

        if (byteProgress is not null)
        {
            _minecraftLauncher.ByteProgressChanged += byteProgress;
            _logger.LogDebug("Attached Minecraft byte progress handler.");
        }

        if (minecraftProgress is not null)
        {
            _minecraftLauncher.FileProgressChanged += minecraftProgress;
            _logger.LogDebug("Attached Minecraft file progress handler.");
        }

        return _minecraftLauncher;
    }

    /// <summary>
    /// Installs NeoForge after the base Minecraft install is in place.
    /// </summary>
    /// <param name="launcher">The launcher instance.</param>
    /// <param name="manifest">The remote manifest.</param>
    /// <param name="environment">The current install environment.</param>
    /// <param name="cancellationToken">The token used to cancel the install operation.</param>
    /// <param name="progress">The optional file progress reporter.</param>
    /// <param name="byteProgress">The optional byte progress reporter.</param>
    /// <returns>A task representing the installation operation.</returns>
    private async Task InstallNeoForgeAsync(
        MinecraftLauncher launcher,
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken,
        IProgress<InstallerProgressChangedEventArgs>? progress = null,
        IProgress<ByteProgress>? byteProgress = null)
    {
        if (launcher is null)
        {
            throw new ArgumentNullException(nameof(launcher));
        }

        _logger.LogDebug(
            "Configuring NeoForge installer. Minecraft version: {MinecraftVersion}, NeoForge version: {NeoForgeVersion}",
            manifest.MinecraftVersion,
            manifest.NeoforgedVersion);

        var installer = new NeoForgeInstaller(launcher);
        var options = new NeoForgeInstallOptions
        {
            CancellationToken = cancellationToken,
            SkipIfAlreadyInstalled = true
        };

        if (progress is not null)
        {
            options.FileProgress = progress;
            _logger.LogDebug("Attached NeoForge file progress reporter.");
        }

        if (byteProgress is not null)
        {
            options.ByteProgress = byteProgress;
            _logger.LogDebug("Attached NeoForge byte progress reporter.");
        }

        // The returned name is the launch version id for the NeoForge profile, distinct from the
        // plain Minecraft version.
        string version = await installer.Install(
                manifest.MinecraftVersion,
                manifest.NeoforgedVersion,
                options)
            .ConfigureAwait(false);

        _logger.LogInformation("NeoForge installer returned launch version {LaunchVersion}.", version);

        // Persisted only after a successful install, so a failed or cancelled install leaves the
        // previous value in settings.
        await _settingsService.UpdateLaunchVersionAsync(version, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Persisted launch version {LaunchVersion} to settings.", version);
    }

    /// <summary>
    /// Gets the Minecraft game directory path.
    /// </summary>
    /// <returns>The Minecraft game directory path.</returns>
    private string GetMinecraftPath()
    {
        string path = _fileStore.GetOrCreate(FolderLocation.Game);

        _logger.LogDebug("Resolved Minecraft game path to {GamePath}.", path);

        return path;
    }
}
