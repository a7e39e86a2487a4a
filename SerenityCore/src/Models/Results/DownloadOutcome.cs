namespace SerenityCore.Models.Results;

/// <summary>
/// Result of fetching one file, so callers can count fresh downloads apart from repairs and skips.
/// </summary>
public enum DownloadOutcome
{
    /// <summary>The file wasn't present; we downloaded it.</summary>
    Downloaded,

    /// <summary>Existing file matched size/hash; we skipped it.</summary>
    SkippedAlreadyValid,

    /// <summary>Existing file failed checks; we replaced it.</summary>
    ReplacedInvalid
}
