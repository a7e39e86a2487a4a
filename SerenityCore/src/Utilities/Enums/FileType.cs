/*
 * Classifies a file as either a mod or a resource pack.
 */
namespace SerenityCore.Utilities.Enums;

public enum FileType
{
    Mod,
    ResourcePack
}
