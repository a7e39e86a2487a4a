/*
 * Runs ModService.ProcessModsAsync against the rig's local server. The tests cover syncing the
 * mods folder to the manifest and choosing the right file from a look-up's list. They also cover
 * refusing look-ups that do not describe the file. Each test passes an environment for Linux,
 * Minecraft 1.21.1 and Neoforge 21.1.1, together with an installed-mods record.
 */
using System.IO;
using System.Runtime.InteropServices;
using SerenityCore.Installation;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

public class ModSyncTests
{
    /// <summary>
    /// The record passed last is what the sync compares against, and new() gives an empty record.
    /// </summary>
    private static InstallEnvironment Environment(SerenityCore.Models.Manifests.InstalledModsManifestModel mods)
        => new(OSPlatform.Linux, true, "1.21.1", true, "21.1.1", mods);

    [Fact]
    public async Task ModsAreSyncedVerifiedAndRecorded()
    {
        using var rig = new LauncherRig("1.21.1", "21.1.1", "a.jar", "b.jar");
        var mods = Directory.CreateDirectory(rig.Store.Get(FolderLocation.Mods)).FullName;
        File.WriteAllText(Path.Combine(mods, "stale.jar"), "old");
        // A file with this name stays even though the manifest does not list it, while stale.jar
        // is removed.
        File.WriteAllText(Path.Combine(mods, "framework-neoforge-26.1-0.13.21.jar"), "kept by name");
        var manifest = await rig.Manifests.GetSerenityManifestAsync();

        await rig.Mods.ProcessModsAsync(manifest, Environment(new()));

        Assert.Equal(["a.jar", "b.jar", "framework-neoforge-26.1-0.13.21.jar"], Directory.GetFiles(mods).Select(Path.GetFileName).Order());
        var record = await rig.Manifests.GetInstalledModsManifestAsync();
        // The record lists the manifest's hashes in manifest order.
        Assert.Equal(manifest.Files.Select(file => file.Sha512Hash), record.Mods.Select(mod => mod.Sha512Hash));

        // A second sync against the record downloads nothing.
        var requests = rig.Server.Requests;
        await rig.Mods.ProcessModsAsync(manifest, Environment(record));
        Assert.Equal(requests, rig.Server.Requests);
    }

    [Fact]
    public async Task TheLookedUpFileIsTakenWhenAnotherFileOfItsVersionIsPrimary()
    {
        using var rig = new LauncherRig();
        const string content = "content of x.jar";
        var other = rig.Server.Add("mods/x-sources.jar", "sources");
        // The look-up lists a primary sources jar first and the real file second as non-primary.
        // The sync must take the file whose hash matches the manifest entry, even though another
        // file is marked primary.
        var entry = rig.ServeMod("x.jar", content, $$$"""
            {"files":[{"url":"{{{other}}}","primary":true,"size":7,"hashes":{"sha512":"{{{Support.Sha512("sources")}}}"}},
             {"url":"{{{rig.Server.Url("mods/x.jar")}}}","primary":false,"size":{{{content.Length}}},"hashes":{"sha512":"{{{Support.Sha512(content)}}}"}}]}
            """);
        var json = Support.ManifestJson("1.0", "1.21.1", "21.1.1", "[" + entry + "]");
        // The JSON is parsed into the DTO and mapped to the model directly, without going through
        // ManifestService.
        var manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<SerenityCore.Models.Manifests.DTO.ManifestDto>(json)!;

        await rig.Mods.ProcessModsAsync(SerenityCore.Utilities.Extensions.MappingExtensions.ToModel(manifest), Environment(new()));

        Assert.Equal(content, File.ReadAllText(rig.ModPath("x.jar")));
    }

    /// <summary>
    /// Each look-up is wrong in one way: the hash is not the file's, the size is 999, the file list
    /// is empty, or the url does not parse.
    /// </summary>
    [Theory]
    [InlineData("""{"files":[{"url":"URL","primary":true,"size":SIZE,"hashes":{"sha512":"OTHER"}}]}""")]
    [InlineData("""{"files":[{"url":"URL","primary":true,"size":999,"hashes":{"sha512":"HASH"}}]}""")]
    [InlineData("""{"files":[]}""")]
    [InlineData("""{"files":[{"url":"not a url","primary":true,"size":SIZE,"hashes":{"sha512":"HASH"}}]}""")]
    public async Task LookUpsThatDoNotDescribeTheFileAreRefused(string lookup)
    {
        using var rig = new LauncherRig();
        const string content = "content of x.jar";
        var hash = Support.Sha512(content);
        // Fills in the real url, size and hash, and replaces OTHER with 128 'f' characters.
        var entry = rig.ServeMod("x.jar", content, lookup
            .Replace("URL", rig.Server.Url("mods/x.jar").ToString()).Replace("SIZE", content.Length.ToString())
            .Replace("OTHER", new string('f', 128)).Replace("HASH", hash));
        var json = Support.ManifestJson("1.0", "1.21.1", "21.1.1", "[" + entry + "]");
        var manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<SerenityCore.Models.Manifests.DTO.ManifestDto>(json)!;

        await Assert.ThrowsAsync<InvalidDataException>(() => rig.Mods.ProcessModsAsync(SerenityCore.Utilities.Extensions.MappingExtensions.ToModel(manifest), Environment(new())));
        // After the refusal, neither the mod file nor an installed-mods record has been written.
        Assert.False(File.Exists(rig.ModPath("x.jar")));
        Assert.False(File.Exists(rig.Manifests.GetInstalledModsManifestPath()));
    }
}
