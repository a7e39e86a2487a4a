/*
 * Immutable snapshot of the local install: the OS platform, whether Minecraft and NeoForge are
 * present and their versions, and the launcher's installed mods manifest. Only the mods manifest
 * is null-checked. Version strings may therefore be null even when the matching installed flag is
 * true.
 */
using System.Runtime.InteropServices;
using SerenityCore.Models.Manifests;

namespace SerenityCore.Installation;

public sealed class InstallEnvironment
{
    public InstallEnvironment(
        OSPlatform osPlatform,
        bool minecraftInstalled,
        string? minecraftVersion,
        bool neoforgedInstalled,
        string? neoforgedVersion,
        InstalledModsManifestModel installedModsManifest)
    {
        OsPlatform = osPlatform;
        MinecraftInstalled = minecraftInstalled;
        MinecraftVersion = minecraftVersion;
        NeoforgedInstalled = neoforgedInstalled;
        NeoforgedVersion = neoforgedVersion;
        InstalledModsManifest = installedModsManifest ?? throw new ArgumentNullException(nameof(installedModsManifest));
    }
    
    /// <summary>
    /// Baseline for a machine with nothing installed: no versions, an empty mods manifest, and the
    /// platform taken as Windows.
    /// </summary>
    public static InstallEnvironment Empty() 
        => new (
            OSPlatform.Windows,
            false,
            null,
            false,
            null,
            InstalledModsManifestModel.Empty());

    public OSPlatform OsPlatform { get; }
    public bool MinecraftInstalled { get; }
    public string? MinecraftVersion { get; }
    public bool NeoforgedInstalled { get; }
    public string? NeoforgedVersion { get; }
    public InstalledModsManifestModel InstalledModsManifest { get; }
}
