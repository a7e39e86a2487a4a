/*
 * Outcome of processing one file: its path, whether it was downloaded, skipped as already valid or
 * replaced, whether its hash was verified, and how many bytes were transferred.
 */
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models.Results;

/// <summary>
/// Represents the outcome of processing a required Minecraft file.
/// </summary>
public sealed class DownloadResult
{
    public string FilePath { get; }
    public DownloadOutcome Outcome { get; }
    public bool HashVerified { get; }
    public long BytesDownloaded { get; }

    /// <summary>
    /// Convenience flags derived from Outcome. At most one is true, and all three are false for any
    /// other outcome value.
    /// </summary>
    public bool WasDownloaded => Outcome == DownloadOutcome.Downloaded;
    public bool WasSkipped => Outcome == DownloadOutcome.SkippedAlreadyValid;
    public bool WasReplaced => Outcome == DownloadOutcome.ReplacedInvalid;

    public DownloadResult(
        string filePath,
        DownloadOutcome outcome,
        bool hashVerified,
        long bytesDownloaded)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                "File path cannot be null or empty.",
                nameof(filePath));
        }
        
        // Zero is accepted; only negative counts throw.
        if (bytesDownloaded < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesDownloaded));
        }

        FilePath = filePath;
        Outcome = outcome;
        HashVerified = hashVerified;
        BytesDownloaded = bytesDownloaded;
    }
}
