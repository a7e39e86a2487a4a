using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Installation;
using SerenityCore.Models.Manifests;
using SerenityCore.Utilities.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCore.Services
{
    public sealed class InstallationStateService : IInstallStateService
    {
        private const string VERSIONS_FOLDER_NAME = "versions";

        private readonly IFileStore _fileStore;
        private readonly IManifestService _manifestService;
        private readonly ILogger<InstallationStateService> _logger;

        public InstallationStateService(
            IFileStore fileStore,
            IManifestService manifestService,
            ILogger<InstallationStateService> logger)
        {
            _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            _manifestService = manifestService ?? throw new ArgumentNullException(nameof(manifestService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets a mocked installation environment state for development and testing.
        /// </summary>
        public async Task<InstallEnvironment> GetMockEnvironment(CancellationToken cancellationToken = default)
        {
            InstalledModsManifestModel installedModsManifest =
                await _manifestService.GetInstalledModsManifestAsync(cancellationToken).ConfigureAwait(false);

            // The version strings here are fixed and do not come from the disk. Only the mods
            // manifest is actually read.
            return new InstallEnvironment(
                osPlatform: GetCurrentPlatform(),
                minecraftInstalled: true,
                minecraftVersion: "26.1",
                neoforgedInstalled: true,
                neoforgedVersion: "26.1.0.19-beta",
                installedModsManifest: installedModsManifest);
        }

        /// <summary>
        /// Gets the current actual installation environment state.
        /// </summary>
        public async Task<InstallEnvironment> GetCurrentEnvironmentAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogDebug("Building current installation environment state.");

            OSPlatform platform = GetCurrentPlatform();

            bool javaInstalled = false;
            string javaVersion = null;

            // Java detection is only logged and is not stored in the returned environment.
            if (TryGetJavaPath(out string javaPath))
            {
                _logger.LogDebug("Java runtime was detected at {JavaPath}. Attempting to read Java version.", javaPath);
                javaInstalled = true;
                javaVersion = GetJavaVersion(javaPath);
            }
            else
            {
                _logger.LogInformation("No managed Java runtime was detected.");
            }

            InstalledVersionState versionState = GetInstalledVersionState();

            InstalledModsManifestModel installedModsManifest =
                await _manifestService.GetInstalledModsManifestAsync(cancellationToken).ConfigureAwait(false);

            // Each component counts as installed exactly when its detected version string is
            // non-blank.
            InstallEnvironment environment = new InstallEnvironment(
                platform,
                minecraftInstalled: !string.IsNullOrWhiteSpace(versionState.MinecraftVersion),
                minecraftVersion: versionState.MinecraftVersion,
                neoforgedInstalled: !string.IsNullOrWhiteSpace(versionState.NeoForgeVersion),
                neoforgedVersion: versionState.NeoForgeVersion,
                installedModsManifest: installedModsManifest);

            _logger.LogInformation(
                "Installation environment resolved. Platform: {Platform}, JavaInstalled: {JavaInstalled}, JavaVersion: {JavaVersion}, MinecraftInstalled: {MinecraftInstalled}, MinecraftVersion: {MinecraftVersion}, NeoForgeInstalled: {NeoForgeInstalled}, NeoForgeVersion: {NeoForgeVersion}, InstalledModsCount: {InstalledModsCount}",
                platform,
                javaInstalled,
                javaVersion,
                environment.MinecraftInstalled,
                environment.MinecraftVersion,
                environment.NeoforgedInstalled,
                environment.NeoforgedVersion,
                environment.InstalledModsManifest.Mods.Count);

            return environment;
        }

        /// <summary>
        /// Gets the current operating system platform.
        /// </summary>
        /// <returns>The current operating system platform.</returns>
        /// <exception cref="PlatformNotSupportedException">
        /// Thrown when the current platform is not one of the supported platforms.
        /// </exception>
        private static OSPlatform GetCurrentPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OSPlatform.Windows;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return OSPlatform.Linux;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return OSPlatform.OSX;
            }

            // Any operating system other than Windows, Linux or macOS stops the whole environment
            // build with this exception.
            throw new PlatformNotSupportedException("The current operating system is not supported.");
        }

        /// <summary>
        /// Gets the Java version for a specific Java executable path.
        /// </summary>
        /// <param name="javaPath">The full path to the Java executable.</param>
        /// <returns>The Java version string, or null if the version could not be determined.</returns>
        private string GetJavaVersion(string javaPath)
        {
            if (string.IsNullOrWhiteSpace(javaPath))
            {
                throw new ArgumentException("Java path cannot be null, empty, or whitespace.", nameof(javaPath));
            }

            if (!File.Exists(javaPath))
            {
                throw new FileNotFoundException("Java executable was not found.", javaPath);
            }

            _logger.LogDebug("Reading Java version from executable at {JavaPath}.", javaPath);

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = javaPath,
                    Arguments = "-version",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            using (process)
            {
                process.Start();

                // Only standard error is read, because java -version writes its version banner
                // there. Standard output is redirected but never drained, so a runtime that writes
                // a lot to it could block before this read returns.
                string output = process.StandardError.ReadToEnd();

                process.WaitForExit();

                // A non-zero exit code alone does not fail the check: any text on standard error
                // is still handed to the parser.
                if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(output))
                {
                    _logger.LogWarning(
                        "Java version check for {JavaPath} exited with code {ExitCode} and produced no version output.",
                        javaPath,
                        process.ExitCode);

                    return null;
                }

                string javaVersion = ParseJavaVersion(output);

                if (string.IsNullOrWhiteSpace(javaVersion))
                {
                    _logger.LogWarning("Java version output from {JavaPath} could not be parsed.", javaPath);
                }
                else
                {
                    _logger.LogDebug("Parsed Java version {JavaVersion} from {JavaPath}.", javaVersion, javaPath);
                }

                return javaVersion;
            }
        }

        /// <summary>
        /// Parses the Java version from the output of java -version.
        /// </summary>
        /// <param name="processOutput">The output text from java -version.</param>
        /// <returns>The parsed Java version, or null if it could not be parsed.</returns>
        private static string ParseJavaVersion(string processOutput)
        {
            if (string.IsNullOrWhiteSpace(processOutput))
            {
                return null;
            }

            // Takes the first double-quoted token in the output. For a banner line such as:
            // openjdk version "21.0.2" 2024-01-16, the result is 21.0.2. Output with no quotes
            // yields null.
            Match match = Regex.Match(processOutput, @"""([^""]+)""");

            return match.Success
                ? match.Groups[1].Value
                : null;
        }

        /// <summary>
        /// Determines whether a Java runtime exists in the installation directory for the current platform.
        /// </summary>
        /// <param name="javaPath">The full path to the detected Java executable, if found.</param>
        /// <returns>True if a Java executable was found; otherwise, false.</returns>
        private bool TryGetJavaPath(out string javaPath)
        {
            // Windows looks for javaw.exe, the console-less launcher, while Linux and macOS look
            // for a plain java file. Both live under the bin folder of the managed runtime folder.
            string javaExecutableName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"javaw.exe" : @"java";
            string javaFolder = _fileStore.Get(FolderLocation.JavaRuntime);
            string javaExecutablePath = Path.Combine(javaFolder, @"bin", javaExecutableName);
            if (!File.Exists(javaExecutablePath))
            {
                _logger.LogDebug(
                    "Managed Java executable was not found at {JavaPath}.",
                    javaExecutablePath);

                javaPath = null;
                return false;
            }

            _logger.LogDebug(
                "Managed Java executable was found at {JavaPath}.",
                javaExecutablePath);

            javaPath = javaExecutablePath;
            return true;
        }

        /// <summary>
        /// Gets the installed Minecraft and NeoForge versions by inspecting version metadata files
        /// inside the configured game's versions directory.
        /// </summary>
        /// <returns>
        /// An <see cref="InstalledVersionState"/> describing the detected Minecraft and NeoForge versions.
        /// </returns>
        private InstalledVersionState GetInstalledVersionState()
        {
            string versionsPath = GetVersionsPath();

            _logger.LogDebug(
                "Inspecting installed version metadata under {VersionsPath}.",
                versionsPath);

            if (!Directory.Exists(versionsPath))
            {
                _logger.LogInformation(
                    "Versions directory does not exist at {VersionsPath}. No Minecraft or NeoForge installation was detected.",
                    versionsPath);

                return InstalledVersionState.Empty();
            }

            // Folders are sorted case-insensitively so the "first found" rules below give the same
            // result on every platform. File systems do not promise any listing order.
            string[] versionDirectories = [.. Directory
                .GetDirectories(versionsPath)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)];

            if (versionDirectories.Length == 0)
            {
                _logger.LogInformation(
                    "Versions directory at {VersionsPath} was empty.",
                    versionsPath);

                return InstalledVersionState.Empty();
            }

            string detectedMinecraftVersion = null;
            string detectedNeoForgeVersion = null;

            foreach (string versionDirectory in versionDirectories)
            {
                string folderName = Path.GetFileName(versionDirectory);

                if (string.IsNullOrWhiteSpace(folderName))
                {
                    _logger.LogDebug(
                        "Skipping version directory with an invalid folder name: {VersionDirectory}.",
                        versionDirectory);

                    continue;
                }

                // A folder is a version only when it holds a JSON file named after the folder
                // itself. For example, versions/1.21/1.21.json counts, and any other layout is
                // skipped.
                string versionJsonFile = Path.Combine(versionDirectory, $"{folderName}.json");

                if (!File.Exists(versionJsonFile))
                {
                    _logger.LogDebug(
                        "Skipping version directory {VersionDirectory} because version metadata file {VersionJsonPath} was not found.",
                        versionDirectory,
                        versionJsonFile);

                    continue;
                }

                if (!TryLoadJson(versionJsonFile, out JObject jsonObject))
                {
                    _logger.LogWarning(
                        "Skipping version metadata file {VersionJsonPath} because it could not be read or parsed.",
                        versionJsonFile);

                    continue;
                }

                string jsonId = jsonObject.Value<string>("id");
                string inheritsFrom = jsonObject.Value<string>("inheritsFrom");

                if (string.IsNullOrWhiteSpace(jsonId))
                {
                    _logger.LogDebug(
                        "Skipping version metadata file {VersionJsonPath} because it did not contain a valid id.",
                        versionJsonFile);

                    continue;
                }

                // A loader entry is recognised by a marker in either its id or its parent id,
                // checked before the plain-game branch. Without this order, a NeoForge id would be
                // recorded as the game version.
                if (IsNeoForgeVersion(jsonId, inheritsFrom))
                {
                    // The first NeoForge entry in sorted order wins, and later ones are only
                    // logged. The loader's id "neoforge-<version>" is kept as the bare version,
                    // the form the manifest gives.
                    if (detectedNeoForgeVersion is null)
                        detectedNeoForgeVersion = Regex.Replace(jsonId, "^neoforge-", string.Empty, RegexOptions.IgnoreCase);

                    // The game version is taken from the loader's parent only while no game
                    // version has yet been found. A plain game folder sorted earlier therefore
                    // takes priority over this inherited value.
                    if (string.IsNullOrWhiteSpace(detectedMinecraftVersion) &&
                        !string.IsNullOrWhiteSpace(inheritsFrom))
                    {
                        detectedMinecraftVersion = inheritsFrom;
                    }

                    _logger.LogDebug(
                        "Detected NeoForge version metadata. Id: {NeoForgeVersion}, InheritsFrom: {MinecraftVersion}",
                        jsonId,
                        inheritsFrom);

                    continue;
                }

                // The first plain entry in sorted order becomes the game version, unless a
                // NeoForge parent already filled it.
                if (detectedMinecraftVersion is null)
                    detectedMinecraftVersion = jsonId;

                _logger.LogDebug(
                    "Detected Minecraft version metadata. Id: {MinecraftVersion}",
                    jsonId);
            }

            _logger.LogInformation(
                "Installed version state resolved. MinecraftVersion: {MinecraftVersion}, NeoForgeVersion: {NeoForgeVersion}",
                detectedMinecraftVersion,
                detectedNeoForgeVersion);

            return new InstalledVersionState(
                detectedMinecraftVersion,
                detectedNeoForgeVersion);
        }

        /// <summary>
        /// Gets the versions directory path for the configured game installation.
        /// </summary>
        /// <returns>The full path to the versions directory.</returns>
        private string GetVersionsPath()
        {
            var versionsPath = Path.Combine(_fileStore.Get(FolderLocation.Game), VERSIONS_FOLDER_NAME);

            _logger.LogDebug(
                "Resolved versions path to {VersionsPath}.",
                versionsPath);

            return versionsPath;
        }

        /// <summary>
        /// Determines whether a version is a NeoForge version based on its id or inheritance metadata.
        /// </summary>
        /// <param name="id">The version id from the version JSON file.</param>
        /// <param name="inheritsFrom">The parent version id, if present.</param>
        /// <returns>True if the version identifies as NeoForge; otherwise, false.</returns>
        private static bool IsNeoForgeVersion(string id, string inheritsFrom)
        {
            return ContainsNeoForgeMarker(id) || ContainsNeoForgeMarker(inheritsFrom);
        }

        /// <summary>
        /// Determines whether a value contains a NeoForge marker.
        /// </summary>
        /// <param name="value">The value to inspect.</param>
        /// <returns>True if the value contains a NeoForge marker; otherwise, false.</returns>
        private static bool ContainsNeoForgeMarker(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Any string that contains "neoforged" also contains "neoforge", so the first test
            // alone decides the result.
            return value.Contains("neoforge", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("neoforged", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Attempts to load and parse a JSON file.
        /// </summary>
        /// <param name="path">The path to the JSON file.</param>
        /// <param name="jsonObject">The parsed JSON object, if successful.</param>
        /// <returns>True if the JSON file was successfully loaded and parsed; otherwise, false.</returns>
        private bool TryLoadJson(string path, out JObject jsonObject)
        {
            jsonObject = null;

            // A missing file or a blank path is a normal outcome here and is not logged. Read
            // errors and bad JSON are caught below and logged as warnings instead.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                string fileContents = File.ReadAllText(path);

                if (string.IsNullOrWhiteSpace(fileContents))
                {
                    _logger.LogWarning("JSON file at {Path} was empty.", path);
                    return false;
                }

                // JObject.Parse throws when the top-level JSON value is not an object, such as an
                // array. That case lands in the catch and the file is treated as unreadable.
                jsonObject = JObject.Parse(fileContents);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load or parse JSON file at {Path}.", path);
                return false;
            }
        }

        /// <summary>
        /// Represents the detected Minecraft and NeoForge versions.
        /// </summary>
        private sealed class InstalledVersionState
        {
            /// <summary>
            /// Gets the detected Minecraft version, if any.
            /// </summary>
            public string MinecraftVersion { get; }

            /// <summary>
            /// Gets the detected NeoForge version, if any.
            /// </summary>
            public string NeoForgeVersion { get; }

            /// <summary>
            /// Initializes a new instance of the <see cref="InstalledVersionState"/> class.
            /// </summary>
            /// <param name="minecraftVersion">The detected Minecraft version.</param>
            /// <param name="neoForgeVersion">The detected NeoForge version.</param>
            public InstalledVersionState(string minecraftVersion, string neoForgeVersion)
            {
                // Blank strings are stored as null, so the installed flags built from this state
                // depend on null alone.
                MinecraftVersion = Normalize(minecraftVersion);
                NeoForgeVersion = Normalize(neoForgeVersion);
            }

            /// <summary>
            /// Creates an empty installed version state.
            /// </summary>
            public static InstalledVersionState Empty()
            {
                return new InstalledVersionState(null, null);
            }

            /// <summary>
            /// Normalizes a value by converting null, empty, and whitespace strings to null.
            /// </summary>
            /// <param name="value">The value to normalize.</param>
            /// <returns>The normalized value.</returns>
            private static string Normalize(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
    }
}
