/*
 * Brings a mods folder into line with a manifest. The manifest's mod-type files are the required
 * set, sorted by file name ignoring case. Files in the folder whose names are not required are
 * deleted first, except two fixed names. Each required mod is then either kept, when its recorded
 * entry, the file on disk and a SHA-512 check all agree, or looked up by hash through the retry
 * policy and downloaded. The kept and downloaded entries are written as the installed-mods
 * manifest through a temporary file. Progress and cancellation pass through to the download
 * service.
 */
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Clients;
using SerenityCore.Abstractions.Interfaces.Policies;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Installation;
using SerenityCore.Models.Configuration;
using SerenityCore.Models.Progress;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Manifests.DTO;
using SerenityCore.Utilities.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCore.Services
{
    /// <summary>
    /// Fields are only assigned in the constructor, and no state is carried between calls to
    /// ProcessModsAsync.
    /// </summary>
    public sealed class ModService : IModService
    {
        /// <summary>
        /// The manifest is written under the Manifests folder, and a ".tmp" copy of this name is
        /// used while writing.
        /// </summary>
        private const string INSTALLED_MODS_MANIFEST_FILE_NAME = "InstalledModsManifest.json";

        private readonly IDownloadService _downloadService;
        private readonly ModrinthConnectionOptions _options;
        private readonly IHttpClient _httpClient;
        private readonly IFileStore _fileStore;
        private readonly IRetryPolicy _retryPolicy;
        private readonly ILogger<ModService> _logger;

        /// <summary>
        /// Every dependency is checked for null here, so the other methods use the fields without
        /// further checks.
        /// </summary>
        public ModService(IDownloadService downloadService, ModrinthConnectionOptions options, IHttpClient httpClient, IFileStore fileStore, IRetryPolicy retryPolicy, ILogger<ModService> logger)
        {
            _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Throws on a null manifest or environment, and checks for cancellation before touching
        /// the disk. The new installed manifest is rebuilt from scratch, so recorded entries for
        /// mods no longer required are dropped. If a download or cancellation stops the loop, the
        /// manifest is not rewritten, although stale files may already be gone.
        /// </summary>
        public async Task ProcessModsAsync(ManifestModel manifest, InstallEnvironment environment, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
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

            // Recorded entries only decide whether a download may be skipped. A matching file on
            // disk is still hash-checked before it is kept.
            var installedMods = environment.InstalledModsManifest.Mods;
            // Only FileType.Mod entries are handled. Sorting makes each run go in the same order;
            // for example, "b.jar" and "A.jar" are processed as "A.jar", then "b.jar".
            var requiredMods = manifest.Files
                .Where(file => file.Type == Utilities.Enums.FileType.Mod)
                .OrderBy(file => file.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _logger.LogInformation("Starting mod sync. RequiredMods: {RequiredModCount}, InstalledModsManifestEntries: {InstalledModCount}", requiredMods.Count, installedMods.Count);

            // Runs before any download, so unrequired files are removed even if a later download
            // fails.
            RemoveStaleMods(requiredMods, cancellationToken);

            // Holds only entries that were verified or freshly downloaded; it becomes the whole
            // new manifest.
            var finalInstalledMods = new List<ModFileEntry>();

            foreach (var requiredMod in requiredMods)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.LogDebug("Processing required mod {FileName}. Expected SHA-512: {Sha512Hash}, Expected Size: {Size}", requiredMod.FileName, requiredMod.Sha512Hash, requiredMod.Size);

                // Takes the first recorded entry with the same name, ignoring case. Any later
                // duplicates are ignored.
                var installedMod = installedMods.FirstOrDefault(mod => string.Equals(mod.FileName, requiredMod.FileName, StringComparison.OrdinalIgnoreCase));
                // Resolved before the validity check, so a file name that escapes the mods folder
                // throws here, before any disk read or network call.
                var destinationPath = GetModDestinationPath(requiredMod);

                // The checks run in order and stop at the first failure: a record exists, its
                // hash, size and type match, the file exists, and then the file's SHA-512 is
                // computed. A file changed after it was recorded fails the last step and is
                // downloaded again.
                var isValidInstalledMod = installedMod is not null
                                          && IsInstalledModUpToDate(installedMod, requiredMod)
                                          && System.IO.File.Exists(destinationPath)
                                          && _downloadService.VerifyFileHash(destinationPath, requiredMod.Sha512Hash);

                if (isValidInstalledMod)
                {
                    _logger.LogInformation("Mod {FileName} is already installed and valid. Skipping download.", requiredMod.FileName);
                    // The recorded entry is reused; the check above proved it has the same hash,
                    // size and type as requiredMod.
                    finalInstalledMods.Add(installedMod!);
                    continue;
                }

                if (installedMod is null)
                {
                    _logger.LogInformation("Mod {FileName} is missing locally and will be downloaded.", requiredMod.FileName);
                }
                else
                {
                    _logger.LogWarning("Mod {FileName} is present but invalid or outdated. Stored SHA-512: {InstalledHash}, Expected SHA-512: {RequiredHash}, Stored Size: {InstalledSize}, Expected Size: {RequiredSize}",
                        requiredMod.FileName,
                        installedMod.Sha512Hash,
                        requiredMod.Sha512Hash,
                        installedMod.Size,
                        requiredMod.Size);
                }

                // The URL is not taken from the manifest but looked up by the expected hash. A mod
                // without a hash therefore throws here.
                var modUri = await ResolveModUrlAsync(requiredMod, cancellationToken).ConfigureAwait(false);

                _logger.LogInformation("Downloading mod {FileName} from {ModUri} to {DestinationPath}.", requiredMod.FileName, modUri, destinationPath);

                // The expected hash goes with the download, and the same progress object is shared
                // by every mod.
                await _downloadService.DownloadFileAsync(modUri, destinationPath, requiredMod.Sha512Hash, progress, cancellationToken)
                    .ConfigureAwait(false);

                _logger.LogInformation("Download completed successfully for mod {FileName}.", requiredMod.FileName);

                // Built from the required values, not the old record. For example, an outdated
                // record of size 100 is replaced by the required size.
                finalInstalledMods.Add(new ModFileEntry(requiredMod.FileName, requiredMod.Type, requiredMod.Sha512Hash, requiredMod.Size));
            }

            // Reached only after every required mod was kept or downloaded.
            await FlushInstalledModsManifestAsync(finalInstalledMods, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Mod sync completed successfully. Final installed mod count: {InstalledModCount}", finalInstalledMods.Count);
        }

        /// <summary>
        /// Compares records only, without disk access. A required mod with a blank hash is never up
        /// to date, so it takes the download path, where ResolveModUrlAsync rejects it. Hashes
        /// match ignoring case ("ABC" equals "abc"), while size and type must match exactly.
        /// </summary>
        private static bool IsInstalledModUpToDate(ModFileEntry installedMod, ModFileEntry requiredMod)
        {
            if (installedMod is null)
            {
                throw new ArgumentNullException(nameof(installedMod));
            }

            if (requiredMod is null)
            {
                throw new ArgumentNullException(nameof(requiredMod));
            }

            if (string.IsNullOrWhiteSpace(requiredMod.Sha512Hash))
            {
                return false;
            }

            return string.Equals(installedMod.Sha512Hash, requiredMod.Sha512Hash, StringComparison.OrdinalIgnoreCase)
                   && installedMod.Size == requiredMod.Size
                   && installedMod.Type == requiredMod.Type;
        }

        /// <summary>
        /// Validates the hash and builds the endpoint, then runs the request and all response
        /// checks inside the retry policy under the key "mod-metadata:" plus the file name. HTTP
        /// failures and every data error thrown below therefore reach the retry policy, which
        /// decides what happens next.
        /// </summary>
        private async Task<Uri> ResolveModUrlAsync(ModFileEntry fileEntry, CancellationToken cancellationToken = default)
        {
            if (fileEntry is null)
            {
                throw new ArgumentNullException(nameof(fileEntry));
            }

            // Rejected before any request, since the hash is the last segment of the endpoint
            // path.
            if (string.IsNullOrWhiteSpace(fileEntry.Sha512Hash))
            {
                _logger.LogError("Failed to resolve mod URL because mod {FileName} did not contain a SHA-512 hash.", fileEntry.FileName);
                throw new InvalidOperationException($"Mod '{fileEntry.FileName}' does not contain a SHA-512 hash.");
            }

            var versionEndpoint = BuildVersionEndpoint(fileEntry.Sha512Hash);

            _logger.LogDebug("Resolving mod URL for {FileName} using Modrinth endpoint {VersionEndpoint}.", fileEntry.FileName, versionEndpoint);

            return await _retryPolicy.ExecuteAsync(
                async token =>
                {
                    // ResponseContentRead buffers the whole body before returning, and the
                    // response is disposed at the end of each attempt.
                    using var response = await _httpClient.GetAsync(new Uri(versionEndpoint, UriKind.Absolute), HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);

                    // A non-success status throws HttpRequestException inside the retried
                    // delegate.
                    response.EnsureSuccessStatusCode();

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _logger.LogError("Mod metadata response for {FileName} from {VersionEndpoint} was empty.", fileEntry.FileName, versionEndpoint);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' was empty.");
                    }

                    // JObject.Parse throws JsonReaderException on malformed JSON or on a top-level
                    // value that is not an object.
                    var jsonObject = JObject.Parse(json);

                    // A missing "files" key, a value that is not an array, and an empty array all
                    // take this branch.
                    if (jsonObject["files"] is not JArray filesArray || filesArray.Count == 0)
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain any files.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain any files.");
                    }

                    // Prefers the file whose hash is the one looked up, since a version may hold
                    // several files, then the file flagged "primary", then the first object in the
                    // array. Entries that are not JSON objects are ignored, so an array with no
                    // objects ends up at the null check below.
                    var selectedFile = filesArray.OfType<JObject>().FirstOrDefault(file => string.Equals((file["hashes"] as JObject)?.Value<string>("sha512"), fileEntry.Sha512Hash, StringComparison.OrdinalIgnoreCase))
                                       ?? filesArray.OfType<JObject>().FirstOrDefault(file => file.Value<bool?>("primary") == true)
                                       ?? filesArray.OfType<JObject>().FirstOrDefault();

                    if (selectedFile is null)
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain a usable file entry.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain a usable file entry.");
                    }

                    // A file picked by the "primary" or first-entry fallback may carry different
                    // hashes; the checks below reject such a file.
                    var hashesObject = selectedFile["hashes"] as JObject;

                    if (hashesObject is null)
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain a hashes object.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain a hashes object.");
                    }

                    var remoteSha512Hash = hashesObject.Value<string>("sha512");

                    if (string.IsNullOrWhiteSpace(remoteSha512Hash))
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain a valid SHA-512 hash.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain a valid SHA-512 hash.");
                    }

                    // The first preference already matched this hash, so a mismatch means the file
                    // came from a fallback and is not the one the manifest asks for.
                    if (!string.Equals(remoteSha512Hash, fileEntry.Sha512Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError("Mod metadata hash mismatch for {FileName}. Remote SHA-512: {RemoteHash}, Required SHA-512: {RequiredHash}", fileEntry.FileName, remoteSha512Hash, fileEntry.Sha512Hash);
                        throw new System.IO.InvalidDataException($"The mod metadata SHA-512 hash for '{fileEntry.FileName}' did not match the required manifest hash.");
                    }

                    // Value<long?> yields null when "size" is missing or null. Non-positive sizes
                    // are rejected, and the remaining size must equal the manifest's exactly; for
                    // example, remote 2048 against manifest 2049 throws.
                    var size = selectedFile.Value<long?>("size");

                    if (size is null || size.Value <= 0)
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain a valid file size.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain a valid file size.");
                    }

                    if (size.Value != fileEntry.Size)
                    {
                        _logger.LogError("Mod metadata size mismatch for {FileName}. Remote Size: {RemoteSize}, Required Size: {RequiredSize}", fileEntry.FileName, size.Value, fileEntry.Size);
                        throw new System.IO.InvalidDataException($"The mod metadata size for '{fileEntry.FileName}' did not match the required manifest size.");
                    }

                    var modUrl = selectedFile.Value<string>("url");

                    if (string.IsNullOrWhiteSpace(modUrl))
                    {
                        _logger.LogError("Mod metadata response for {FileName} did not contain a valid file URL.", fileEntry.FileName);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' did not contain a valid file URL.");
                    }

                    // Only absolute URLs are accepted, so a relative value such as "files/a.jar"
                    // fails here.
                    if (!Uri.TryCreate(modUrl, UriKind.Absolute, out var downloadUri))
                    {
                        _logger.LogError("Mod metadata response for {FileName} contained an invalid file URL: {ModUrl}", fileEntry.FileName, modUrl);
                        throw new System.IO.InvalidDataException($"The mod metadata response for '{fileEntry.FileName}' contained an invalid file URL.");
                    }

                    _logger.LogDebug("Resolved download URL for mod {FileName} to {ModUrl}.", fileEntry.FileName, downloadUri);

                    return downloadUri;
                },
                $"mod-metadata:{fileEntry.FileName}",
                cancellationToken).ConfigureAwait(false);
        }

        private string BuildVersionEndpoint(string sha512Hash)
        {
            var baseApiUrl = _options.BaseApiUrl?.TrimEnd('/');

            if (baseApiUrl is null)
            {
                throw new InvalidOperationException($"Modrinth base API URL is not configured.");
            }

            return $"{baseApiUrl}/version_file/{sha512Hash}";
        }

        /// <summary>
        /// Keeps file names inside the mods folder. Both paths are expanded with GetFullPath, and
        /// the target must start with the folder path plus a separator, compared ordinally. With
        /// folder "/game/mods", "a.jar" passes while "../a.jar" becomes "/game/a.jar" and throws.
        /// The combined path, not its full form, is returned.
        /// </summary>
        private string GetModDestinationPath(ModFileEntry fileEntry)
        {
            if (fileEntry is null)
            {
                throw new ArgumentNullException(nameof(fileEntry));
            }

            if (string.IsNullOrWhiteSpace(fileEntry.FileName))
            {
                throw new ArgumentException("Mod file name cannot be null, empty, or whitespace.", nameof(fileEntry));
            }

            var modsDirectory = GetModsDirectoryPath();
            var destinationPath = System.IO.Path.Combine(modsDirectory, fileEntry.FileName);

            // Adding the separator after trimming stops a sibling such as "/game/mods2" from
            // matching "/game/mods".
            var modsDirectoryPrefix = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(modsDirectory)) + System.IO.Path.DirectorySeparatorChar;
            var fullDestinationPath = System.IO.Path.GetFullPath(destinationPath);

            if (!fullDestinationPath.StartsWith(modsDirectoryPrefix, StringComparison.Ordinal))
            {
                _logger.LogError("Mod file name {FileName} resolves outside the mods directory {ModsDirectory}.", fileEntry.FileName, modsDirectory);
                throw new ArgumentException($"Mod file name '{fileEntry.FileName}' resolves outside the mods directory.", nameof(fileEntry));
            }

            _logger.LogDebug("Resolved destination path for mod {FileName} to {DestinationPath}.", fileEntry.FileName, destinationPath);

            return destinationPath;
        }

        /// <summary>
        /// GetOrCreate ensures the folder exists before downloads write into it.
        /// </summary>
        private string GetModsDirectoryPath()
        {
            var modsDirectory = _fileStore.GetOrCreate(Utilities.Enums.FolderLocation.Mods);
            _logger.LogDebug("Resolved mods directory to {ModsDirectory}.", modsDirectory);

            return modsDirectory;
        }

        /// <summary>
        /// Uses Get, not GetOrCreate, and returns when the folder is missing, so cleanup never
        /// creates it. Only top-level files from GetFiles are considered, and subfolders are left
        /// alone. Names compare ignoring case, matching the rest of the class, and blank required
        /// names are left out of the set.
        /// </summary>
        private void RemoveStaleMods(IEnumerable<ModFileEntry> requiredMods, CancellationToken cancellationToken)
        {
            if (requiredMods is null)
            {
                throw new ArgumentNullException(nameof(requiredMods));
            }

            var modsDirectory = _fileStore.Get(Utilities.Enums.FolderLocation.Mods);

            if (!System.IO.Directory.Exists(modsDirectory))
            {
                _logger.LogDebug("Mods directory {ModsDirectory} does not exist. No stale mods need removal.", modsDirectory);
                return;
            }

            var requiredModFileNames = requiredMods
                .Where(mod => !string.IsNullOrWhiteSpace(mod.FileName))
                .Select(mod => mod.FileName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var existingFile in System.IO.Directory.GetFiles(modsDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = System.IO.Path.GetFileName(existingFile);

                // These two exact file names are never deleted, even when the manifest does not
                // list them.
                if (string.Equals(fileName, "controllable-neoforge-26.1-0.25.10.jar", StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(fileName, "framework-neoforge-26.1-0.13.21.jar", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!requiredModFileNames.Contains(fileName))
                {
                    _logger.LogInformation("Removing stale mod file {FileName} at {FilePath}.", fileName, existingFile);
                    // Any file not in the required set is deleted, whatever its extension.
                    System.IO.File.Delete(existingFile);
                }
            }
        }

        /// <summary>
        /// Writes the full JSON to the ".tmp" path first, then deletes the old manifest and moves
        /// the temporary file into place. An interrupted write therefore leaves the previous
        /// manifest as it was. File.Move without overwrite throws when the target exists, which is
        /// why the delete comes first. Cancellation is only observed during the write.
        /// </summary>
        private async Task FlushInstalledModsManifestAsync(IEnumerable<ModFileEntry> installedMods, CancellationToken cancellationToken = default)
        {
            if (installedMods is null)
            {
                throw new ArgumentNullException(nameof(installedMods));
            }

            // Materialized once, so the manifest and the logged count come from the same list.
            var entries = installedMods.ToList();

            var manifest = new InstalledModsManifestModel(entries);
            var manifestsDirectory = _fileStore.GetOrCreate(Utilities.Enums.FolderLocation.Manifests);
            var manifestPath = System.IO.Path.Combine(manifestsDirectory, INSTALLED_MODS_MANIFEST_FILE_NAME);
            var temporaryManifestPath = manifestPath + ".tmp";

            var dto = manifest.ToDto();
            // The DTO form is serialized, with indentation, rather than the model itself.
            var json = JsonConvert.SerializeObject(dto, Formatting.Indented);

            _logger.LogDebug("Writing installed mods manifest to temporary path {TemporaryManifestPath}. EntryCount: {EntryCount}", temporaryManifestPath, entries.Count);

            await System.IO.File.WriteAllTextAsync(temporaryManifestPath, json, cancellationToken).ConfigureAwait(false);

            if (System.IO.File.Exists(manifestPath))
            {
                _logger.LogDebug("Deleting previous installed mods manifest at {ManifestPath}.", manifestPath);
                System.IO.File.Delete(manifestPath);
            }

            System.IO.File.Move(temporaryManifestPath, manifestPath);

            _logger.LogInformation("Installed mods manifest updated successfully at {ManifestPath}. EntryCount: {EntryCount}", manifestPath, entries.Count);
        }
    }
}
