/*
 * Prepares the launcher at startup: it restores saved settings, finds an installation folder, and
 * makes sure a current manifest is held. As an entry point, StartAsync first loads
 * appsettings.json so that a saved installation path takes priority over auto-detection. It then
 * reads the local manifest, checks it against the remote version and downloads a copy when needed.
 * The manifest lives in _localManifest, which DownloadManifest overwrites and IApplicationState
 * exposes through Model. SaveApplicationSettings writes the store's current path back into the
 * same JSON file.
 */
using Cysharp.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Models.Manifests;
using SerenityCore.Services;
using SerenityLauncher.Settings;
using SerenityLauncher.Stores;
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using VContainer.Unity;

namespace SerenityLauncher.Managers;

public sealed class ApplicationManager : IAsyncStartable, IApplicationState
{
  private readonly ManifestService _manifestService;
  private readonly ILogger<ApplicationManager> _logger;
  private readonly IFileStore _fileStore;
  /// <summary>
  /// Replaced as a whole by LoadApplicationSettings; it holds defaults until StartAsync has run.
  /// </summary>
  public ApplicationSettings ApplicationSettings { get; private set; } = new ApplicationSettings();

  private ManifestModel? _localManifest;
  private bool _manifestUpdated = false;
  /// <summary>
  /// True whenever a manifest is held, which is the case on every path where StartAsync returns
  /// normally.
  /// </summary>
  public bool ManifestUpdated => this.Model is not null;
  public ManifestModel? Model => _localManifest;

  public ApplicationManager(
      ManifestService manifestService,
      ILogger<ApplicationManager> logger,
      IFileStore fileStore)
  {
    _manifestService = manifestService ?? throw new ArgumentNullException(nameof(manifestService));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
  }

