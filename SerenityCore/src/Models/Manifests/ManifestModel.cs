/*
 * Validated, immutable form of the remote manifest and of each of its file entries. ManifestModel
 * requires a version, non-blank Minecraft and NeoForge versions, and a non-null file sequence with
 * no null items. ModFileEntry requires a non-blank name, a hash that normalizes to 128 characters
 * and a positive size. The server address and port are accepted as given.
 */
using System.Collections.ObjectModel;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models.Manifests;

/// <summary>
/// Represents the remote manifest describing the required Minecraft and NeoForge setup.
/// </summary>
[Serializable]
public sealed class ManifestModel
{
    public Version SerenityVersion { get; }
    public string MinecraftVersion { get; }
    public string NeoforgedVersion { get; }
    public Uri ServerUrl { get; }
    public int ServerPort { get; }
    public IReadOnlyList<ModFileEntry> Files { get; }

    public ManifestModel(
        Version serenityVersion,
        string minecraftVersion,
        string neoforgedVersion,
        Uri serverUrl,
        int serverPort,
        IEnumerable<ModFileEntry> files)
    {
        // Checks run in argument order, so the first bad value decides which exception is thrown.
        SerenityVersion = serenityVersion ?? throw new ArgumentNullException(nameof(serenityVersion));
        MinecraftVersion = RequireNonEmpty(minecraftVersion, nameof(minecraftVersion));
        NeoforgedVersion = RequireNonEmpty(neoforgedVersion, nameof(neoforgedVersion));
        // ServerUrl may be null and ServerPort may be any integer; neither is checked.
        ServerUrl = serverUrl;
        ServerPort = serverPort;

        if (files == null)
        {
            throw new ArgumentNullException(nameof(files));
        }

        // The files are copied into an array so the null scan and the stored list share one
        // enumeration, and the caller cannot change the stored files.
        var fileArray = files.ToArray();

        if (fileArray.Any(file => file == null))
        {
            throw new ArgumentException(
                "Files cannot contain null entries.",
                nameof(files));
        }

        Files = new ReadOnlyCollection<ModFileEntry>(fileArray);
    }

    private static string RequireNonEmpty(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "Value cannot be null, empty, or whitespace.",
                paramName);
        }

        return value;
    }
}

/// <summary>
/// Represents a single file entry from the Serenity manifest.
/// </summary>
[Serializable]
public sealed class ModFileEntry
{
    public string FileName { get; }
    public FileType Type { get; }
    public string Sha512Hash { get; }
    public long Size { get; }

    public ModFileEntry(
        string fileName,
        FileType type,
        string sha512Hash,
        long size)
    {
        FileName = RequireNonEmpty(fileName, nameof(fileName));
        Type = type;
        Sha512Hash = RequireSha512Hash(sha512Hash, nameof(sha512Hash));
        Size = RequirePositiveSize(size, nameof(size));
    }

    private static string RequireNonEmpty(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "Value cannot be null, empty, or whitespace.",
                paramName);
        }

        return value;
    }

    private static string RequireSha512Hash(string value, string paramName)
    {
        // The hash is normalized before it is checked: " AB-CD…" becomes "abcd…" after trimming,
        // removing dashes and lowercasing. This normalized form is what gets stored.
        var normalizedHash = RequireNonEmpty(value, paramName)
            .Trim()
            .Replace("-", string.Empty)
            .ToLowerInvariant();

        // Only the length is tested. 128 characters equals 512 bits at four bits per hex digit.
        if (normalizedHash.Length != 128)
        {
            throw new ArgumentException(
                "SHA-512 hash must be 128 hexadecimal characters long.",
                paramName);
        }

        return normalizedHash;
    }

    private static long RequirePositiveSize(long value, string paramName)
    {
        // Zero is rejected, so a file entry cannot declare an empty file.
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                paramName,
                "Size must be greater than zero.");
        }

        return value;
    }
}
