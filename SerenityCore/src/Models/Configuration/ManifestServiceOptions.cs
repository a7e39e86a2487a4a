/*
 * Holds the addresses of the core and launcher manifests and the SHA-512 hash each one is expected
 * to have. The constructor rejects null or relative URIs and blank hashes before it assigns
 * anything. A built instance therefore always has absolute addresses and non-blank hashes. Hash
 * length and hex format are not checked here.
 */
namespace SerenityCore.Models.Configuration;

public sealed class ManifestServiceOptions
{
    /// <summary>
    /// Expected hash for both manifests when no override is set. Because Default points both URIs
    /// at one file, this single value serves both checks.
    /// </summary>
    private const string SERENITY_HASH = "6c7b830bfcb5828cfaf9aa8c01a17fd06705c60e139900da349f57c28f16860d897ae1f9671b090d2680762125dde39ff545f169b299eef4fe8dc80a925a91d7";
    
    /// <summary>
    /// Both URIs in Default point to the same file, so the core and launcher manifests are fetched
    /// from one location; the settings SERENITY_MANIFEST_URL and SERENITY_MANIFEST_SHA512, where
    /// set, replace the built-in address and hash.
    /// </summary>
    public static ManifestServiceOptions Default { get; } = 
        new ManifestServiceOptions(
            new Uri(Environment.GetEnvironmentVariable("SERENITY_MANIFEST_URL") ?? "https://git.manifests.example/maintainer/Serenity-Craft-Manifests/raw/branch/main/SerenityManifest.json", UriKind.Absolute),
            new Uri(Environment.GetEnvironmentVariable("SERENITY_MANIFEST_URL") ?? "https://git.manifests.example/maintainer/Serenity-Craft-Manifests/raw/branch/main/SerenityManifest.json", UriKind.Absolute),
            Environment.GetEnvironmentVariable("SERENITY_MANIFEST_SHA512") ?? SERENITY_HASH,
            Environment.GetEnvironmentVariable("SERENITY_MANIFEST_SHA512") ?? SERENITY_HASH);

        /// <summary>
        /// Checks run in this order: both URIs for null, then both for being absolute, then both
        /// hashes for blankness. The first failure throws, and no property is left set. Hashes are
        /// stored exactly as passed, with no trimming or lowercasing, unlike ModFileEntry hashes.
        /// </summary>
        public ManifestServiceOptions(
            Uri serenityManifestUri,
            Uri launcherManifestUri,
            string serenityManifestSha512Hash,
            string launcherManifestSha512Hash)
        {
            SerenityManifestUri = serenityManifestUri
                                  ?? throw new ArgumentNullException(nameof(serenityManifestUri));

            LauncherManifestUri = launcherManifestUri
                                  ?? throw new ArgumentNullException(nameof(launcherManifestUri));

            // A relative Uri, such as new Uri("manifest.json", UriKind.Relative), passes the null
            // check but is rejected here.
            if (!SerenityManifestUri.IsAbsoluteUri)
            {
                throw new ArgumentException(
                    "Core manifest URI must be absolute.",
                    nameof(serenityManifestUri));
            }

            if (!LauncherManifestUri.IsAbsoluteUri)
            {
                throw new ArgumentException(
                    "Launcher manifest URI must be absolute.",
                    nameof(launcherManifestUri));
            }

            if (string.IsNullOrWhiteSpace(serenityManifestSha512Hash))
            {
                throw new ArgumentException(
                    "Core manifest SHA-512 hash cannot be null, empty, or whitespace.",
                    nameof(serenityManifestSha512Hash));
            }

            if (string.IsNullOrWhiteSpace(launcherManifestSha512Hash))
            {
                throw new ArgumentException(
                    "Launcher manifest SHA-512 hash cannot be null, empty, or whitespace.",
                    nameof(launcherManifestSha512Hash));
            }

            SerenityManifestSha512Hash = serenityManifestSha512Hash;
            LauncherManifestSha512Hash = launcherManifestSha512Hash;
        }

        public Uri SerenityManifestUri { get; }

        public Uri LauncherManifestUri { get; }

        public string SerenityManifestSha512Hash { get; }

        public string LauncherManifestSha512Hash { get; }
}
