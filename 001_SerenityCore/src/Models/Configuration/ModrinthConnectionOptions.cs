namespace SerenityCore.Models.Configuration;

public class ModrinthConnectionOptions
{
    /// <summary>
    /// The trailing slash matters when relative paths are resolved against this base.
    /// </summary>
    public static ModrinthConnectionOptions Default { get; } = 
        new ModrinthConnectionOptions("https://api.modrinth.com/v2/");
    
    /// <summary>
    /// The URL is stored without validation.
    /// </summary>
    public ModrinthConnectionOptions(string baseApiUrl)
    {
        BaseApiUrl = baseApiUrl;
    }

    public string BaseApiUrl { get; }
}
