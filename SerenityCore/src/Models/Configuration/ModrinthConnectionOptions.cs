namespace SerenityCore.Models.Configuration;

public class ModrinthConnectionOptions
{
    /// <summary>
    /// The trailing slash matters when relative paths are resolved against this base. The setting
    /// SERENITY_MODRINTH_API_URL, where set, replaces the built-in address.
    /// </summary>
    public static ModrinthConnectionOptions Default { get; } = 
        new ModrinthConnectionOptions(Environment.GetEnvironmentVariable("SERENITY_MODRINTH_API_URL") ?? "https://api.modrinth.com/v2/");
    
    /// <summary>
    /// The URL is stored without validation.
    /// </summary>
    public ModrinthConnectionOptions(string baseApiUrl)
    {
        BaseApiUrl = baseApiUrl;
    }

    public string BaseApiUrl { get; }
}
