/*
 * Drives the launch director through LauncherRig, which is built with a game version, a loader
 * version and mod names. EvaluateAsync returns a plan naming the next LaunchState and what needs
 * installing or syncing. InstallOrUpdateAsync walks those steps and reports progress, which the
 * rig collects in Reports, and LaunchAsync starts the game. The tests check the order of the
 * phases and the hand-off to the updater. They also check the launch arguments, the forced
 * reinstall, and how exactly installed versions and mods are compared with the manifest.
 */
using System.IO;
using SerenityCore.Models.Results;
using SerenityCore.States;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

public class DirectorTests
{
    [Fact]
    public async Task EvaluationOfAFreshInstallAsksForEverything()
    {
        using var rig = new LauncherRig("1.21.1", "21.1.1", "a.jar").WithCurrentLauncher();

        var plan = await rig.Director.EvaluateAsync();

        // Signing in comes first: the plan's state is NeedAuthenticating even though all three
        // install flags are set.
        Assert.Equal(LaunchState.NeedAuthenticating, plan.State);
        Assert.True(plan.MinecraftNeedsInstallOrUpdate && plan.NeoforgeNeedsInstallOrUpdate && plan.ModsNeedSync);
        Assert.False(rig.Director.CanRun);
        Assert.True(rig.Director.NeedsUpdating);
        // EvaluateAsync keeps the plan it returns as CurrentPlan, the same object rather than a
        // copy.
        Assert.Same(plan, rig.Director.CurrentPlan);
    }

    [Fact]
    public async Task InstallOrUpdateSignsInInstallsSyncsAndEndsReady()
    {
        using var rig = new LauncherRig("1.21.1", "21.1.1", "a.jar", "b.jar").WithCurrentLauncher();
        // stale.jar is in the mods folder but not among the rig's mods, so the sync deletes it.
        File.WriteAllText(Path.Combine(rig.Store.GetOrCreate(FolderLocation.Mods), "stale.jar"), "old");

        Assert.Equal(InstallOrUpdateResult.Ready, await rig.InstallOrUpdateAsync());

        Assert.True(rig.Director.CanRun);
        Assert.Equal("content of b.jar", File.ReadAllText(rig.ModPath("b.jar")));
        Assert.False(File.Exists(rig.ModPath("stale.jar")));
        Assert.Equal(2, (await rig.Manifests.GetInstalledModsManifestAsync()).Mods.Count);
        var environment = await rig.State.GetCurrentEnvironmentAsync();
        Assert.Equal(("1.21.1", "21.1.1"), (environment.MinecraftVersion, environment.NeoforgedVersion));
        Assert.Equal("neoforge-21.1.1", rig.GameOptions.LaunchVersion);
        // xUnit's Subset takes the superset first, so each listed phase must have been reported at
        // least once; other phases may appear too.
        Assert.Subset(rig.Reports.Select(report => report.Phase).ToHashSet(),
            new HashSet<LaunchState> { LaunchState.Checking, LaunchState.NeedAuthenticating, LaunchState.InstallMinecraft, LaunchState.InstallNeoforge, LaunchState.SyncMods, LaunchState.Ready });

        // Nothing is left to do: a second run only checks.
        rig.Reports.Clear();
        Assert.Equal(InstallOrUpdateResult.Ready, await rig.InstallOrUpdateAsync());
        // With versions and mods already matching, only the two phases Checking and Ready are
        // reported, in that order.
        Assert.Equal([LaunchState.Checking, LaunchState.Ready], rig.Reports.Select(report => report.Phase));
    }

    [Fact]
    public async Task MissingOrOtherLauncherManifestHandsOffToTheUpdater()
    {
        using var rig = new LauncherRig();

        Assert.Equal(InstallOrUpdateResult.UpdaterLaunched, await rig.InstallOrUpdateAsync());
        Assert.True(rig.Director.IsUpdatingLauncher);
        Assert.Equal("-url http://127.0.0.1/launcher.zip", await WaitForFileAsync(rig.UpdaterOutput));
        Assert.False(File.Exists(rig.ModPath("a.jar")));

        // The copy the handoff kept is current now; a copy of another version is not.
        Assert.Equal(LaunchState.NeedAuthenticating, (await rig.Director.EvaluateAsync()).State);
        var local = Path.Combine(rig.Store.Get(FolderLocation.Manifests), "LauncherManifest.json");
        // Changing 1.0.0 to 0.9.0 in the kept copy makes it another version, so evaluation asks
        // for a launcher update again.
        File.WriteAllText(local, File.ReadAllText(local).Replace("\"launcherVersion\":\"1.0.0\"", "\"launcherVersion\":\"0.9.0\""));
        Assert.Equal(LaunchState.LauncherNeedsUpdate, (await rig.Director.EvaluateAsync()).State);
    }

