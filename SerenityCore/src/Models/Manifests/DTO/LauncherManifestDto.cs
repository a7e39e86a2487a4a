using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SerenityCore.Utilities.Converters;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models.Manifests.DTO;

/// <summary>
/// Every property is required, so a missing key fails deserialization instead of falling back to
/// the initialiser.
/// </summary>
[Serializable]
public class LauncherManifestDto
{
    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    /// <value>The version.</value>
    [JsonProperty(PropertyName = "launcherVersion", Required = Required.Always)]
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; } = new Version(major: 1, minor: 0);

    /// <summary>
    /// Gets or sets the SHA512 Signature
    /// </summary>
    [JsonProperty(PropertyName = "sha512Hash", Required = Required.Always)]
    public string Sha512Hash { get; set; }

    /// <summary>
    /// Gets or sets the URL.
    /// </summary>
    /// <value>The URL.</value>
    [JsonProperty(PropertyName = "downloadUrl", Required = Required.Always)]
    [JsonConverter(typeof(UriConverter))]
    public Uri Url { get; set; }
}