  /// <summary>
  /// Lists candidate instance folders for the current platform in order of preference, since the
  /// caller takes the first one that exists. Platforms not listed get an empty array, so detection
  /// finds nothing.
  /// </summary>
  private static string[] GetCandidateInstallationPaths()
  {
    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    // On Linux, the first candidate uses XDG_DATA_HOME when it is set and not blank, otherwise
    // ~/.local/share; the second candidate always uses ~/.local/share.
    return Application.platform switch
    {
      RuntimePlatform.WindowsEditor or RuntimePlatform.WindowsPlayer =>
      [
              Path.Combine(roamingAppData, "ModrinthApp", "profiles", "Serenity Craft"),
              Path.Combine(roamingAppData, "PrismLauncher", "instances", "Serenity Craft", "minecraft"),
          ],

      RuntimePlatform.OSXEditor or RuntimePlatform.OSXPlayer =>
      [
              Path.Combine(userProfile, "Library", "Application Support", "ModrinthApp", "profiles", "Serenity Craft"),
              Path.Combine(userProfile, "Library", "Application Support", "PrismLauncher", "instances", "Serenity Craft", "minecraft"),
          ],

      RuntimePlatform.LinuxEditor or RuntimePlatform.LinuxPlayer =>
      [
              Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is var xdgDataHome && !string.IsNullOrWhiteSpace(xdgDataHome)
                ? xdgDataHome
                : Path.Combine(userProfile, ".local", "share"),
                "ModrinthApp", "profiles", "Serenity Craft"),

              Path.Combine(userProfile, ".local", "share", "PrismLauncher", "instances", "Serenity Craft", "minecraft"),
          ],

      _ => Array.Empty<string>(),
    };
  }

  /// <summary>
  /// Acts only when the store is a PreinstalledFileStore with no path yet, so a path restored from
  /// settings is kept. The first candidate that exists becomes the base directory. Any exception is
  /// logged as a warning and swallowed, so startup continues with no path set.
  /// </summary>
  private void TryAutoDetectInstallationPath()
  {
    if (_fileStore is not PreinstalledFileStore preinstalledFileStore)
    {
      return;
    }

    if (preinstalledFileStore.HasInstallationPath)
    {
      return;
    }

    try
    {
      string[] candidatePaths = GetCandidateInstallationPaths();

      foreach (string candidatePath in candidatePaths)
      {
        if (!Directory.Exists(candidatePath))
        {
          continue;
        }

        preinstalledFileStore.SetBaseDirectoryPath(candidatePath);
        _logger.LogInformation(
            "Auto-detected installation path: {FolderPath}",
            candidatePath);
        return;
      }

      _logger.LogInformation(
          "No supported installation path was auto-detected.");
    }
    catch (Exception exception)
    {
      _logger.LogWarning(
          exception,
          "Failed while trying to auto-detect installation path.");
    }
  }

  public async UniTask StartAsync(CancellationToken cancellation = default)
  {
    _manifestUpdated = false;


    // This must run before detection: loading settings may set the store's path, and detection
    // then leaves that path alone.
    await this.LoadApplicationSettings(cancellation);

    this.TryAutoDetectInstallationPath();

    _logger.LogInformation("Checking local manifest.");
    // AttachExternalCancellation makes the await end with OperationCanceledException as soon as
    // the token fires, even if the underlying Task is still running. A null result here means a
    // download happens before any remote version check.
    _localManifest = await _manifestService.GetLocalSerenityManifestAsync(cancellation).AsUniTask().AttachExternalCancellation(cancellation);

    if (_localManifest is null)
    {
      _logger.LogInformation("No local manifest found. Downloading manifest.");

      await this.DownloadManifest(cancellation);

      if (_localManifest is null)
      {
        _logger.LogError("Manifest is still null after download.");
        // Startup cannot go on without a manifest, so a null download makes StartAsync fail.
        throw new InvalidDataException("Manifest is null after download.");
      }

      _manifestUpdated = true;

      _logger.LogInformation("Initial manifest download completed.");
      return;
    }

    _logger.LogInformation("Checking remote manifest version.");

    var remoteVersion = await _manifestService
        .GetRemoteSerenityManifestVersionAsync(cancellation)
        .AsUniTask()
        .AttachExternalCancellation(cancellation);

    // Any difference triggers a download, not only a newer remote version; a remote version lower
    // than the local one still replaces the local manifest.
    if (remoteVersion != _localManifest.SerenityVersion)
    {
      _logger.LogInformation(
          "Manifest is outdated. Local version: {LocalVersion}, Remote version: {RemoteVersion}. Downloading update.",
          _localManifest.SerenityVersion,
          remoteVersion);

      await this.DownloadManifest(cancellation);

      if (_localManifest is null)
      {
        _logger.LogError("Manifest is null after update download.");
        throw new InvalidDataException("Manifest is null after update download.");
      }

      _manifestUpdated = true;

      _logger.LogInformation(
          "Manifest updated successfully. Current version: {CurrentVersion}.",
          _localManifest.SerenityVersion);
      return;
    }

    _logger.LogInformation(
        "Manifest is up to date. Current version: {CurrentVersion}.",
        _localManifest.SerenityVersion);
  }

  /// <summary>
  /// Overwrites _localManifest even when the result is null and only logs that case, so callers
  /// must check Model; StartAsync turns a null result into an exception.
  /// </summary>
  public async UniTask DownloadManifest(CancellationToken cancellation = default)
  {
    _logger.LogDebug("Downloading manifest.");

    _localManifest = await _manifestService
          .GetSerenityManifestAsync(cancellation)
          .AsUniTask()
          .AttachExternalCancellation(cancellation);

    if (_localManifest is null)
    {
      _logger.LogWarning("Downloaded manifest result was null.");
      return;
    }
  }

  private async UniTask LoadApplicationSettings(CancellationToken cancellation = default)
  {
    _logger.LogDebug("Loading application settings.");

    // This is the same path that SaveApplicationSettings writes, so saved settings round-trip
    // between runs.
    var filePath = Path.Combine(Application.persistentDataPath, "appsettings.json");

    if (!File.Exists(filePath))
    {
      _logger.LogInformation(
          "Application settings file not found. Using defaults.");
      this.ApplicationSettings = new ApplicationSettings();
      return;
    }

    var json = await File.ReadAllTextAsync(filePath, cancellation);

    // A file holding the JSON literal null falls back to defaults; malformed JSON or a read error
    // propagates out of StartAsync.
    this.ApplicationSettings = JsonConvert.DeserializeObject<ApplicationSettings>(json)
        ?? new ApplicationSettings();

    _logger.LogInformation(
       "Application settings loaded.");

    // A blank saved path is ignored, so auto-detection still runs afterwards.
    if (_fileStore is PreinstalledFileStore preinstalledFileStore
      && !string.IsNullOrWhiteSpace(this.ApplicationSettings.InstallationPath))
    {
      preinstalledFileStore.SetBaseDirectoryPath(this.ApplicationSettings.InstallationPath);
      _logger.LogInformation(
          "Restored installation path from application settings: {InstallationPath}",
          this.ApplicationSettings.InstallationPath);
    }
  }

  /// <summary>
  /// Every failure is logged and rethrown to the caller; cancellation is logged as a warning rather
  /// than an error.
  /// </summary>
  public async UniTask SaveApplicationSettings(CancellationToken cancellation = default)
  {
    _logger.LogDebug("Saving application settings.");

    try
    {
      // Copies the store's current path into the settings before serializing, so a detected or
      // chosen folder is restored by LoadApplicationSettings on the next run.
      if (_fileStore is PreinstalledFileStore preinstalledFileStore
          && preinstalledFileStore.HasInstallationPath)
      {
        ApplicationSettings.InstallationPath = preinstalledFileStore.GetBaseDirectoryPath();
      }

      var filePath = Path.Combine(Application.persistentDataPath, "appsettings.json");
      var directoryPath = Path.GetDirectoryName(filePath);

      // Creates the persistent data folder if it is missing so the write does not fail; an
      // existing settings file is overwritten.
      if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
      {
        Directory.CreateDirectory(directoryPath);
      }

      var json = JsonConvert.SerializeObject(ApplicationSettings, Formatting.Indented);

      await File.WriteAllTextAsync(filePath, json, cancellation);

      _logger.LogInformation(
          "Application settings saved to {FilePath}",
          filePath);
    }
    catch (OperationCanceledException)
    {
      _logger.LogWarning("Saving application settings was cancelled.");
      throw;
    }
    catch (Exception exception)
    {
      _logger.LogError(
          exception,
          "Failed to save application settings.");
      throw;
    }
  }
}
