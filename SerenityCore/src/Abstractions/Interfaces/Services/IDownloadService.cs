using SerenityCore.Models.Progress;
using SerenityCore.Models.Results;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// File downloads with SHA-512 integrity checks.
/// </summary>
public interface IDownloadService
{
    /// <summary>
    /// Downloads a file from the specified source URI to the destination path,
    /// reporting progress and verifying its integrity using a SHA-512 hash after download.
    /// </summary>
    /// <param name="sourceUri">The source location from which to download the file.</param>
    /// <param name="destinationPath">
    /// The local file path where the downloaded file will be saved. 
    /// Intermediate directories will be created if they do not exist.
    /// </param>
    /// <param name="sha512Hash">
    /// The expected SHA-512 hash of the file. Is compared against the calculated hash after download.
    /// If the hash does not match, the downloaded file is deleted.
    /// </param>
    /// <param name="progress">
    /// An optional <see cref="IProgress{T}" /> instance to report DownloadProgress status updates.
    /// </param>
    /// <param name="cancellationToken">
    /// A token to cancel the download operation. If cancelled, the download may be interrupted and no further progress will be reported.
    /// </param>
    /// <returns>
    /// Returns a <see cref="DownloadResult" /> containing the file path and information about whether the file was downloaded, skipped, or replaced.
    /// </returns>
    /// <exception cref="ArgumentNullException"> If <paramref name="sourceUri" /> is null.</exception>
    /// <exception cref="ArgumentException">
    /// If <paramref name="destinationPath" /> is null/empty or not an absolute URI, or if <paramref name="sha512Hash" /> is null/empty.
    /// </exception>
    Task<DownloadResult> DownloadFileAsync(
        Uri sourceUri,
        string destinationPath,
        string sha512Hash,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks an existing file on disk against the expected hash without downloading anything.
    /// </summary>
    bool VerifyFileHash(string filePath, string sha512Hash);
}
