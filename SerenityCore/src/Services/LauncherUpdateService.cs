/*
 * Decides whether the launcher needs an update by comparing the local and remote launcher
 * manifests fetched through the manifest service, and starts an external updater executable
 * pointed at a new download URI. The configured options can force an update and supply the
 * updater's location. The fields are set once in the constructor and never changed, so the service
 * holds no per-call state. The two public methods are independent: the check returns only a flag,
 * and the caller must supply the manifest that LaunchUpdaterAsync hands to the updater.
 */
using Microsoft.Extensions.Logging;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Models.Configuration;
using SerenityCore.Models.Manifests;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCore.Services
{
    /// <summary>
    /// Provides launcher update operations for checking whether the launcher
    /// needs to be updated and launching the updater process.
    /// </summary>
    public sealed class LauncherUpdateService : IUpdateService
    {
        private readonly IManifestService _manifestService;
        /// <summary>
        /// Read on every call rather than copied, so ForceUpdate and the updater path take effect
        /// from whatever this options object holds at the time of the call.
        /// </summary>
        private readonly LauncherUpdateServiceOptions _options;
        private readonly ILogger<LauncherUpdateService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="LauncherUpdateService"/> class.
        /// </summary>
        /// <param name="manifestService">The manifest service.</param>
        /// <param name="options">The launcher update service configuration options.</param>
        /// <param name="logger">The logger instance.</param>
        public LauncherUpdateService(
            IManifestService manifestService,
            LauncherUpdateServiceOptions options,
            ILogger<LauncherUpdateService> logger)
        {
            // Each dependency is checked here, so a missing one fails at construction instead of
            // at the first update check or launch.
            _manifestService = manifestService ?? throw new ArgumentNullException(nameof(manifestService));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Determines whether the launcher requires an update by comparing the local manifest
        /// against the remote manifest.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>True if the launcher requires an update; otherwise, false.</returns>
        public async Task<bool> DoesLauncherNeedUpdating(CancellationToken cancellationToken = default)
        {
            // This check runs before the token is examined and before any manifest is fetched, so
            // a forced update returns true even for an already cancelled token.
            if (_options.ForceUpdate)
            {
                _logger.LogWarning("Launcher update check is being forced by configuration.");
                return true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogDebug("Checking whether the launcher requires an update.");

            LauncherManifestModel localManifest =
                await _manifestService.GetLocalLauncherManifestAsync(cancellationToken).ConfigureAwait(false);

            // Missing or incomplete local data is treated as needing an update and returns true,
            // while the same problems on the remote side below throw instead.
            if (localManifest is null)
            {
                _logger.LogInformation("No local launcher manifest was found. The launcher will be treated as requiring an update.");
                return true;
            }

            if (localManifest.Version is null)
            {
                _logger.LogWarning("Local launcher manifest did not contain a valid version. The launcher will be treated as requiring an update.");
                return true;
            }

            if (string.IsNullOrWhiteSpace(localManifest.Sha512Hash))
            {
                _logger.LogWarning("Local launcher manifest did not contain a valid SHA-512 hash. The launcher will be treated as requiring an update.");
                return true;
            }

            // The remote manifest is fetched only after the local one is complete, so a missing or
            // incomplete local manifest never triggers a remote request.
            LauncherManifestModel remoteManifest =
                await _manifestService.GetRemoteLauncherManifestAsync(cancellationToken).ConfigureAwait(false);

            // A missing remote manifest throws rather than returning false, so an unreachable or
            // broken remote is never reported as the launcher being up to date.
            if (remoteManifest is null)
            {
                _logger.LogError("Remote launcher manifest could not be loaded.");
                throw new InvalidOperationException("Remote launcher manifest could not be loaded.");
            }

            if (remoteManifest.Version is null)
            {
                _logger.LogError("Remote launcher manifest did not contain a valid version.");
                throw new InvalidOperationException("Remote launcher manifest returned an invalid version.");
            }

            if (string.IsNullOrWhiteSpace(remoteManifest.Sha512Hash))
            {
                _logger.LogError("Remote launcher manifest did not contain a valid SHA-512 hash.");
                throw new InvalidOperationException("Remote launcher manifest returned an invalid SHA-512 hash.");
            }

            bool versionMismatch = localManifest.Version != remoteManifest.Version;

            // Both hashes are trimmed and compared without regard to case, so "ABC12 " and "abc12"
            // count as equal and a formatting difference alone does not trigger an update.
            bool hashMismatch =
                !string.Equals(
                    localManifest.Sha512Hash.Trim(),
                    remoteManifest.Sha512Hash.Trim(),
                    StringComparison.OrdinalIgnoreCase);

            _logger.LogInformation(
                "Launcher update check complete. LocalVersion: {LocalVersion}, RemoteVersion: {RemoteVersion}, VersionMismatch: {VersionMismatch}, HashMismatch: {HashMismatch}",
                localManifest.Version,
                remoteManifest.Version,
                versionMismatch,
                hashMismatch);

            // Either mismatch is enough: a matching version with a different hash still reports
            // that an update is needed, and so does a matching hash with a different version.
            return versionMismatch || hashMismatch;
        }

        /// <summary>
        /// Launches the updater process using the download URI from the provided launcher manifest.
        /// </summary>
        /// <param name="newManifest">The launcher manifest containing the update information.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task LaunchUpdaterAsync(LauncherManifestModel newManifest, CancellationToken cancellationToken = default)
        {
            // The token is observed only here, at entry; once validation and the process start
            // begin, cancellation no longer stops them.
            cancellationToken.ThrowIfCancellationRequested();

            if (newManifest is null)
            {
                throw new ArgumentNullException(nameof(newManifest));
            }

            if (newManifest.DownloadUri is null)
            {
                _logger.LogError("Updater launch failed because the launcher manifest did not contain a download URI.");
                throw new InvalidOperationException("Launcher manifest does not contain a download URI.");
            }

            // The URI must be absolute because AbsoluteUri, used for the argument and the log
            // below, throws for a relative Uri.
            if (!newManifest.DownloadUri.IsAbsoluteUri)
            {
                _logger.LogError(
                    "Updater launch failed because the launcher download URI was not absolute. DownloadUri: {DownloadUri}",
                    newManifest.DownloadUri);

                throw new InvalidOperationException("Launcher download URI must be absolute.");
            }

            string updaterPath = _options.EvnonexUpdaterPath;

            if (string.IsNullOrWhiteSpace(updaterPath))
            {
                _logger.LogError("Updater launch failed because the updater path was not configured.");
                throw new InvalidOperationException("Updater path is not configured.");
            }

            // A relative path would be resolved against the process's current directory, so only
            // fully qualified paths are accepted.
            if (!Path.IsPathFullyQualified(updaterPath))
            {
                _logger.LogError(
                    "Updater launch failed because the updater path was not absolute. UpdaterPath: {UpdaterPath}",
                    updaterPath);

                throw new InvalidOperationException("Updater path must be absolute.");
            }

            if (!File.Exists(updaterPath))
            {
                _logger.LogError(
                    "Updater launch failed because the updater executable was not found at {UpdaterPath}.",
                    updaterPath);

                throw new FileNotFoundException("Evnonex updater program was not found.", updaterPath);
            }

            // The updater runs from its own folder, so any relative paths it uses resolve next to
            // the executable.
            string? workingDirectory = Path.GetDirectoryName(updaterPath)
                ?? throw new InvalidOperationException("Updater working directory could not be resolved.");

            // The argument string is -url followed by the download URI's absolute form in double
            // quotes.
            string arguments = $"-url \"{newManifest.DownloadUri.AbsoluteUri}\"";

            // UseShellExecute is false, so the file is started directly as an executable; its
            // output is not redirected and is never read here.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = workingDirectory,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            _logger.LogInformation(
                "Launching updater process. UpdaterPath: {UpdaterPath}, WorkingDirectory: {WorkingDirectory}, DownloadUri: {DownloadUri}",
                updaterPath,
                workingDirectory,
                newManifest.DownloadUri.AbsoluteUri);

            // The InvalidOperationException thrown for a null process is also caught by this
            // block, so callers receive it as the inner exception of a second
            // InvalidOperationException.
            try
            {
                // The started process is not awaited, and this method returns as soon as the
                // process has started; disposing releases only the handle, not the process.
                using Process? process = Process.Start(processStartInfo);

                if (process is null)
                {
                    _logger.LogError(
                        "Updater process start returned null for executable {UpdaterPath}.",
                        updaterPath);

                    throw new InvalidOperationException("Failed to start updater process.");
                }

                _logger.LogInformation(
                    "Updater process launched successfully. ProcessId: {ProcessId}, UpdaterPath: {UpdaterPath}",
                    process.Id,
                    updaterPath);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Every failure except cancellation is logged and rewrapped with the original as
                // the inner exception; an OperationCanceledException is excluded by the filter and
                // propagates unchanged.
                _logger.LogError(ex, "Failed to launch updater process from {UpdaterPath}.", updaterPath);
                throw new InvalidOperationException("Failed to launch updater process.", ex);
            }

            // All work above runs synchronously, so the returned task is already complete, and any
            // validation or start failure is thrown directly from the call instead of through the
            // task.
            return Task.CompletedTask;
        }
    }
}
