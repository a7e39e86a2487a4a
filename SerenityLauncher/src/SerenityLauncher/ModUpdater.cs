/*
 * Unity component for the launcher's mod update screen: it lets the user pick an installation
 * folder, checks that the update can run, and runs the mod manager's update while showing progress
 * text. Construct receives the dependencies by injection, and Start relies on them to wire the two
 * buttons, fill the path label and start the log view. The folder picker's callback checks the
 * folder name and passes the path to the preinstalled file store, and the update step later tests
 * that store through HasInstallationPath. The update is started without being awaited and is tied
 * to the component's lifetime. It disables the update button while running and sends
 * DownloadProgress reports to OnProgressUpdated, which formats them on the main thread into the
 * progress label.
 */
using Cysharp.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using SFB;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Models.Progress;
using SerenityLauncher.Loggers;
using SerenityLauncher.Managers;
using SerenityLauncher.Stores;
using SerenityLauncher.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace SerenityLauncher
{
    public sealed class ModUpdater : MonoBehaviour
    {
        /// <summary>
        /// These five fields are set only by Construct, which rejects nulls, so none is null once
        /// injection has run.
        /// </summary>
        private UnityLogSink _logSink;
        private ModManager _modManager;
        private PreinstalledFileStore _preinstalledFileStore;
        private IApplicationState _applicationManager;
        private ILogger<ModUpdater> _logger;

        /// <summary>
        /// Serialized references may be left unassigned in the scene, so every use below checks
        /// them for null first.
        /// </summary>
        [Header("UI Elements")]
        [SerializeField] private Button _updateModsButton;
        [SerializeField] private Button _selectInstallationButton;
        [SerializeField] private TextMeshProUGUI _installationPathLabel;

        [Header("Progress")]
        [SerializeField] private TextMeshProUGUI _progressText;

        /// <summary>
        /// Optional log view; Start hands it the injected sink.
        /// </summary>
        [SerializeField] private UnityLoggerView _log;

        /// <summary>
        /// VContainer calls methods marked [Inject]; any null dependency throws
        /// ArgumentNullException here, before Start can use it.
        /// </summary>
        [Inject]
        public void Construct
            (
            UnityLogSink logSink,
        ModManager manager,
            PreinstalledFileStore preinstalledFileStore,
            IApplicationState applicationManager,
            ILogger<ModUpdater> logger
            )
        {
            _logSink = logSink ?? throw new ArgumentNullException(nameof(logSink));
            _modManager = manager ?? throw new ArgumentNullException(nameof(manager));
            _preinstalledFileStore = preinstalledFileStore ?? throw new ArgumentNullException(nameof(preinstalledFileStore));
            _applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Runs after injection; RefreshInstallationPathLabel reads the file store, so the store
        /// must already be set.
        /// </summary>
        public void Start()
        {
            if (_log != null)
            {
                _log.Initialize(_logSink);
            }

            if (_updateModsButton != null)
            {
                // Removing before adding leaves exactly one registration of the handler, so a
                // click never starts two updates from one listener.
                _updateModsButton.onClick.RemoveListener(OnModsButtonClicked);
                _updateModsButton.onClick.AddListener(OnModsButtonClicked);
            }

            if (_selectInstallationButton != null)
            {
                _selectInstallationButton.onClick.RemoveListener(OnSelectInstallationButtonClicked);
                _selectInstallationButton.onClick.AddListener(OnSelectInstallationButtonClicked);
            }

            RefreshInstallationPathLabel();
            // Starts with an empty progress label rather than any text set in the scene.
            SetProgressText(string.Empty);
        }

        /// <summary>
        /// Detaches the same handlers Start attached, so the buttons keep no references to a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_updateModsButton != null)
            {
                _updateModsButton.onClick.RemoveListener(OnModsButtonClicked);
            }

            if (_selectInstallationButton != null)
            {
                _selectInstallationButton.onClick.RemoveListener(OnSelectInstallationButtonClicked);
            }
        }

        private void OnSelectInstallationButtonClicked()
        {
            // Opens a native folder dialog that starts in Unity's persistent data folder and
            // allows one folder; the choice arrives later in OnInstallationFolderSelected.
            StandaloneFileBrowser.OpenFolderPanelAsync(
                title: "Select Serenity Craft Install Path",
                directory: Application.persistentDataPath,
                multiselect: false,
                cb: OnInstallationFolderSelected);
        }

        /// <summary>
        /// A null or empty array, or a blank first entry, is treated as a cancelled dialog, and the
        /// stored path is left unchanged.
        /// </summary>
        private void OnInstallationFolderSelected(string[] selectedPaths)
        {
            if (selectedPaths == null || selectedPaths.Length == 0 || string.IsNullOrWhiteSpace(selectedPaths[0]))
            {
                _logger.LogInformation("Folder selection was cancelled.");
                SetProgressText("Folder selection cancelled.");
                return;
            }

            var selectedPath = selectedPaths[0].Trim();
            // GetFileName returns the last path segment, for example "C:\Games\Serenity Craft"
            // gives "Serenity Craft"; a path ending in a separator gives an empty name and fails
            // the check below.
            var folderName = Path.GetFileName(selectedPath);

            // The comparison ignores case, so a folder named "serenity craft" is also accepted.
            if (!string.Equals(folderName, "Serenity Craft", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Invalid installation directory selected: {FolderPath}", selectedPath);
                SetProgressText("Please select the Serenity Craft installation folder.");
                return;
            }

            // The store also writes the path into the application settings and starts saving them,
            // so the label is refreshed only after the store holds the new value.
            _preinstalledFileStore.SetBaseDirectoryPath(selectedPath);
            RefreshInstallationPathLabel();

            _logger.LogInformation("Installation path selected: {FolderPath}", selectedPath);
            SetProgressText("Installation path selected.");
        }

        private void OnModsButtonClicked()
        {
            // The token is cancelled when this component is destroyed; Forget discards the
            // returned task, so the rethrown cancellation in UpdateMods never reaches this
            // handler.
            UpdateMods(this.GetCancellationTokenOnDestroy()).Forget();
        }

        /// <summary>
        /// The checks run in order (installation path, then the manifest flag, then the manifest
        /// model), and each failure only sets a message and returns. The button is disabled only
        /// after all checks pass, so early returns leave it usable.
        /// </summary>
        private async UniTask UpdateMods(CancellationToken token)
        {
            SetProgressText("Preparing mod update...");

            if (!_preinstalledFileStore.HasInstallationPath)
            {
                SetProgressText("Please choose an installation path first.");
                return;
            }

            // A false flag stops the update even when a model object is present.
            if (!_applicationManager.ManifestUpdated)
            {
                SetProgressText("There was an error loading the latest manifest. Please restart the application.");
                Debug.Log($"Manifest - {_applicationManager.ManifestUpdated}");
                return;
            }

            var manifest = _applicationManager.Model;

            if (manifest == null)
            {
                SetProgressText("Manifest is not available.");
                _logger.LogError("Manifest was null when attempting to update mods.");
                return;
            }

            // A non-interactable Unity button raises no onClick, so a second update cannot start
            // while this one is awaited.
            if (_updateModsButton != null)
            {
                _updateModsButton.interactable = false;
            }

            try
            {
                // Progress<T> captures the current synchronization context when it is created, and
                // each report is passed to OnProgressUpdated through that context.
                await _modManager.UpdateModsAsync(
                    manifest,
                    new Progress<DownloadProgress>(OnProgressUpdated),
                    token);

                SetProgressText("Mods updated successfully.");
                _logger.LogInformation("Mod update completed successfully.");
            }
            catch (OperationCanceledException)
            {
                SetProgressText("Mod update cancelled.");
                _logger.LogWarning("Mod update was cancelled.");
                // Cancellation is rethrown after the message is set; the finally block still runs
                // first, so the button is enabled again.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported in the label, the injected logger and the Unity
                // console, and is not rethrown.
                SetProgressText($"Mod update failed: {ex.Message}");
                _logger.LogError(ex, "Mod update failed.");
                Debug.LogException(ex, this);
            }
            finally
            {
                // Runs on success, failure and cancellation alike.
                if (_updateModsButton != null)
                {
                    _updateModsButton.interactable = true;
                }
            }
        }

        /// <summary>
        /// Null reports are ignored. Formatting runs in a fire-and-forget UniTask that first
        /// switches to the main thread, because TextMeshPro text may only be changed there.
        /// </summary>
        private void OnProgressUpdated(DownloadProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            UniTask.Void(async () =>
            {
                await UniTask.SwitchToMainThread();

                var fileName = string.IsNullOrWhiteSpace(progress.FileName)
                    ? "Unknown file"
                    : progress.FileName;

                var downloaded = FormatBytes(progress.BytesDownloaded);
                var total = progress.TotalBytes.HasValue
                    ? FormatBytes(progress.TotalBytes.Value)
                    : "Unknown size";

                // One decimal place, for example 42.36 becomes "42.4%".
                var percent = progress.PercentComplete.HasValue
                    ? $"{progress.PercentComplete.Value:0.0}%"
                    : "Calculating...";

                // A rate of zero or less counts as unknown; the cast drops the fraction, for
                // example 1536.7 becomes 1536 and shows "1.5 KB/s".
                var speed = progress.BytesPerSecond.HasValue && progress.BytesPerSecond.Value > 0
                    ? $"{FormatBytes((long)progress.BytesPerSecond.Value)}/s"
                    : "Unknown speed";

                var eta = progress.EstimatedTimeRemaining.HasValue
                    ? FormatTime(progress.EstimatedTimeRemaining.Value)
                    : "Unknown ETA";

                var statusMessage = string.IsNullOrWhiteSpace(progress.StatusMessage)
                    ? string.Empty
                    : progress.StatusMessage;

                // Completed wins over indeterminate; an indeterminate report leaves out percent,
                // total and ETA, and the full layout is used only when neither flag is set.
                if (progress.IsCompleted)
                {
                    SetProgressText(
                        $"Completed\n" +
                        $"File: {fileName}\n" +
                        $"{downloaded} / {total}");
                    return;
                }

                if (progress.IsIndeterminate)
                {
                    SetProgressText(
                        $"{(string.IsNullOrWhiteSpace(statusMessage) ? "Downloading..." : statusMessage)}\n" +
                        $"File: {fileName}\n" +
                        $"Downloaded: {downloaded}\n" +
                        $"Speed: {speed}");
                    return;
                }

                SetProgressText(
                    $"{(string.IsNullOrWhiteSpace(statusMessage) ? "Downloading..." : statusMessage)}\n" +
                    $"File: {fileName}\n" +
                    $"Progress: {percent}\n" +
                    $"Downloaded: {downloaded} / {total}\n" +
                    $"Speed: {speed}\n" +
                    $"ETA: {eta}");
            });
        }

        /// <summary>
        /// Does nothing when no label is assigned; otherwise shows the store's current path or a
        /// placeholder.
        /// </summary>
        private void RefreshInstallationPathLabel()
        {
            if (_installationPathLabel == null)
            {
                return;
            }

            _installationPathLabel.text = _preinstalledFileStore.HasInstallationPath
                ? $"Path: {_preinstalledFileStore.GetBaseDirectoryPath()}"
                : "No installation path selected.";
        }

        private void SetProgressText(string text)
        {
            if (_progressText != null)
            {
                _progressText.text = text;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, for example
        /// 1572864 becomes 1536 KB and then "1.5 MB". The "0.##" format drops trailing zeros, so
        /// 1024 shows "1 KB", and negative values stay in bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };

            double value = bytes;
            int index = 0;

            while (value >= 1024 && index < sizes.Length - 1)
            {
                value /= 1024;
                index++;
            }

            return $"{value:0.##} {sizes[index]}";
        }

        /// <summary>
        /// Picks the unit by total length. For example, 90 seconds gives "1m 30s", and 3725 seconds
        /// gives "1h 2m" with the seconds left out. Anything under one second, including negative
        /// spans, gives "Less than 1s".
        /// </summary>
        private static string FormatTime(TimeSpan timeSpan)
        {
            if (timeSpan.TotalSeconds < 1)
            {
                return "Less than 1s";
            }

            if (timeSpan.TotalMinutes < 1)
            {
                return $"{timeSpan.Seconds}s";
            }

            if (timeSpan.TotalHours < 1)
            {
                return $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
            }

            return $"{(int)timeSpan.TotalHours}h {timeSpan.Minutes}m";
        }
    }
}
