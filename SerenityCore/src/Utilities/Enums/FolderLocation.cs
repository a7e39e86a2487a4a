namespace SerenityCore.Utilities.Enums;

/// <summary>
/// Logical launcher install folders and file locations used across services.
/// </summary>
public enum FolderLocation
{
    /// <summary>Root install directory.</summary>
    BaseDirectory,
    /// <summary>Java directory.</summary>
    Java,
    /// <summary>
    /// Directory of the Java runtime the game is started with, kept apart from the Java root.
    /// </summary>
    JavaRuntime,
    /// <summary>Bundled game files directory.</summary>
    Game,
    /// <summary>User mod directory.</summary>
    Mods,
    /// <summary>
    /// User resource pack directory, paired with FileType.ResourcePack.
    /// </summary>
    ResourcePacks,
    /// <summary>User config directory.</summary>
    Config,
    /// <summary>Download staging directory.</summary>
    Downloads,
    /// <summary>Cached manifest directory.</summary>
    Manifests,
    /// <summary>Optional plugin directory.</summary>
    Plugins,
    /// <summary>Misc game data directory.</summary>
    Data
}
