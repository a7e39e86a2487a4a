/*
 * Holds the launcher and game options shared through this service, changes single values on them
 * and persists each set as an indented JSON file in the file store's config folder. Each setter
 * checks its argument, writes the shared instance, then saves the whole set; saving game options
 * revalidates every field first. Loading goes through LoadAsync, which returns null for a missing,
 * empty or null-valued file. Loaded values are copied onto the existing instances instead of
 * replacing them, so every holder of those instances sees the change. Writes go to a temporary
 * file that then replaces the target.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SerenityCore.Abstractions.Configuration;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Models.Configuration;
using SerenityCore.Utilities.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SerenityCore.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly IFileStore _fileStore;
    private readonly ILogger<SettingsService> _logger;

    public LauncherOptions LauncherOptions { get; }
    public GameOptions GameOptions { get; }

    public SettingsService(
        LauncherOptions launcherOptions,
        GameOptions gameOptions,
        IFileStore fileStore,
        ILogger<SettingsService> logger)
    {
        // The two option objects are taken as given and changed in place for the service's
        // lifetime; nothing is read from disk until LoadAllAsync or a single load method runs.
        LauncherOptions = launcherOptions ?? throw new ArgumentNullException(nameof(launcherOptions));
        GameOptions = gameOptions ?? throw new ArgumentNullException(nameof(gameOptions));
        _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Every setter follows this pattern: log, assign the shared instance, then persist the whole
    /// set, with no rollback, so the in-memory value stays changed if saving throws.
    /// </summary>
    public async Task SetForceReinstallAsync(bool value, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Updating launcher option ForceReinstall to {ForceReinstall}.",
            value);

        LauncherOptions.ForceReinstall = value;
        await SaveLauncherOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Launcher option ForceReinstall was updated and saved successfully.");
    }

    public async Task UpdateLaunchVersionAsync(string? newVersion, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace input clears the version to null; otherwise surrounding spaces are
        // trimmed, so "  abc " is stored as "abc".
        var normalizedVersion = string.IsNullOrWhiteSpace(newVersion)
            ? null
            : newVersion.Trim();

        _logger.LogInformation(
            "Updating game option LaunchVersion from {CurrentLaunchVersion} to {NewLaunchVersion}.",
            GameOptions.LaunchVersion,
            normalizedVersion);

        GameOptions.LaunchVersion = normalizedVersion;
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Game option LaunchVersion was updated and saved successfully.");
    }

    public async Task SetMinimumRamMbAsync(int minimumRamMb, CancellationToken cancellationToken = default)
    {
        if (minimumRamMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumRamMb),
                "Minimum RAM must be greater than zero.");
        }

        // The upper-bound check is skipped while MaximumRamMb is not positive, but
        // SaveGameOptionsAsync then rejects the whole object with InvalidDataException, after the
        // new minimum has already been assigned in memory.
        if (GameOptions.MaximumRamMb > 0 && minimumRamMb > GameOptions.MaximumRamMb)
        {
            throw new ArgumentException(
                "Minimum RAM cannot be greater than maximum RAM.",
                nameof(minimumRamMb));
        }

        _logger.LogInformation(
            "Updating game option MinimumRamMb from {CurrentMinimumRamMb} to {NewMinimumRamMb}.",
            GameOptions.MinimumRamMb,
            minimumRamMb);

        GameOptions.MinimumRamMb = minimumRamMb;
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Game option MinimumRamMb was updated and saved successfully.");
    }

    public async Task SetMaximumRamMbAsync(int maximumRamMb, CancellationToken cancellationToken = default)
    {
        if (maximumRamMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumRamMb),
                "Maximum RAM must be greater than zero.");
        }

        // Mirrors the minimum check: with MinimumRamMb 2048, a maximum of 1024 throws
        // ArgumentException here, before anything is changed.
        if (GameOptions.MinimumRamMb > 0 && maximumRamMb < GameOptions.MinimumRamMb)
        {
            throw new ArgumentException(
                "Maximum RAM cannot be less than minimum RAM.",
                nameof(maximumRamMb));
        }

        _logger.LogInformation(
            "Updating game option MaximumRamMb from {CurrentMaximumRamMb} to {NewMaximumRamMb}.",
            GameOptions.MaximumRamMb,
            maximumRamMb);

        GameOptions.MaximumRamMb = maximumRamMb;
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Game option MaximumRamMb was updated and saved successfully.");
    }

    public async Task SetResolutionAsync(int screenWidth, int screenHeight, CancellationToken cancellationToken = default)
    {
        if (screenWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(screenWidth),
                "Screen width must be greater than zero.");
        }

        // Both dimensions are checked before either is assigned, so a bad height never leaves a
        // new width behind.
        if (screenHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(screenHeight),
                "Screen height must be greater than zero.");
        }

        _logger.LogInformation(
            "Updating game resolution from {CurrentWidth}x{CurrentHeight} to {NewWidth}x{NewHeight}.",
            GameOptions.ScreenWidth,
            GameOptions.ScreenHeight,
            screenWidth,
            screenHeight);

        GameOptions.ScreenWidth = screenWidth;
        GameOptions.ScreenHeight = screenHeight;
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Game resolution was updated and saved successfully.");
    }

    /// <summary>
    /// A boolean needs no argument check, so only the save can fail here, for example when other
    /// stored fields are invalid.
    /// </summary>
    public async Task SetFullscreenAsync(bool fullscreen, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Updating game option Fullscreen from {CurrentFullscreen} to {NewFullscreen}.",
            GameOptions.Fullscreen,
            fullscreen);

        GameOptions.Fullscreen = fullscreen;
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Game option Fullscreen was updated and saved successfully.");
    }

    public async Task SaveLauncherOptionsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Saving launcher options to disk.");

        // Launcher options are written without validation, unlike game options.
        await SaveAsync(LauncherOptions.FileName, LauncherOptions, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Launcher options were saved successfully.");
    }

    public async Task LoadLauncherOptionsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Loading launcher options from disk.");

        // The file name is read from the shared instance, so saving and loading use the same file.
        var loadedOptions = await LoadAsync<LauncherOptions>(LauncherOptions.FileName, cancellationToken).ConfigureAwait(false);

        if (loadedOptions is null)
        {
            _logger.LogInformation(
                "No launcher options file was found or it was empty. Existing in-memory launcher options will be kept.");

            return;
        }

        // Only ForceReinstall is copied from the file; a missing, empty or null file keeps the
        // in-memory values, while malformed JSON throws InvalidDataException from LoadAsync.
        LauncherOptions.ForceReinstall = loadedOptions.ForceReinstall;

        _logger.LogInformation(
            "Launcher options were loaded successfully. ForceReinstall: {ForceReinstall}",
            LauncherOptions.ForceReinstall);
    }

    public async Task SaveGameOptionsAsync(CancellationToken cancellationToken = default)
    {
        // Validation runs before any disk work, so an invalid in-memory state throws
        // InvalidDataException and leaves the existing file untouched.
        ValidateGameOptions(GameOptions);

        _logger.LogDebug(
            "Saving game options to disk. LaunchVersion: {LaunchVersion}, MinimumRamMb: {MinimumRamMb}, MaximumRamMb: {MaximumRamMb}, Resolution: {ScreenWidth}x{ScreenHeight}, Fullscreen: {Fullscreen}",
            GameOptions.LaunchVersion,
            GameOptions.MinimumRamMb,
            GameOptions.MaximumRamMb,
            GameOptions.ScreenWidth,
            GameOptions.ScreenHeight,
            GameOptions.Fullscreen);

        await SaveAsync(GameOptions.FileName, GameOptions, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Game options were saved successfully.");
    }

    public async Task LoadGameOptionsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Loading game options from disk.");

        var loadedOptions = await LoadAsync<GameOptions>(GameOptions.FileName, cancellationToken).ConfigureAwait(false);

        if (loadedOptions is null)
        {
            _logger.LogInformation(
                "No game options file was found or it was empty. Applying default game options.");

            // Unlike the launcher path, a missing or empty game file resets the shared instance to
            // the defaults rather than keeping what is in memory.
            ApplyGameOptions(GameOptions.Default);
            return;
        }

        // Loaded values pass through ApplyGameOptions, which fills non-positive fields from the
        // defaults and validates before touching the shared instance.
        ApplyGameOptions(loadedOptions);

        _logger.LogInformation(
            "Game options were loaded successfully. LaunchVersion: {LaunchVersion}, MinimumRamMb: {MinimumRamMb}, MaximumRamMb: {MaximumRamMb}, Resolution: {ScreenWidth}x{ScreenHeight}, Fullscreen: {Fullscreen}",
            GameOptions.LaunchVersion,
            GameOptions.MinimumRamMb,
            GameOptions.MaximumRamMb,
            GameOptions.ScreenWidth,
            GameOptions.ScreenHeight,
            GameOptions.Fullscreen);
    }

    public async Task LoadAllAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Loading all settings from disk.");

        // Runs in sequence; if the launcher file fails to parse, the exception stops the method
        // before game options are loaded.
        await LoadLauncherOptionsAsync(cancellationToken).ConfigureAwait(false);
        await LoadGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("All settings were loaded successfully.");
    }

    public async Task SaveAllAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Saving all settings to disk.");

        // Launcher options are written first, so a game validation failure afterwards still leaves
        // the launcher file saved.
        await SaveLauncherOptionsAsync(cancellationToken).ConfigureAwait(false);
        await SaveGameOptionsAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("All settings were saved successfully.");
    }

    /// <summary>
    /// Copies a loaded or default set onto the shared GameOptions in fixed steps: build a fresh
    /// copy, normalise it, validate it, then assign all six fields.
    /// </summary>
    private void ApplyGameOptions(GameOptions source)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        _logger.LogDebug(
            "Applying game options from source. LaunchVersion: {LaunchVersion}, MinimumRamMb: {MinimumRamMb}, MaximumRamMb: {MaximumRamMb}, Resolution: {ScreenWidth}x{ScreenHeight}, Fullscreen: {Fullscreen}",
            source.LaunchVersion,
            source.MinimumRamMb,
            source.MaximumRamMb,
            source.ScreenWidth,
            source.ScreenHeight,
            source.Fullscreen);

        // The values are worked out and validated on a copy first, so a refused file leaves the
        // shared instance as it was.
        var applied = new GameOptions();

        // The same trimming as UpdateLaunchVersionAsync, so a blank version from a file becomes
        // null.
        applied.LaunchVersion = string.IsNullOrWhiteSpace(source.LaunchVersion)
            ? null
            : source.LaunchVersion.Trim();

        // Each non-positive size falls back to its default on its own; for example, a file with
        // MinimumRamMb 0 and MaximumRamMb 4096 keeps 4096 and takes only the default minimum.
        applied.MinimumRamMb = source.MinimumRamMb > 0
            ? source.MinimumRamMb
            : GameOptions.Default.MinimumRamMb;

        applied.MaximumRamMb = source.MaximumRamMb > 0
            ? source.MaximumRamMb
            : GameOptions.Default.MaximumRamMb;

        applied.ScreenWidth = source.ScreenWidth > 0
            ? source.ScreenWidth
            : GameOptions.Default.ScreenWidth;

        applied.ScreenHeight = source.ScreenHeight > 0
            ? source.ScreenHeight
            : GameOptions.Default.ScreenHeight;

        applied.Fullscreen = source.Fullscreen;
        // Even after the fallbacks, a loaded minimum above the loaded maximum (for example 8192
        // and 4096) still fails here with InvalidDataException, before the shared instance is
        // touched.
        ValidateGameOptions(applied);

        GameOptions.LaunchVersion = applied.LaunchVersion;
        GameOptions.MinimumRamMb = applied.MinimumRamMb;
        GameOptions.MaximumRamMb = applied.MaximumRamMb;
        GameOptions.ScreenWidth = applied.ScreenWidth;
        GameOptions.ScreenHeight = applied.ScreenHeight;
        GameOptions.Fullscreen = applied.Fullscreen;

        _logger.LogDebug("Game options were applied successfully.");
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so a set with both MinimumRamMb 0
    /// and ScreenWidth 0 reports only the RAM error. Every failure is an InvalidDataException,
    /// unlike the argument exceptions the setters throw.
    /// </summary>
    private void ValidateGameOptions(GameOptions options)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        _logger.LogDebug(
            "Validating game options. MinimumRamMb: {MinimumRamMb}, MaximumRamMb: {MaximumRamMb}, ScreenWidth: {ScreenWidth}, ScreenHeight: {ScreenHeight}",
            options.MinimumRamMb,
            options.MaximumRamMb,
            options.ScreenWidth,
            options.ScreenHeight);

        if (options.MinimumRamMb <= 0)
        {
            _logger.LogError(
                "Game options validation failed because MinimumRamMb was {MinimumRamMb}.",
                options.MinimumRamMb);

            throw new InvalidDataException("Minimum RAM must be greater than zero.");
        }

        if (options.MaximumRamMb <= 0)
        {
            _logger.LogError(
                "Game options validation failed because MaximumRamMb was {MaximumRamMb}.",
                options.MaximumRamMb);

            throw new InvalidDataException("Maximum RAM must be greater than zero.");
        }

        // Equal minimum and maximum pass; only a minimum strictly greater than the maximum is
        // refused.
        if (options.MinimumRamMb > options.MaximumRamMb)
        {
            _logger.LogError(
                "Game options validation failed because MinimumRamMb {MinimumRamMb} was greater than MaximumRamMb {MaximumRamMb}.",
                options.MinimumRamMb,
                options.MaximumRamMb);

            throw new InvalidDataException("Minimum RAM cannot be greater than maximum RAM.");
        }

        if (options.ScreenWidth <= 0)
        {
            _logger.LogError(
                "Game options validation failed because ScreenWidth was {ScreenWidth}.",
                options.ScreenWidth);

            throw new InvalidDataException("Screen width must be greater than zero.");
        }

        if (options.ScreenHeight <= 0)
        {
            _logger.LogError(
                "Game options validation failed because ScreenHeight was {ScreenHeight}.",
                options.ScreenHeight);

            throw new InvalidDataException("Screen height must be greater than zero.");
        }

        _logger.LogDebug("Game options validation completed successfully.");
    }

    private async Task SaveAsync<T>(string fileName, T value, CancellationToken cancellationToken)
        where T : BaseConfig
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name cannot be null, empty, or whitespace.", nameof(fileName));
        }

        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Cancellation is checked here before any disk work and then passed to the write; the
        // later delete and move steps no longer observe the token.
        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = GetFullPath(fileName);
        // GetDirectoryName yields null for a root path, which the next check turns into
        // InvalidOperationException.
        var directoryPath = Path.GetDirectoryName(fullPath);

        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            _logger.LogError(
                "Could not resolve the settings directory path for file {FileName}.",
                fileName);

            throw new InvalidOperationException("Could not resolve the settings directory path.");
        }

        // Also covers a file name that contains subfolders below the config folder; an existing
        // directory is left as it is.
        Directory.CreateDirectory(directoryPath);

        // The JSON is first written completely to a sibling .tmp file, so a failed or cancelled
        // write leaves the existing settings file intact; a leftover .tmp is simply overwritten on
        // the next save.
        var temporaryPath = fullPath + ".tmp";
        var json = JsonConvert.SerializeObject(value, Formatting.Indented);

        _logger.LogDebug(
            "Writing settings file {FileName} to temporary path {TemporaryPath} before replacing {FullPath}.",
            fileName,
            temporaryPath,
            fullPath);

        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);

        // File.Move without an overwrite flag throws if the target exists, hence the delete;
        // between the delete and the move the settings file is briefly absent.
        if (File.Exists(fullPath))
        {
            _logger.LogDebug(
                "Deleting existing settings file at {FullPath}.",
                fullPath);

            File.Delete(fullPath);
        }

        File.Move(temporaryPath, fullPath);

        _logger.LogInformation(
            "Settings file {FileName} was saved successfully to {FullPath}.",
            fileName,
            fullPath);
    }

    private async Task<T?> LoadAsync<T>(string fileName, CancellationToken cancellationToken)
        where T : BaseConfig
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name cannot be null, empty, or whitespace.", nameof(fileName));
        }

        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = GetFullPath(fileName);

        // Null means absent to the callers: a missing file, blank content or a JSON literal null
        // all return null, and the load methods treat these cases the same way.
        if (!File.Exists(fullPath))
        {
            _logger.LogInformation(
                "Settings file {FileName} was not found at {FullPath}.",
                fileName,
                fullPath);

            return null;
        }

        _logger.LogDebug(
            "Loading settings file {FileName} from {FullPath}.",
            fileName,
            fullPath);

        // The whole file is read into memory before parsing; blank content is logged as a warning
        // and returned as null rather than handed to the parser.
        var json = await File.ReadAllTextAsync(fullPath, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning(
                "Settings file {FileName} at {FullPath} was empty.",
                fileName,
                fullPath);

            return null;
        }

        try
        {
            var result = JsonConvert.DeserializeObject<T>(json);

            if (result is null)
            {
                _logger.LogWarning(
                    "Deserializing settings file {FileName} at {FullPath} returned null.",
                    fileName,
                    fullPath);
            }
            else
            {
                _logger.LogDebug(
                    "Settings file {FileName} was deserialized successfully.",
                    fileName);
            }

            return result;
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped into InvalidDataException, with the path and type
            // name; read errors from ReadAllTextAsync propagate unchanged.
            _logger.LogError(
                exception,
                "Failed to deserialize settings file {FileName} at {FullPath} to {TypeName}.",
                fileName,
                fullPath,
                typeof(T).Name);

            throw new InvalidDataException(
                $"Failed to deserialize settings file '{fullPath}' to {typeof(T).Name}.",
                exception);
        }
    }

    private string GetFullPath(string fileName)
    {
        // The config folder is looked up from the file store on every call rather than cached, so
        // loads and saves follow whatever folder the store returns at that moment.
        var fullPath = Path.Combine(
            _fileStore.GetOrCreate(FolderLocation.Config),
            fileName);

        _logger.LogDebug(
            "Resolved settings file path for {FileName} to {FullPath}.",
            fileName,
            fullPath);

        return fullPath;
    }
}
