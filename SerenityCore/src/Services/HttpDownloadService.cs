/*
 * Downloads a file over HTTP into a sibling ".download" temporary file, hashing each chunk with
 * SHA-512 as it streams in, and moves the temporary file over the destination only after the hash
 * matches. DownloadFileAsync validates its arguments and normalizes the expected hash with
 * NormalizeHash. If the destination already passes VerifyFileHash, it skips the network entirely.
 * Otherwise it runs the transfer inside the injected retry policy, and each attempt starts by
 * deleting the temporary file. Progress is reported at the start, after every chunk and on
 * completion. On any exception, including cancellation, the temporary file is deleted and the
 * exception is rethrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SerenityCore.Abstractions.Interfaces.Clients;
using SerenityCore.Abstractions.Interfaces.Policies;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Models.Progress;
using SerenityCore.Models.Results;

namespace SerenityCore.Services
{
    public sealed class HttpDownloadService : IDownloadService
    {
        /// <summary>
        /// Used both as the FileStream buffer size and as the read chunk size, so each read, and
        /// therefore each per-chunk progress report, covers at most 81920 bytes.
        /// </summary>
        private const int BUFFER_SIZE = 81920;

        private readonly IHttpClient _httpClient;
        private readonly IRetryPolicy _retryPolicy;
        private readonly ILogger<HttpDownloadService> _logger;

        /// <summary>
        /// All three dependencies are required; a null one throws immediately rather than failing
        /// later inside a download.
        /// </summary>
        public HttpDownloadService(
            IHttpClient httpClient,
            IRetryPolicy retryPolicy,
            ILogger<HttpDownloadService> logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Preconditions are an absolute URI, a non-blank destination that ends in a file name, and
        /// a 128-character hex SHA-512 hash. Each of them throws ArgumentException or
        /// ArgumentNullException before any directory or file is touched.
        /// </summary>
        public async Task<DownloadResult> DownloadFileAsync(
            Uri sourceUri,
            string destinationPath,
            string sha512Hash,
            IProgress<DownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (sourceUri == null)
            {
                throw new ArgumentNullException(nameof(sourceUri));
            }

            if (!sourceUri.IsAbsoluteUri)
            {
                throw new ArgumentException("Source URI must be absolute.", nameof(sourceUri));
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("Destination path cannot be null, empty, or whitespace.", nameof(destinationPath));
            }

            // Normalizing here makes a malformed hash fail before the directory is created, and
            // gives a lowercase form that matches ConvertToLowerHex output.
            string normalizedExpectedHash = NormalizeHash(sha512Hash);
            cancellationToken.ThrowIfCancellationRequested();

            // Path.GetFileName returns an empty string for a path ending in a separator, such as
            // "downloads/", so such a path is rejected here.
            string fileName = Path.GetFileName(destinationPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("Destination path must include a file name.", nameof(destinationPath));
            }

            _logger.LogInformation(
                "Starting download workflow for {FileName} from {SourceUri} to {DestinationPath}.",
                fileName,
                sourceUri,
                destinationPath);

            // Runs before the existence check so that the temporary file can later be created in
            // the same directory.
            EnsureDestinationDirectoryExists(destinationPath);

            // VerifyFileHash rehashes the whole existing file. On a match, the result is
            // SkippedAlreadyValid with zero bytes downloaded, and the file's length is reported as
            // the total.
            if (File.Exists(destinationPath) && VerifyFileHash(destinationPath, normalizedExpectedHash))
            {
                long existingLength = new FileInfo(destinationPath).Length;

                _logger.LogInformation(
                    "Skipped download for {FileName} because the destination file already exists and passed SHA-512 verification.",
                    fileName);

                progress?.Report(new DownloadProgress(
                    fileName: fileName,
                    destinationPath: destinationPath,
                    bytesDownloaded: 0,
                    totalBytes: existingLength,
                    bytesPerSecond: null,
                    statusMessage: "File already present and valid."));

                return new DownloadResult(
                    filePath: destinationPath,
                    outcome: DownloadOutcome.SkippedAlreadyValid,
                    hashVerified: true,
                    bytesDownloaded: 0);
            }

            // Read after the skip check: true here means a file exists that failed verification,
            // which makes the outcome ReplacedInvalid rather than Downloaded.
            bool destinationExisted = File.Exists(destinationPath);
            // The temporary file sits beside the destination; for example, "data/app.zip" becomes
            // "data/app.zip.download", so the final File.Move stays within one directory.
            string tempFilePath = destinationPath + ".download";

            if (destinationExisted)
            {
                _logger.LogInformation(
                    "Destination file for {FileName} already existed but was not valid. A replacement download will be attempted.",
                    fileName);
            }

            // Removes a leftover partial file from an earlier interrupted run before the first
            // attempt.
            DeleteFileIfExists(tempFilePath);

            try
            {
                // The policy receives the attempt delegate, an operation key such as
                // "download:app.zip", and the caller's token. Whether, when and how often a failed
                // attempt is repeated is decided by IRetryPolicy, and the delegate uses the token
                // the policy hands it.
                return await _retryPolicy.ExecuteAsync(
                    async token =>
                    {
                        // Repeated on every attempt so that a retry never starts from the partial
                        // file a failed attempt left behind.
                        DeleteFileIfExists(tempFilePath);

                        using HttpResponseMessage response = await _httpClient.GetAsync(
                            sourceUri,
                            HttpCompletionOption.ResponseHeadersRead,
                            token).ConfigureAwait(false);

                        // A non-success status throws HttpRequestException before the temporary
                        // file is opened, so that attempt writes nothing to disk.
                        response.EnsureSuccessStatusCode();

                        // Null when the server sends no Content-Length, for example with chunked
                        // encoding; progress then carries a null total until the final report.
                        long? totalBytes = response.Content.Headers.ContentLength;
                        long totalDownloaded = 0;

                        _logger.LogInformation(
                            "Download response received for {FileName}. Content-Length: {TotalBytes}.",
                            fileName,
                            totalBytes);

                        progress?.Report(new DownloadProgress(
                            fileName: fileName,
                            destinationPath: destinationPath,
                            bytesDownloaded: 0,
                            totalBytes: totalBytes,
                            bytesPerSecond: null,
                            statusMessage: "Starting download..."));

                        await using Stream networkStream = await response.Content
                            .ReadAsStreamAsync()
                            .ConfigureAwait(false);

                        // FileMode.Create truncates any existing temporary file, and
                        // FileShare.None keeps other handles off the partial content while it is
                        // being written.
                        await using var fileStream = new FileStream(
                            tempFilePath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize: BUFFER_SIZE,
                            useAsync: true);

                        using SHA512 sha512 = SHA512.Create();

                        byte[] buffer = new byte[BUFFER_SIZE];
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        _logger.LogDebug(
                            "Streaming download content for {FileName} into temporary file {TempFilePath}.",
                            fileName,
                            tempFilePath);

                        // Reading stops when ReadAsync returns 0, the end of the body. Each chunk
                        // is written and then hashed in the same order, so the hash covers exactly
                        // the bytes on disk.
                        while (true)
                        {
                            int bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);

                            if (bytesRead == 0)
                            {
                                break;
                            }

                            await fileStream.WriteAsync(buffer, 0, bytesRead, token).ConfigureAwait(false);
                            // With a null output buffer, TransformBlock only advances the hash
                            // state and copies nothing.
                            sha512.TransformBlock(buffer, 0, bytesRead, null, 0);

                            totalDownloaded += bytesRead;

                            // The rate is cumulative, not per chunk; for example, 163840 bytes
                            // after 0.5 s gives 327680 bytes per second. It stays null while no
                            // time has elapsed, which avoids a division by zero.
                            double? bytesPerSecond = null;
                            if (stopwatch.Elapsed.TotalSeconds > 0)
                            {
                                bytesPerSecond = totalDownloaded / stopwatch.Elapsed.TotalSeconds;
                            }

                            progress?.Report(new DownloadProgress(
                                fileName: fileName,
                                destinationPath: destinationPath,
                                bytesDownloaded: totalDownloaded,
                                totalBytes: totalBytes,
                                bytesPerSecond: bytesPerSecond,
                                statusMessage: "Downloading file..."));
                        }

                        // The empty final block completes the computation; sha512.Hash is only
                        // populated after TransformFinalBlock.
                        sha512.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        // Pushes the FileStream's buffered bytes to the file before it is closed
                        // and moved.
                        await fileStream.FlushAsync(token).ConfigureAwait(false);

                        string computedHash = ConvertToLowerHex(sha512.Hash!);

                        if (!string.Equals(computedHash, normalizedExpectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogError(
                                "Hash verification failed for downloaded file {FileName}. Expected SHA-512: {ExpectedHash}. Actual SHA-512: {ActualHash}.",
                                fileName,
                                normalizedExpectedHash,
                                computedHash);

                            // Thrown inside the attempt, so the retry policy sees it first. If the
                            // exception escapes, the outer catch deletes the temporary file, and
                            // the destination stays as it was.
                            throw new InvalidDataException(
                                $"Downloaded file hash mismatch. Expected '{normalizedExpectedHash}', got '{computedHash}'.");
                        }

                        _logger.LogInformation(
                            "Hash verification succeeded for {FileName}. Replacing destination file with downloaded content.",
                            fileName);

                        // Closed before the move: an open handle with FileShare.None makes the
                        // move fail on Windows after the destination was already deleted.
                        await fileStream.DisposeAsync().ConfigureAwait(false);
                        ReplaceDestinationFile(tempFilePath, destinationPath);

                        double? finalBytesPerSecond = null;
                        if (stopwatch.Elapsed.TotalSeconds > 0)
                        {
                            finalBytesPerSecond = totalDownloaded / stopwatch.Elapsed.TotalSeconds;
                        }

                        // Without a Content-Length, the final report uses the received count as
                        // the total, so 500000 bytes read gives 500000 of 500000.
                        progress?.Report(new DownloadProgress(
                            fileName: fileName,
                            destinationPath: destinationPath,
                            bytesDownloaded: totalDownloaded,
                            totalBytes: totalBytes ?? totalDownloaded,
                            bytesPerSecond: finalBytesPerSecond,
                            statusMessage: "Download complete."));

                        // destinationExisted was read once before any attempt, so a replaced
                        // invalid file reports ReplacedInvalid whichever attempt succeeds.
                        DownloadOutcome outcome = destinationExisted
                            ? DownloadOutcome.ReplacedInvalid
                            : DownloadOutcome.Downloaded;

                        _logger.LogInformation(
                            "Download completed successfully for {FileName}. Outcome: {Outcome}. Bytes downloaded: {BytesDownloaded}.",
                            fileName,
                            outcome,
                            totalDownloaded);

                        return new DownloadResult(
                            filePath: destinationPath,
                            outcome: outcome,
                            hashVerified: true,
                            bytesDownloaded: totalDownloaded);
                    },
                    $"download:{fileName}",
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught separately only to log it as a warning instead of an
                // error. Both handlers delete the temporary file and use a bare throw, which keeps
                // the original exception and stack trace for the caller.
                _logger.LogWarning(
                    "Download for {FileName} was cancelled. Cleaning up temporary file {TempFilePath}.",
                    fileName,
                    tempFilePath);

                DeleteFileIfExists(tempFilePath);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Download failed for {FileName}. Cleaning up temporary file {TempFilePath}.",
                    fileName,
                    tempFilePath);

                DeleteFileIfExists(tempFilePath);
                throw;
            }
        }

        /// <summary>
        /// A blank path or malformed hash throws, while a missing file returns false without
        /// hashing. Otherwise the whole file is hashed, and FileShare.Read lets other readers keep
        /// the file open during the check.
        /// </summary>
        public bool VerifyFileHash(string filePath, string sha512Hash)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null, empty, or whitespace.", nameof(filePath));
            }

            string normalizedExpectedHash = NormalizeHash(sha512Hash);

            if (!File.Exists(filePath))
            {
                _logger.LogDebug(
                    "Hash verification skipped because file does not exist at {FilePath}.",
                    filePath);
                return false;
            }

            using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using SHA512 sha512 = SHA512.Create();

            byte[] hashBytes = sha512.ComputeHash(stream);
            string computedHash = ConvertToLowerHex(hashBytes);

            bool matches = string.Equals(computedHash, normalizedExpectedHash, StringComparison.OrdinalIgnoreCase);

            if (matches)
            {
                _logger.LogDebug(
                    "SHA-512 verification succeeded for {FilePath}.",
                    filePath);
            }
            else
            {
                _logger.LogWarning(
                    "SHA-512 verification failed for {FilePath}. Expected SHA-512: {ExpectedHash}. Actual SHA-512: {ActualHash}.",
                    filePath,
                    normalizedExpectedHash,
                    computedHash);
            }

            return matches;
        }

        /// <summary>
        /// Path.GetDirectoryName returns an empty string for a bare name like "app.zip", so nothing
        /// is created and the relative path resolves against the current directory. CreateDirectory
        /// does nothing when the directory already exists.
        /// </summary>
        private static void EnsureDestinationDirectoryExists(string destinationPath)
        {
            string? directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// The destination is deleted first because File.Move with two arguments throws IOException
        /// when the target exists.
        /// </summary>
        private static void ReplaceDestinationFile(string sourcePath, string destinationPath)
        {
            DeleteFileIfExists(destinationPath);
            File.Move(sourcePath, destinationPath);
        }

        private static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The hash is trimmed, stripped of dashes and lowercased, so "AB-CD-…" style input is
        /// accepted, but inner spaces are not removed and cause rejection. The result must then be
        /// exactly 128 hex characters, two per byte of a 64-byte SHA-512 digest.
        /// </summary>
        private static string NormalizeHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
            {
                throw new ArgumentException("SHA-512 hash cannot be null, empty, or whitespace.", nameof(hash));
            }

            string normalized = hash.Trim().Replace("-", string.Empty).ToLowerInvariant();

            if (normalized.Length != 128)
            {
                throw new ArgumentException(
                    "SHA-512 hash must be 128 hexadecimal characters long.",
                    nameof(hash));
            }

            foreach (char c in normalized)
            {
                bool isHex =
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f');

                if (!isHex)
                {
                    throw new ArgumentException("SHA-512 hash contains invalid characters.", nameof(hash));
                }
            }

            return normalized;
        }

        /// <summary>
        /// BitConverter.ToString produces uppercase pairs joined by dashes; for example, {0xAB,
        /// 0x0F} gives "AB-0F", which becomes "ab0f", the same form NormalizeHash returns.
        /// </summary>
        private static string ConvertToLowerHex(byte[] hashBytes)
        {
            if (hashBytes == null || hashBytes.Length == 0)
            {
                throw new InvalidOperationException("Hash computation returned no data.");
            }

            return BitConverter.ToString(hashBytes)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }
    }
}
