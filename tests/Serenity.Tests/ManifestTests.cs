/*
 * Checks ManifestService against a served manifest: the download, the hash check and the local
 * copy. It also reads the same JSON as both the Serenity manifest and the launcher manifest. A
 * second test covers refused downloads and unreadable local files. The last test covers the
 * argument rules of the ModFileEntry and ManifestModel constructors.
 */
using System.IO;
using SerenityCore.Clients;
using SerenityCore.Models.Manifests;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

public class ManifestTests
{
    [Fact]
    public async Task ManifestIsDownloadedCheckedAndKeptLocally()
    {
        using var store = new TempFileStore();
        using var server = new LocalServer();
        using var client = new DefaultHttpClient();
        var json = Support.ManifestJson("1.2.0", "1.21.1", "21.1.1", launcherVersion: "2.0.0");
        var uri = server.Add("SerenityManifest.json", json);
        // Support.Manifests uses one URI and one hash for both manifests, which is why this single
        // file answers both kinds of read.
        var manifests = Support.Manifests(store, client, uri, Support.Sha512(json));

        // No local copy exists before the first full fetch, so the local read gives null.
        Assert.Null(await manifests.GetLocalSerenityManifestAsync());
        Assert.Equal(new Version(1, 2, 0), await manifests.GetRemoteSerenityManifestVersionAsync());

        var manifest = await manifests.GetSerenityManifestAsync();
        Assert.Equal(("1.21.1", "21.1.1", "play.localhost", 25565),
            (manifest.MinecraftVersion, manifest.NeoforgedVersion, manifest.ServerUrl.Host, manifest.ServerPort));
        // The full fetch leaves a local copy with the same version.
        Assert.Equal(manifest.SerenityVersion, (await manifests.GetLocalSerenityManifestAsync())!.SerenityVersion);

        // The same file read as the launcher manifest.
        var launcher = await manifests.GetLauncherManifestAsync();
        Assert.Equal(new Version(2, 0, 0), launcher.Version);
        Assert.Equal(launcher.Version, (await manifests.GetLocalLauncherManifestAsync())!.Version);
        Assert.Equal(launcher.DownloadUri, (await manifests.GetRemoteLauncherManifestAsync()).DownloadUri);
    }

    [Fact]
    public async Task ManifestWithAnotherHashIsRefusedAndBrokenLocalCopiesReadAsNone()
    {
        using var store = new TempFileStore();
        using var server = new LocalServer();
        using var client = new DefaultHttpClient();
        var uri = server.Add("SerenityManifest.json", Support.ManifestJson("1.0", "1.21.1", "21.1.1"));
        // The expected hash is that of a different text. The download is therefore refused with
        // InvalidDataException, and no file is left at the manifest path.
        var manifests = Support.Manifests(store, client, uri, Support.Sha512("something else"));

        await Assert.ThrowsAsync<InvalidDataException>(() => manifests.GetSerenityManifestAsync());
        Assert.False(File.Exists(manifests.GetSerenityManifestPath()));

        Directory.CreateDirectory(store.Get(FolderLocation.Manifests));
        // Unreadable local files read as absent. The manifest reads as null, and a record whose
        // entry has only a name yields an empty mod list.
        File.WriteAllText(manifests.GetSerenityManifestPath(), "{ broken");
        File.WriteAllText(manifests.GetInstalledModsManifestPath(), """{"installedMods":[{"name":"a.jar"}]}""");
        Assert.Null(await manifests.GetLocalSerenityManifestAsync());
        Assert.Empty((await manifests.GetInstalledModsManifestAsync()).Mods);
    }

    [Fact]
    public void ManifestEntriesAreCheckedAndHashesNormalised()
    {
        // "AB-AB-…" is 64 pairs joined by dashes. The entry drops the dashes and lowercases the
        // rest, giving 128 hex characters.
        var upper = string.Join("-", Enumerable.Repeat("AB", 64));
        Assert.Equal(string.Concat(Enumerable.Repeat("ab", 64)), new ModFileEntry("a.jar", FileType.Mod, upper, 1).Sha512Hash);

        // Refused here are a blank name, a hash that is not 128 characters long, and a size of 0.
        Assert.Throws<ArgumentException>(() => new ModFileEntry(" ", FileType.Mod, new string('a', 128), 1));
        Assert.Throws<ArgumentException>(() => new ModFileEntry("a.jar", FileType.Mod, new string('a', 127), 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ModFileEntry("a.jar", FileType.Mod, new string('a', 128), 0));
        // An empty Neoforge version and a null file entry are refused as well.
        Assert.Throws<ArgumentException>(() => new ManifestModel(new Version(1, 0), "1.21.1", "", null!, 0, []));
        Assert.Throws<ArgumentException>(() => new ManifestModel(new Version(1, 0), "1.21.1", "21.1.1", null!, 0, [null!]));
    }
}
