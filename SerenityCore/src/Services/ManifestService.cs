/*
 * Fetches, reads, validates and maps three JSON manifests kept as named files in the file store's
 * Manifests folder. Each public method resolves a path or URI from the options and hands off to
 * one of three shared routines. DownloadAndLoadManifestAsync downloads to disk with a SHA-512 hash
 * under the retry policy and then reads the file back. GetRemoteManifestAsync fetches over HTTP
 * under the retry policy without writing a file. LoadLocalManifestAsync reads an existing file.
 * All three end in DeserializeAndMapManifest, whose swallow flag decides whether bad input becomes
 * default or an exception, so download and remote paths throw while local loads return null or an
 * empty manifest.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Clients;
using SerenityCore.Abstractions.Interfaces.Policies;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Models.Configuration;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Manifests.DTO;
using SerenityCore.Utilities.Enums;
using SerenityCore.Utilities.Extensions;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCore.Services;

/// <summary>
/// Provides functionality for loading, downloading, validating, and mapping launcher manifests.
/// </summary>
public sealed class ManifestService(
    IDownloadService downloadService,
    IHttpClient httpClient,
    IFileStore fileStore,
    ManifestServiceOptions options,
    IRetryPolicy retryPolicy,
    ILogger<ManifestService> logger) : IManifestService
{
    // -------------------------------------------------------------------------
    // File Names & Constants
    // -------------------------------------------------------------------------

    private const string SERENITY_MANIFEST_FILE_NAME = "EvnonexManifest.json";
    private const string LAUNCHER_MANIFEST_FILE_NAME = "LauncherManifest.json";
    private const string INSTALLED_MODS_MANIFEST_FILE_NAME = "InstalledModsManifest.json";

    // -------------------------------------------------------------------------
    // Dependencies
    // -------------------------------------------------------------------------

    private readonly IDownloadService _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
    private readonly IHttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly IFileStore _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
    private readonly ManifestServiceOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IRetryPolicy _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
    private readonly ILogger<ManifestService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    public Task<ManifestModel> GetSerenityManifestAsync(CancellationToken cancellationToken = default)
    {
        // This is the same path GetLocalSerenityManifestAsync reads, so a successful download here
        // is what a later local load finds.
        string destinationPath = GetSerenityManifestPath();

        _logger.LogInformation(
            "Downloading and loading Evnonex manifest from {ManifestUri} to {DestinationPath}.",
            _options.SerenityManifestUri,
            destinationPath);

        // Unlike the local load, any failure here surfaces as an exception: download, missing
        // file, empty file, bad JSON or a failing mapping.
        return DownloadAndLoadManifestAsync<ManifestDto, ManifestModel>(
            manifestUri: _options.SerenityManifestUri,
            destinationPath: destinationPath,
            sha512Hash: _options.SerenityManifestSha512Hash,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// A missing file, a blank file, and JSON that cannot be deserialized or mapped each yield
    /// InstalledModsManifestModel.Empty(), so this method does not return null, though read errors
    /// from the file system still throw.
    /// </summary>
    public async Task<InstalledModsManifestModel> GetInstalledModsManifestAsync(CancellationToken cancellationToken = default)
    {
        string path = GetInstalledModsManifestPath();

        _logger.LogDebug("Loading installed mods manifest from {ManifestPath}.", path);

        if (!File.Exists(path))
        {
            _logger.LogInformation(
                "Installed mods manifest was not found at {ManifestPath}. Returning an empty manifest.",
                path);

            return InstalledModsManifestModel.Empty();
        }

        // The cancellation token is passed to the read, so cancelling throws rather than producing
        // the empty manifest.
        string json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning(
                "Installed mods manifest at {ManifestPath} was empty. Returning an empty manifest.",
                path);

            return InstalledModsManifestModel.Empty();
        }

        // With swallowing on, JSON errors, a JSON null literal and mapping exceptions all come
        // back as null, which the check below turns into the empty manifest.
        InstalledModsManifestModel? manifest = DeserializeAndMapManifest<InstalledModsManifestDto, InstalledModsManifestModel>(
            json: json,
            sourceName: path,
            map: static dto => dto.ToModel(),
            swallowDeserializationErrors: true);

        if (manifest is null)
        {
            _logger.LogWarning(
                "Installed mods manifest at {ManifestPath} could not be deserialized. Returning an empty manifest.",
                path);

            return InstalledModsManifestModel.Empty();
        }

        _logger.LogInformation(
            "Loaded installed mods manifest from {ManifestPath}. Mod count: {ModCount}",
            path,
            manifest.Mods.Count);

        return manifest;
    }

    public Task<LauncherManifestModel> GetLauncherManifestAsync(CancellationToken cancellationToken = default)
    {
        string destinationPath = GetLauncherManifestPath();

        _logger.LogInformation(
            "Downloading and loading launcher manifest from {ManifestUri} to {DestinationPath}.",
            _options.LauncherManifestUri,
            destinationPath);

        return DownloadAndLoadManifestAsync<LauncherManifestDto, LauncherManifestModel>(
            manifestUri: _options.LauncherManifestUri,
            destinationPath: destinationPath,
            sha512Hash: _options.LauncherManifestSha512Hash,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns null instead of throwing when the file is absent, blank or cannot be deserialized or
    /// mapped, the opposite contract from GetSerenityManifestAsync.
    /// </summary>
    public Task<ManifestModel?> GetLocalSerenityManifestAsync(CancellationToken cancellationToken = default)
    {
        string path = GetSerenityManifestPath();

        _logger.LogDebug("Loading local Evnonex manifest from {ManifestPath}.", path);

        return LoadLocalManifestAsync<ManifestDto, ManifestModel>(
            path: path,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken);
    }

    public Task<LauncherManifestModel?> GetLocalLauncherManifestAsync(CancellationToken cancellationToken = default)
    {
        string path = GetLauncherManifestPath();

        _logger.LogDebug("Loading local launcher manifest from {ManifestPath}.", path);

        return LoadLocalManifestAsync<LauncherManifestDto, LauncherManifestModel>(
            path: path,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// No hash is passed on this path, so the fetched JSON is not checked against
    /// SerenityManifestSha512Hash and nothing is written to the local manifest file.
    /// </summary>
    public async Task<Version> GetRemoteSerenityManifestVersionAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug(
            "Fetching remote Evnonex manifest version from {ManifestUri}.",
            _options.SerenityManifestUri);

        ManifestModel remoteManifest = await GetRemoteManifestAsync<ManifestDto, ManifestModel>(
            manifestUri: _options.SerenityManifestUri,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // This check runs after the retry policy has returned, so a manifest without a version is
        // reported once as InvalidDataException rather than handed to the policy as a failed
        // attempt.
        if (remoteManifest.SerenityVersion is null)
        {
            _logger.LogError(
                "Remote Evnonex manifest from {ManifestUri} did not contain a valid version.",
                _options.SerenityManifestUri);

            throw new InvalidDataException(
                $"Remote core manifest from '{_options.SerenityManifestUri}' does not contain a valid version.");
        }

        _logger.LogInformation(
            "Fetched remote Evnonex manifest version {RemoteVersion} from {ManifestUri}.",
            remoteManifest.SerenityVersion,
            _options.SerenityManifestUri);

        return remoteManifest.SerenityVersion;
    }

    public async Task<LauncherManifestModel> GetRemoteLauncherManifestAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug(
            "Fetching remote launcher manifest from {ManifestUri}.",
            _options.LauncherManifestUri);

        LauncherManifestModel remoteManifest = await GetRemoteManifestAsync<LauncherManifestDto, LauncherManifestModel>(
            manifestUri: _options.LauncherManifestUri,
            map: static dto => dto.ToModel(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Whitespace-only hashes count as missing. Like the version check above, both validations
        // here run outside the retry policy.
        if (string.IsNullOrWhiteSpace(remoteManifest.Sha512Hash))
        {
            _logger.LogError(
                "Remote launcher manifest from {ManifestUri} did not contain a valid SHA-512 hash.",
                _options.LauncherManifestUri);

            throw new InvalidDataException(
                "Remote launcher manifest from '" + _options.LauncherManifestUri + "' does not contain a valid SHA-512 hash.");
        }

        // The null test comes first so the short-circuiting || never reads IsAbsoluteUri on null;
        // a relative value such as "/launcher.zip" fails the second test and throws.
        if (remoteManifest.DownloadUri is null || !remoteManifest.DownloadUri.IsAbsoluteUri)
        {
            _logger.LogError(
                "Remote launcher manifest from {ManifestUri} did not contain a valid download URI.",
                _options.LauncherManifestUri);

            throw new InvalidDataException(
                $"Remote launcher manifest from '{_options.LauncherManifestUri}' does not contain a valid download URI.");
        }

        _logger.LogInformation(
            "Fetched remote launcher manifest. Version: {Version}, DownloadUri: {DownloadUri}",
            remoteManifest.Version,
            remoteManifest.DownloadUri);

        return remoteManifest;
    }

    /// <summary>
    /// Each call asks the file store for the Manifests folder again, with no caching, and logs at
    /// debug level even when called internally.
    /// </summary>
    public string GetLauncherManifestPath()
    {
        string path = Path.Combine(_fileStore.Get(FolderLocation.Manifests), LAUNCHER_MANIFEST_FILE_NAME);

        _logger.LogDebug("Resolved launcher manifest path to {ManifestPath}.", path);

        return path;
    }

    public string GetSerenityManifestPath()
    {
        string path = Path.Combine(_fileStore.Get(FolderLocation.Manifests), SERENITY_MANIFEST_FILE_NAME);

        _logger.LogDebug("Resolved Evnonex manifest path to {ManifestPath}.", path);

        return path;
    }

    public string GetInstalledModsManifestPath()
    {
        string path = Path.Combine(_fileStore.Get(FolderLocation.Manifests), INSTALLED_MODS_MANIFEST_FILE_NAME);

        _logger.LogDebug("Resolved installed mods manifest path to {ManifestPath}.", path);

        return path;
    }

    // -------------------------------------------------------------------------
    // Shared Implementation
    // -------------------------------------------------------------------------

    private async Task<TModel?> LoadLocalManifestAsync<TDto, TModel>(
        string path,
        Func<TDto, TModel> map,
        CancellationToken cancellationToken)
        where TDto : class
    {
        // Both arguments are validated before any file access, so a bad call throws even if the
        // file does not exist.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Manifest path cannot be null, empty, or whitespace.", nameof(path));
        }

        if (map is null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        // A missing file is an expected state here, logged at information level and returned as
        // default rather than raised.
        if (!File.Exists(path))
        {
            _logger.LogInformation(
                "Local manifest was not found at {ManifestPath}.",
                path);

            return default;
        }

        // Cancellation during the read throws OperationCanceledException; it is not turned into a
        // default result.
        string json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning(
                "Local manifest at {ManifestPath} was empty.",
                path);

            return default;
        }

        // Swallowing is on, so deserialization and mapping failures return default from the helper
        // instead of throwing.
        TModel? model = DeserializeAndMapManifest(
            json: json,
            sourceName: path,
            map: map,
            swallowDeserializationErrors: true);

        // A null here can mean invalid JSON, a JSON null literal, an exception from the mapping,
        // or a mapping that itself returned null; the warning does not tell these apart.
        if (model is null)
        {
            _logger.LogWarning(
                "Local manifest at {ManifestPath} could not be deserialized or mapped.",
                path);
        }
        else
        {
            _logger.LogDebug(
                "Successfully loaded local manifest from {ManifestPath}.",
                path);
        }

        return model;
    }

    /// <summary>
    /// Validates every argument, creates the target folder, downloads under the retry policy with
    /// hash checking, then reads the file back and maps it, throwing on any failure.
    /// </summary>
    private async Task<TModel> DownloadAndLoadManifestAsync<TDto, TModel>(
        Uri manifestUri,
        string destinationPath,
        string sha512Hash,
        Func<TDto, TModel> map,
        CancellationToken cancellationToken)
        where TDto : class
    {
        if (manifestUri is null)
        {
            throw new ArgumentNullException(nameof(manifestUri));
        }

        if (!manifestUri.IsAbsoluteUri)
        {
            throw new ArgumentException("Manifest URI must be absolute.", nameof(manifestUri));
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Destination path cannot be null, empty, or whitespace.", nameof(destinationPath));
        }

        if (string.IsNullOrWhiteSpace(sha512Hash))
        {
            throw new ArgumentException("SHA-512 hash cannot be null, empty, or whitespace.", nameof(sha512Hash));
        }

        if (map is null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        // Cancellation is checked after validation but before the directory is created, so a
        // cancelled call leaves the file system untouched.
        cancellationToken.ThrowIfCancellationRequested();

        // The download service gets a folder to write into; a destination with no directory part,
        // such as a bare "LauncherManifest.json", makes this throw InvalidOperationException.
        EnsureDirectoryExists(destinationPath);

        _logger.LogInformation(
            "Downloading manifest from {ManifestUri} to {DestinationPath}.",
            manifestUri,
            destinationPath);

        // The whole download is one retried operation; the lambda uses the token supplied by the
        // policy, not the outer one. For the launcher manifest the operation name becomes
        // "manifest-download:LauncherManifest.json".
        await _retryPolicy.ExecuteAsync(
            async token =>
            {
                await _downloadService.DownloadFileAsync(
                    manifestUri,
                    destinationPath,
                    sha512Hash: sha512Hash,
                    progress: null,
                    cancellationToken: token).ConfigureAwait(false);
            },
            operationName: $"manifest-download:{Path.GetFileName(destinationPath)}",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Confirms the download actually left a file before reading it, so a download that returns
        // without writing fails with FileNotFoundException naming the path.
        if (!File.Exists(destinationPath))
        {
            _logger.LogError(
                "Manifest file was not found after download at {DestinationPath}.",
                destinationPath);

            throw new FileNotFoundException(
                "Manifest file was not found after download.",
                destinationPath);
        }

        // The model is built from the bytes on disk, the same file a later local load will read.
        string json = await File.ReadAllTextAsync(destinationPath, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogError(
                "Downloaded manifest file at {DestinationPath} was empty.",
                destinationPath);

            throw new InvalidDataException($"Manifest file '{destinationPath}' was empty.");
        }

        // With swallowing off, the helper throws on every failure instead of returning default;
        // the ! only suppresses the nullable warning and would not catch a mapping that returns
        // null.
        TModel model = DeserializeAndMapManifest(
            json: json,
            sourceName: destinationPath,
            map: map,
            swallowDeserializationErrors: false)!;

        _logger.LogInformation(
            "Downloaded and loaded manifest successfully from {ManifestUri} into {DestinationPath}.",
            manifestUri,
            destinationPath);

        return model;
    }

    /// <summary>
    /// Everything from the request through mapping happens inside the retry lambda, so an error
    /// status, an empty body or bad JSON each fail that attempt and reach the retry policy.
    /// </summary>
    private async Task<TModel> GetRemoteManifestAsync<TDto, TModel>(
        Uri manifestUri,
        Func<TDto, TModel> map,
        CancellationToken cancellationToken)
        where TDto : class
    {
        if (manifestUri is null)
        {
            throw new ArgumentNullException(nameof(manifestUri));
        }

        if (!manifestUri.IsAbsoluteUri)
        {
            throw new ArgumentException("Manifest URI must be absolute.", nameof(manifestUri));
        }

        if (map is null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogDebug("Fetching remote manifest from {ManifestUri}.", manifestUri);

        return await _retryPolicy.ExecuteAsync(
            async token =>
            {
                using HttpResponseMessage response = await _httpClient.GetAsync(
                    manifestUri,
                    HttpCompletionOption.ResponseContentRead,
                    token).ConfigureAwait(false);

                // A non-success status throws HttpRequestException, which goes to the retry policy
                // like any other failure in this lambda.
                response.EnsureSuccessStatusCode();

                // No token is passed to this read, but with ResponseContentRead the body has
                // already been buffered by the time it runs.
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Blank bodies are rejected here with InvalidDataException before deserialization,
                // so an empty 200 response still fails the attempt.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.LogError(
                        "Remote manifest response from {ManifestUri} was empty.",
                        manifestUri);

                    throw new InvalidDataException($"Remote manifest response from '{manifestUri}' was empty.");
                }

                TModel model = DeserializeAndMapManifest(
                    json: json,
                    sourceName: manifestUri.ToString(),
                    map: map,
                    swallowDeserializationErrors: false)!;

                _logger.LogDebug(
                    "Successfully fetched and mapped remote manifest from {ManifestUri}.",
                    manifestUri);

                return model;
            },
            operationName: $"manifest-fetch:{manifestUri.AbsolutePath}",
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deserializes JSON into the DTO with Newtonsoft.Json and then runs the mapping; the swallow
    /// flag applies the same choice, default or exception, to blank input, JSON errors, a null DTO
    /// and mapping failures.
    /// </summary>
    private TModel? DeserializeAndMapManifest<TDto, TModel>(
        string json,
        string sourceName,
        Func<TDto, TModel> map,
        bool swallowDeserializationErrors)
        where TDto : class
    {
        // Blank JSON is tested before sourceName is validated, so blank JSON with a blank source
        // name still takes the swallow-or-throw path rather than the ArgumentException below.
        if (string.IsNullOrWhiteSpace(json))
        {
            if (swallowDeserializationErrors)
            {
                _logger.LogWarning(
                    "Manifest source {SourceName} was empty and deserialization errors were configured to be swallowed.",
                    sourceName);

                return default;
            }

            _logger.LogError(
                "Manifest source {SourceName} was empty.",
                sourceName);

            throw new InvalidDataException($"Manifest source '{sourceName}' was empty.");
        }

        if (string.IsNullOrWhiteSpace(sourceName))
        {
            throw new ArgumentException("Source name cannot be null, empty, or whitespace.", nameof(sourceName));
        }

        if (map is null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        TDto? dto;

        try
        {
            // Default serializer settings are used. Only JsonException is caught, so any other
            // exception from deserialization propagates whatever the swallow flag says.
            dto = JsonConvert.DeserializeObject<TDto>(json);
        }
        catch (JsonException ex)
        {
            if (swallowDeserializationErrors)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to deserialize manifest source {SourceName} to {DtoType}. Returning default because deserialization errors are being swallowed.",
                    sourceName,
                    typeof(TDto).Name);

                return default;
            }

            _logger.LogError(
                ex,
                "Failed to deserialize manifest source {SourceName} to {DtoType}.",
                sourceName,
                typeof(TDto).Name);

            // The original JsonException is kept as the inner exception, so the parser's position
            // details survive the rethrow.
            throw new JsonSerializationException(
                $"Failed to deserialize manifest source '{sourceName}' to {typeof(TDto).Name}.",
                ex);
        }

        // DeserializeObject returns null for input such as the literal "null", which is valid JSON
        // but gives no DTO to map.
        if (dto is null)
        {
            if (swallowDeserializationErrors)
            {
                _logger.LogWarning(
                    "Deserialization of manifest source {SourceName} to {DtoType} returned null. Returning default because deserialization errors are being swallowed.",
                    sourceName,
                    typeof(TDto).Name);

                return default;
            }

            _logger.LogError(
                "Deserialization of manifest source {SourceName} to {DtoType} returned null.",
                sourceName,
                typeof(TDto).Name);

            throw new JsonSerializationException(
                $"Failed to deserialize manifest source '{sourceName}' to {typeof(TDto).Name}.");
        }

        try
        {
            TModel model = map(dto);

            _logger.LogDebug(
                "Mapped manifest source {SourceName} from {DtoType} to {ModelType}.",
                sourceName,
                typeof(TDto).Name,
                typeof(TModel).Name);

            return model;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (swallowDeserializationErrors)
            {
                _logger.LogWarning(
                    ex,
                    "Manifest source {SourceName} was deserialized but could not be mapped to {ModelType}. Returning default because mapping errors are being swallowed.",
                    sourceName,
                    typeof(TModel).Name);

                return default;
            }

            _logger.LogError(
                ex,
                "Manifest source {SourceName} was deserialized but could not be mapped to {ModelType}.",
                sourceName,
                typeof(TModel).Name);

            // Mapping failures become InvalidDataException rather than JsonSerializationException,
            // so callers can tell valid JSON with unusable content apart from unparseable JSON.
            throw new InvalidDataException(
                $"Manifest source '{sourceName}' was deserialized but could not be mapped to {typeof(TModel).Name}.",
                ex);
        }
    }

    /// <summary>
    /// Creates the parent folder of a file path; Directory.CreateDirectory does nothing if the
    /// folder exists and also creates any missing parent folders.
    /// </summary>
    private static void EnsureDirectoryExists(string filePath)
    {
        string? directory = Path.GetDirectoryName(filePath);

        // Path.GetDirectoryName returns null for a root path and an empty string for a bare file
        // name; both are rejected here.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("A valid destination directory is required.");
        }

        Directory.CreateDirectory(directory);
    }
}
