/*
 * Tests the game install service and the installation state service on a temporary store.
 * Installing Minecraft and then NeoForge records the launch version in the settings. A change of
 * game version wipes the old game first. The state service works out what is installed from the
 * JSON files in the versions folder.
 */
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using SerenityCore.Installation;
using SerenityCore.Models.Manifests;
using SerenityCore.Services;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

public class GameTests
{
    private static ManifestModel Manifest(string minecraft, string neoforge)
        => new(new Version(1, 0), minecraft, neoforge, new Uri("http://play.localhost/"), 25565, []);

    private static InstallationStateService State(TempFileStore store)
        => new(store, Support.Manifests(store, new SerenityCore.Clients.DefaultHttpClient(), new Uri("http://127.0.0.1:1/"), "x"),
            NullLogger<InstallationStateService>.Instance);

    /// <summary>
    /// Writes versions/&lt;id&gt;/&lt;id&gt;.json; the folder and file share the name, while the id
    /// inside the JSON may differ.
    /// </summary>
    private static void WriteVersion(TempFileStore store, string id, string json)
    {
        var folder = Directory.CreateDirectory(Path.Combine(store.Get(FolderLocation.Game), "versions", id)).FullName;
        File.WriteAllText(Path.Combine(folder, id + ".json"), json);
    }

    [Fact]
    public async Task GameAndLoaderAreInstalledThenACleanInstallFollowsAVersionChange()
    {
        using var store = new TempFileStore();
        var settings = Support.Settings(store);
        var install = new GameInstallService(store, settings, NullLogger<GameInstallService>.Instance);
        var state = State(store);

        // Each step gets a fresh environment, read after the step before it.
        await install.EnsureMinecraftInstalledAsync(Manifest("1.21.1", "21.1.1"), await state.GetCurrentEnvironmentAsync());
        await install.EnsureNeoForgeInstalledAsync(Manifest("1.21.1", "21.1.1"), await state.GetCurrentEnvironmentAsync());
        await install.VerifyFilesAsync(Manifest("1.21.1", "21.1.1"));

        var environment = await state.GetCurrentEnvironmentAsync();
        Assert.Equal(("1.21.1", true), (environment.MinecraftVersion, environment.NeoforgedInstalled));
        Assert.Equal("neoforge-21.1.1", settings.GameOptions.LaunchVersion);

        // A new game version wipes the game folder and the installed mods record first.
        var modsRecord = Path.Combine(store.GetOrCreate(FolderLocation.Manifests), "InstalledModsManifest.json");
        File.WriteAllText(modsRecord, """{"installedMods":[]}""");
        File.WriteAllText(Path.Combine(store.GetOrCreate(FolderLocation.Mods), "old.jar"), "x");

        // The environment passed in still reads 1.21.1, so asking for 1.21.4 counts as a version
        // change.
        await install.EnsureMinecraftInstalledAsync(Manifest("1.21.4", "21.4.1"), environment);

        Assert.False(File.Exists(modsRecord));
        Assert.False(Directory.Exists(store.Get(FolderLocation.Mods)));
        // The launch version is cleared, and the loader counts as not installed until NeoForge is
        // installed again.
        Assert.Null(settings.GameOptions.LaunchVersion);
        var after = await state.GetCurrentEnvironmentAsync();
        Assert.Equal(("1.21.4", false), (after.MinecraftVersion, after.NeoforgedInstalled));
    }

    [Fact]
    public async Task InstalledVersionsAreReadFromTheVersionFiles()
    {
        using var store = new TempFileStore();
        var state = State(store);

        Assert.False((await state.GetCurrentEnvironmentAsync()).MinecraftInstalled);

        // The loader's parent fills the game version; folders without their own file, or with no id, are skipped.
        WriteVersion(store, "a-neoforge", """{"id":"neoforge-21.1.1","inheritsFrom":"1.21.1"}""");
        WriteVersion(store, "b-broken", "{ not json");
        WriteVersion(store, "c-noid", """{"inheritsFrom":"1.20"}""");
        Directory.CreateDirectory(Path.Combine(store.Get(FolderLocation.Game), "versions", "0-empty"));
        WriteVersion(store, "z-plain", """{"id":"1.20.1"}""");

        var environment = await state.GetCurrentEnvironmentAsync();
        Assert.Equal((true, "1.21.1", true), (environment.MinecraftInstalled, environment.MinecraftVersion, environment.NeoforgedInstalled));

        // A plain game folder sorted before the loader wins over the loader's parent.
        WriteVersion(store, "1.19", """{"id":"1.19"}""");
        Assert.Equal("1.19", (await state.GetCurrentEnvironmentAsync()).MinecraftVersion);
    }
}
