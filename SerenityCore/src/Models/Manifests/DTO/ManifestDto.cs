/*
 * JSON shape of the remote Serenity manifest as read by Newtonsoft.Json, with each property mapped
 * to a camelCase key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SerenityCore.Utilities.Converters;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models.Manifests.DTO;

[Serializable]
public sealed class ManifestDto
{
    /// <summary>
    /// Required.Always makes deserialization throw when the key is missing. VersionConverter turns
    /// a string such as "1.2.0" into a Version.
    /// </summary>
    [JsonProperty(PropertyName = "serenityVersion", Required = Required.Always)]
    [JsonConverter(typeof(VersionConverter))]
    public Version SerenityVersion { get; set; } = new Version();

    [JsonProperty(PropertyName = "minecraftVersion", Required = Required.Always)]
    public string MinecraftVersion { get; set; } = string.Empty;

    [JsonProperty(PropertyName = "neoforgedVersion", Required = Required.Always)]
    public string NeoforgedVersion { get; set; } = string.Empty;

    /// <summary>
    /// AllowNull requires the key to be present but accepts a null value. In that case ServerUrl
    /// stays null despite its null-forgiving default.
    /// </summary>
    [JsonProperty(PropertyName = "serverUrl", Required = Required.AllowNull)]
    [JsonConverter(typeof(UriConverter))]
    public Uri ServerUrl { get; set; } = null!;

    [JsonProperty(PropertyName = "serverPort", Required = Required.AllowNull)]
    public int ServerPort { get; set; }
    
    [JsonProperty(PropertyName = "files", Required = Required.Always)]
    public List<ModFileEntryDto> Files { get; set; } = new List<ModFileEntryDto>();
}
