using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;
using Microsoft.Extensions.Logging;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Installation;
using SerenityCore.Models;
using SerenityCore.Models.Configuration;
using SerenityCore.Models.Manifests;

namespace SerenityCore.Services;

/// <summary>
/// Launches the installed Minecraft/NeoForge game process.
/// </summary>
public sealed class GameLaunchService : IGameLaunchService
{
    private readonly IAuthService _authService;
    private readonly IFileStore _fileStore;
    private readonly GameOptions _gameOptions;
    private readonly ILogger<GameLaunchService> _logger;
    private MinecraftLauncher? _minecraftLauncher;

    /// <summary>
    /// Initializes a new instance of the <see cref="GameLaunchService"/> class.
    /// </summary>
    /// <param name="authService">The authentication service used to acquire a launch session.</param>
    /// <param name="fileStore">The file store used to locate the Minecraft home directory.</param>
    /// <param name="gameOptions">The launch options that describe how to start the game.</param>
    /// <param name="logger">The logger used by this service.</param>
    public GameLaunchService(
        IAuthService authService,
        IFileStore fileStore,
        GameOptions gameOptions,
        ILogger<GameLaunchService> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _gameOptions = gameOptions ?? throw new ArgumentNullException(nameof(gameOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Launches the configured Minecraft/NeoForge profile and waits until the process exits.
    /// </summary>
    /// <param name="manifest">The remote manifest containing the server address and launch settings.</param>
    /// <param name="environment">The current local install environment.</param>
    /// <param name="cancellationToken">The token used to cancel the launch before the process is started.</param>
    /// <returns>A task representing the launch operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="manifest"/> or <paramref name="environment"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">Thrown when the manifest does not contain a server URL or the launch version has not been configured.</exception>
    public async Task LaunchAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken = default)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        // Checked before signing in, so a missing profile fails without a login prompt; the value
        // comes from settings written by the install service.
        if (string.IsNullOrWhiteSpace(_gameOptions.LaunchVersion))
        {
            _logger.LogError("Game launch could not start because GameOptions.LaunchVersion is not configured.");
            throw new InvalidDataException("GameOptions.LaunchVersion is not configured.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation(
            "Starting game launch. LaunchVersion: {LaunchVersion}, Resolution: {Width}x{Height}, MinRamMb: {MinRamMb}, MaxRamMb: {MaxRamMb}",
            _gameOptions.LaunchVersion,
            _gameOptions.ScreenWidth,
            _gameOptions.ScreenHeight,
            _gameOptions.MinimumRamMb,
            _gameOptions.MaximumRamMb);

        MLaunchOption launchOptions = await BuildLaunchOptionsAsync(manifest, environment, cancellationToken)
            .ConfigureAwait(false);

        MinecraftLauncher launcher = GetOrCreateLauncher();

        _logger.LogInformation(
            "Creating Minecraft process for launch version {LaunchVersion}.",
            _gameOptions.LaunchVersion);

        // Resolves the NeoForge profile by its launch version id and builds the command line with
        // the session and sizes below.
        using Process process = await launcher
            .CreateProcessAsync(_gameOptions.LaunchVersion, launchOptions)
            .ConfigureAwait(false);

        _logger.LogInformation("Minecraft process was created successfully. FileName: {FileName}", process.StartInfo.FileName);

        ProcessWrapper processWrapper = new(process);

        _logger.LogInformation("Starting Minecraft process.");
        // Starts the process and its output events; the wait below does not observe the
        // cancellation token, so the launch cannot be cancelled after this point.
        processWrapper.StartWithEvents();

        _logger.LogInformation("Waiting for Minecraft process to exit.");
        // Completes only when the game exits, so the caller stays blocked for the whole play
        // session.
        await processWrapper.WaitForExitTaskAsync().ConfigureAwait(false);

        _logger.LogInformation(
            "Minecraft process exited. ProcessId: {ProcessId}, ExitCode: {ExitCode}",
            process.Id,
            process.ExitCode);
    }

    /// <summary>
    /// Gets the shared launcher instance, creating it when required.
    /// </summary>
    /// <returns>The launcher instance.</returns>
    private MinecraftLauncher GetOrCreateLauncher()
    {
        if (_minecraftLauncher is not null)
        {
            _logger.LogDebug("Reusing existing MinecraftLauncher instance for game launch.");
            return _minecraftLauncher;
        }

        _logger.LogInformation("Creating a new MinecraftLauncher instance for game launch.");
        // Rooted at the same game folder as the install service, so it launches the files that
        // service placed there.
        _minecraftLauncher = new MinecraftLauncher(new EvnonexPath(_fileStore));
        return _minecraftLauncher;
    }

    /// <summary>
    /// Builds the Minecraft launch options from the manifest and game options.
    /// </summary>
    /// <param name="manifest">The remote manifest containing the server address.</param>
    /// <param name="environment">The current local install environment.</param>
    /// <param name="cancellationToken">The token used to cancel session acquisition.</param>
    /// <returns>A task that resolves to the configured launch options.</returns>
    /// <exception cref="ArgumentNullException">Thrown when manifest or environment is null.</exception>
    /// <exception cref="InvalidDataException">Thrown when the manifest does not contain a server URL.</exception>
    private async Task<MLaunchOption> BuildLaunchOptionsAsync(
        ManifestModel manifest,
        InstallEnvironment environment,
        CancellationToken cancellationToken)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        // Only null is rejected; the host of the address is passed on and the port comes from a
        // separate manifest field.
        if (manifest.ServerUrl is null)
        {
            _logger.LogError("Launch options could not be built because Manifest.ServerUrl is not configured.");
            throw new InvalidDataException("Manifest ServerUrl is not configured.");
        }

        _logger.LogDebug(
            "Building launch options. ServerHost: {ServerHost}, ServerPort: {ServerPort}, LaunchVersion: {LaunchVersion}",
            manifest.ServerUrl.Host,
            manifest.ServerPort,
            _gameOptions.LaunchVersion);

        // Sign-in may prompt or refresh tokens, so it runs after all manifest checks to avoid a
        // login that cannot lead to a launch.
        MSession session = await _authService.GetSessionAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("A valid Minecraft session was acquired for launch.");

        return new MLaunchOption
        {
            Session = session,
            MinimumRamMb = _gameOptions.MinimumRamMb,
            MaximumRamMb = _gameOptions.MaximumRamMb,
            ScreenWidth = _gameOptions.ScreenWidth,
            ScreenHeight = _gameOptions.ScreenHeight,
            ServerIp = manifest.ServerUrl.Host,
            ServerPort = manifest.ServerPort,
            DockName = "EvnonexCraft"
        };
    }
}
