namespace SerenityCore.Abstractions.Configuration;

/// <summary>
/// Represents the base configuration.
/// </summary>
public abstract class BaseConfig
{
    /// <summary>
    /// Gets the config file name.
    /// </summary>
    public abstract string FileName { get; }
}
