/*
 * Roots the base class's game paths in the store's game folder, with libraries, versions,
 * resources and assets beneath it, while the Java runtime gets its own store folder.
 */
using CmlLib.Core;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Models;

public class EvnonexPath : MinecraftPath
{
    public EvnonexPath(IFileStore fileStore)
    {
        BasePath = NormalizePath(fileStore.Get(FolderLocation.Game));
        Library = NormalizePath(BasePath + "/libraries");
        Versions = NormalizePath(BasePath + "/versions");
        Resource = NormalizePath(BasePath + "/resources");
        Runtime = NormalizePath(fileStore.GetOrCreate(FolderLocation.JavaRuntime));
        Assets = NormalizePath(BasePath + "/assets");

        CreateDirs();
    }
}
