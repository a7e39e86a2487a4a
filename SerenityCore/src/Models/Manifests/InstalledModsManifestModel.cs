/*
 * Immutable list of installed mod entries, held in a read-only collection over a private array
 * copy.
 */
using System.Collections.ObjectModel;

namespace SerenityCore.Models.Manifests;

/// <summary>
/// Represents the launcher-owned manifest of installed mods.
/// </summary>
public sealed class InstalledModsManifestModel
{
    public IReadOnlyList<ModFileEntry> Mods { get; }

    /// <summary>
    /// The parameterless constructor gives an empty list without validation, the same result as
    /// Empty().
    /// </summary>
    public InstalledModsManifestModel()
    {
        Mods = Array.Empty<ModFileEntry>();
    }

    public InstalledModsManifestModel(IEnumerable<ModFileEntry> mods)
    {
        if (mods == null)
        {
            throw new ArgumentNullException(nameof(mods));
        }

        // The sequence is turned into an array once, so a lazy source is enumerated only a single
        // time. Later changes to the caller's collection do not show through.
        var modArray = mods.ToArray();

        if (modArray.Any(mod => mod == null))
        {
            throw new ArgumentException(
                "Mods cannot contain null entries.",
                nameof(mods));
        }

        Mods = new ReadOnlyCollection<ModFileEntry>(modArray);
    }
    
    public static InstalledModsManifestModel Empty()
    {
        return new InstalledModsManifestModel(Array.Empty<ModFileEntry>());
    }

}
