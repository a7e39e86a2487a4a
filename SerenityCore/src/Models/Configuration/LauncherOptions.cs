using SerenityCore.Abstractions.Configuration;

namespace SerenityCore.Models.Configuration;

/// <summary>
/// Represents the launcher options configuration.
/// </summary>
public sealed class LauncherOptions : BaseConfig
{
    /// <summary>
    /// Gets the default launcher options configuration.
    /// </summary>
    public static LauncherOptions Default { get; } = new()
    {
        ForceReinstall = false,
    };
    
    /// <inheritdoc />
    public override string FileName => "Launcher.json";
    
    /// <summary>
    /// Default sets the same value as the initialiser.
    /// </summary>
    public bool ForceReinstall { get; set; } = false;
}
