/*
 * Immutable snapshot of one file's download. Percent complete, time remaining and state are
 * derived from bytes downloaded, total bytes and speed. The constructor rejects blank names and
 * paths, negative counts and speeds, and downloaded bytes above a known total. When the total is
 * unknown or zero, the snapshot is indeterminate and both percent and time remaining are null.
 */
namespace SerenityCore.Models.Progress;

/// <summary>
/// Represents a structured download progress snapshot.
/// </summary>
public sealed class DownloadProgress
{
    public string FileName { get; }
    public string DestinationPath { get; }
    public string? StatusMessage { get; }

    public long BytesDownloaded { get; }
    public long? TotalBytes { get; }
    public double? BytesPerSecond { get; }

    public double? PercentComplete
    {
        get
        {
            if (!TotalBytes.HasValue || TotalBytes.Value <= 0)
            {
                return null;
            }

            // Example: 256 of 1024 bytes gives 25.0. The cast to double prevents integer division,
            // which would give 0.
            return (BytesDownloaded / (double)TotalBytes.Value) * 100.0;
        }
    }

    public TimeSpan? EstimatedTimeRemaining
    {
        get
        {
            if (!TotalBytes.HasValue || TotalBytes.Value <= 0)
            {
                return null;
            }

            if (!BytesPerSecond.HasValue || BytesPerSecond.Value <= 0)
            {
                return null;
            }

            // Example: with a total of 1000, 400 downloaded and a speed of 200 bytes per second,
            // 600 bytes remain and the estimate is three seconds.
            var remainingBytes = TotalBytes.Value - BytesDownloaded;

            // This is reached only when downloaded equals total, because the constructor forbids
            // downloaded above total.
            if (remainingBytes <= 0)
            {
                return TimeSpan.Zero;
            }

            var estimatedSeconds = remainingBytes / BytesPerSecond.Value;

            return TimeSpan.FromSeconds(estimatedSeconds);
        }
    }

    public bool IsIndeterminate
        => !TotalBytes.HasValue || TotalBytes.Value <= 0;

    /// <summary>
    /// With a total of zero and nothing downloaded, this is true while IsIndeterminate is also
    /// true.
    /// </summary>
    public bool IsCompleted
        => TotalBytes.HasValue && BytesDownloaded >= TotalBytes.Value;

    public DownloadProgress(
        string fileName,
        string destinationPath,
        long bytesDownloaded,
        long? totalBytes = null,
        double? bytesPerSecond = null,
        string? statusMessage = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException(
                "File name cannot be null, empty, or whitespace.",
                nameof(fileName));
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException(
                "Destination path cannot be null, empty, or whitespace.",
                nameof(destinationPath));
        }

        if (bytesDownloaded < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bytesDownloaded),
                "Bytes downloaded cannot be negative.");
        }

        if (totalBytes.HasValue && totalBytes.Value < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalBytes),
                "Total bytes cannot be negative.");
        }

        // This is enforced only when the total is known. Without a total, any non-negative count
        // is allowed.
        if (totalBytes.HasValue && bytesDownloaded > totalBytes.Value)
        {
            throw new ArgumentException(
                "Bytes downloaded cannot exceed total bytes.",
                nameof(bytesDownloaded));
        }

        if (bytesPerSecond.HasValue && bytesPerSecond.Value < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bytesPerSecond),
                "Bytes per second cannot be negative.");
        }

        FileName = fileName;
        DestinationPath = destinationPath;
        BytesDownloaded = bytesDownloaded;
        TotalBytes = totalBytes;
        BytesPerSecond = bytesPerSecond;
        // Blank or whitespace status text is stored as null.
        StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? null : statusMessage;
    }
}