    [Fact]
    public async Task LaunchStartsTheGameWithSessionRamSizeAndServer()
    {
        using var rig = new LauncherRig().WithCurrentLauncher();
        await rig.InstallOrUpdateAsync();
        // Only the maximum changes; the minimum stays at its default of 1024, which the expected
        // -Xms1024m reflects.
        await rig.Settings.SetMaximumRamMbAsync(6144);
        await rig.Settings.SetResolutionAsync(1280, 720);

        var output = new StringWriter();
        var console = Console.Out;
        // The launch arguments are read from standard output, so it is swapped for a writer and
        // restored in finally even if the launch throws.
        Console.SetOut(output);
        try
        {
            await rig.Director.LaunchAsync();
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Matches(@"-Xms1024m -Xmx6144m --username \S+ --uuid \w+ --accessToken \w+ --version neoforge-21\.1\.1 .* --width 1280 --height 720 --server play\.localhost --port 25565", output.ToString());
    }

    [Fact]
    public async Task ForcedReinstallRunsEachStepOnceAndClearsTheFlag()
    {
        using var rig = new LauncherRig("1.21.1", "21.1.1", "a.jar").WithCurrentLauncher();
        await rig.InstallOrUpdateAsync();
        File.WriteAllText(rig.ModPath("a.jar"), "damaged");
        await rig.Settings.SetForceReinstallAsync(true);
        rig.Reports.Clear();

        Assert.Equal(InstallOrUpdateResult.Ready, await rig.InstallOrUpdateAsync());

        Assert.False(rig.LauncherOptions.ForceReinstall);
        Assert.Contains("\"ForceReinstall\": false", File.ReadAllText(Path.Combine(rig.Store.Get(FolderLocation.Config), "Launcher.json")));
        Assert.Equal("content of a.jar", File.ReadAllText(rig.ModPath("a.jar")));
        // Each status message appears once, so forcing does not repeat the Minecraft install or
        // the mod check.
        Assert.Equal(1, rig.Reports.Count(report => report.StatusMessage == "Preparing Minecraft installation..."));
        Assert.Equal(1, rig.Reports.Count(report => report.StatusMessage == "Checking mod files..."));
    }

    [Fact]
    public async Task PlanComparesVersionsAndModsExactly()
    {
        using var rig = new LauncherRig("1.21.1", "21.1.1", "a.jar").WithCurrentLauncher();
        await rig.InstallOrUpdateAsync();
        var record = await rig.Manifests.GetInstalledModsManifestAsync();
        var recordPath = rig.Manifests.GetInstalledModsManifestPath();
        var recordJson = File.ReadAllText(recordPath);

        // Installed "1.21" against a manifest of "1.21.1": out of date; letter case alone is not.
        var versions = Path.Combine(rig.Store.Get(FolderLocation.Game), "versions");
        // Moving the folder and rewriting both version files makes the installed game read as 1.21
        // against the manifest's 1.21.1.
        Directory.Move(Path.Combine(versions, "1.21.1"), Path.Combine(versions, "1.21"));
        File.WriteAllText(Path.Combine(versions, "1.21", "1.21.json"), """{"id":"1.21"}""");
        File.WriteAllText(Path.Combine(versions, "neoforge-21.1.1", "neoforge-21.1.1.json"), """{"id":"NeoForge-21.1.1","inheritsFrom":"1.21"}""");
        Assert.Equal(LaunchState.InstallMinecraft, (await rig.Director.EvaluateAsync()).State);

        File.WriteAllText(Path.Combine(versions, "neoforge-21.1.1", "neoforge-21.1.1.json"), """{"id":"neoforge-21.1.2","inheritsFrom":"1.21.1"}""");
        // With the 1.21 folder gone, the game version comes from the loader's inheritsFrom,
        // 1.21.1, so only the loader id 21.1.2 differs.
        Directory.Delete(Path.Combine(versions, "1.21"), true);
        Assert.Equal(LaunchState.InstallNeoforge, (await rig.Director.EvaluateAsync()).State);

        File.WriteAllText(Path.Combine(versions, "neoforge-21.1.1", "neoforge-21.1.1.json"), """{"id":"neoforge-21.1.1","inheritsFrom":"1.21.1"}""");
        Assert.True((await rig.Director.EvaluateAsync()).CanRun);

        // The installed mods record must list the same names, hashes and sizes.
        var hash = record.Mods[0].Sha512Hash;
        // Four ways the record can differ: a hash of 128 zeros, the length of a SHA-512 in hex; a
        // size with a 1 put in front, so a size of 16 would read 116; another file name; and an
        // empty list. Each must lead to SyncMods.
        foreach (var changed in new[] { recordJson.Replace(hash, new string('0', 128)), recordJson.Replace("\"size\": ", "\"size\": 1"), recordJson.Replace("a.jar", "other.jar"), """{"installedMods":[]}""" })
        {
            File.WriteAllText(recordPath, changed);
            Assert.Equal(LaunchState.SyncMods, (await rig.Director.EvaluateAsync()).State);
        }

        // Upper-casing the hash and the file name still lets the game run, so both are compared
        // without regard to case.
        File.WriteAllText(recordPath, recordJson.Replace(hash, hash.ToUpperInvariant()).Replace("a.jar", "A.JAR"));
        Assert.True((await rig.Director.EvaluateAsync()).CanRun);
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then waits another 100 ms before
    /// reading; if the file never appears, ReadAllText throws.
    /// </summary>
    private static async Task<string> WaitForFileAsync(string path)
    {
        for (var attempt = 0; attempt < 100 && !File.Exists(path); attempt++)
            await Task.Delay(100);
        await Task.Delay(100);
        return File.ReadAllText(path).Trim();
    }
}
