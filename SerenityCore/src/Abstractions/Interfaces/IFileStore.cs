using SerenityCore.Utilities.Enums;

namespace SerenityCore.Abstractions.Interfaces;

/// <summary>
/// Provides launcher-safe path resolution helpers.
/// </summary>
public interface IFileStore
{
    /// <summary>
    /// Gets the registered path for a folder without creating it.
    /// </summary>
    /// <param name="location">The folder location to resolve.</param>
    /// <returns>The full filesystem path.</returns>
    string Get(FolderLocation location);

    /// <summary>
    /// Gets the registered path for a folder and creates it if necessary.
    /// </summary>
    /// <param name="location">The folder location to resolve.</param>
    /// <returns>The full filesystem path.</returns>
    string GetOrCreate(FolderLocation location);

    /// <summary>
    /// Combines a managed folder root with additional path segments.
    /// </summary>
    /// <param name="location">The registered managed folder root.</param>
    /// <param name="paths">The paths to append.</param>
    /// <returns>The combined full filesystem path.</returns>
    string Combine(FolderLocation location, params string[] paths);

    /// <summary>
    /// Determines whether the specified folder exists.
    /// </summary>
    /// <param name="location">The folder location to check.</param>
    bool Exists(FolderLocation location);
}
