namespace SerenityCore.Models.Manifests;

/// <summary>
/// Represents the remote manifest used to determine
/// whether a launcher self-update is available.
/// </summary>
public sealed class LauncherManifestModel
{
    /// <summary>
    /// Semantic version of the launcher build.
    /// Example: 2.0.0
    /// </summary>
    public Version Version { get; }

    /// <summary>
    /// SHA-512 hash of the remote launcher executable.
    /// </summary>
    public string Sha512Hash { get; }

    /// <summary>
    /// Direct download URI for the updater payload.
    /// </summary>
    public Uri DownloadUri { get; }

    /// <summary>
    /// The hash is only checked for being non-blank, not for its length or format.
    /// </summary>
    public LauncherManifestModel(
        Version version,
        string sha512Hash,
        Uri downloadUri)
    {
        // Calls ToString on version, so a null version throws NullReferenceException instead of
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(version.ToString()))
        {
            throw new ArgumentException(
                "Version cannot be null or empty.",
                nameof(version));
        }

        if (string.IsNullOrWhiteSpace(sha512Hash))
        {
            throw new ArgumentException(
                "SHA-512 hash cannot be null or empty.",
                nameof(sha512Hash));
        }

        DownloadUri = downloadUri
                      ?? throw new ArgumentNullException(nameof(downloadUri));

        Version = version;
        Sha512Hash = sha512Hash;
        
    }
}
