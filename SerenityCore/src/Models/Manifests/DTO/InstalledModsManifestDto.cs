using Newtonsoft.Json;

namespace SerenityCore.Models.Manifests.DTO;

/// <summary>
/// Shape of the installed mods manifest as read from and written to JSON.
/// </summary>
public class InstalledModsManifestDto
{
    public InstalledModsManifestDto(List<ModFileEntryDto> installedMods)
    {
        InstalledMods = installedMods;
    }

    /// <summary>
    /// Gets the installed mods property into the contents of an InstalledModsManifestModel
    /// </summary>
    [JsonProperty("installedMods")]
    public List<ModFileEntryDto> InstalledMods { get; private set; }
}
