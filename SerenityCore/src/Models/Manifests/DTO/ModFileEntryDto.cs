/*
 * One file entry as it appears in manifest JSON. All four keys must be present. No values are
 * checked here, unlike ModFileEntry, which rejects blank names, hashes of the wrong length and
 * sizes that are not positive.
 */
using Newtonsoft.Json;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models.Manifests.DTO;

[Serializable]
public sealed class ModFileEntryDto
{
    [JsonProperty(PropertyName = "name", Required = Required.Always)]
    public string Name { get; set; } = string.Empty;

    [JsonProperty(PropertyName = "type", Required = Required.Always)]
    public FileType Type { get; set; }

    [JsonProperty(PropertyName = "sha512Hash", Required = Required.Always)]
    public string Sha512Hash { get; set; } = string.Empty;

    [JsonProperty(PropertyName = "size", Required = Required.Always)]
    public long Size { get; set; }
}
