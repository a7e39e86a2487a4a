using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using SerenityCore.Installation;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Progress;
using SerenityCore.Services;
using System;
using System.Threading;
using VContainer;

namespace SerenityLauncher.Managers;

/// <summary>
/// Runs the mod update process through ModService against an environment from
/// InstallationStateService.
/// </summary>
public class ModManager
{
  private readonly ModService _modService;
  private readonly ILogger<ModManager> _logger;
  private readonly InstallationStateService _installationStateService;

  private InstallEnvironment? _mockEnvironment;

  [Inject]
  public ModManager(ModService modService, ILogger<ModManager> logger, InstallationStateService installationStateService)
  {
    _modService = modService;
    _logger = logger;
    _installationStateService = installationStateService;
  }

  /// <summary>
  /// Performs the Mod Update process against a mocked environment.
  /// </summary>
  /// <param name="manifest">Model of the manifest contains the data containing the Mods which should be installed on the users instance.</param>
  /// <param name="progress">What to report mod install progress to.</param>
  public async UniTask UpdateModsAsync(
      ManifestModel manifest,
      [CanBeNull] IProgress<DownloadProgress> progress = null,
      CancellationToken cancellationToken = default,
      InstallEnvironment environment = null)
  {
    // The environment argument is only checked for logging. The mock environment from the state
    // service is always used.
    if (environment == null)
    {
      _logger.LogDebug("No environment is supplied. Mocking Environment.");
    }

    // Kept in a field, so each call replaces the environment used by the previous one.
    _mockEnvironment = await _installationStateService.GetMockEnvironment(cancellationToken).AsUniTask().AttachExternalCancellation(cancellationToken);

    await _modService.ProcessModsAsync(manifest, _mockEnvironment, progress, cancellationToken).AsUniTask().AttachExternalCancellation(cancellationToken);
  }
}
