/*
 * Drives the Unity launcher scene against one shared LauncherServer, whose manifest lists a.jar
 * and b.jar. The fixture points the library at that server through environment variables, once for
 * the whole collection. Each test then sets the XDG config and data homes under its own temp home
 * and makes a "Serenity Craft" game folder there. Tests click buttons and feed typed folder paths
 * through Console.In. They call Frame until the log, progress text or files show the expected
 * result, and the temp home is deleted afterwards. The collection runs without parallelism because
 * the tests share process-wide environment variables, Console.In and Unity's persistent data
 * folder.
 */
using System.IO;
using LauncherPlayer;
using UnityEngine;

namespace Serenity.Tests;

/// <summary>
/// One server for the launcher's tests: the library's default options, which point the launcher
/// at it, are read once per process.
/// </summary>
public sealed class LauncherServer : IDisposable
{
    /// <summary>
    /// Serves the mods a.jar and b.jar with contents "content of a.jar" and "content of b.jar". The
    /// tests rely on these names and on the path of a.jar's look-up.
    /// </summary>
    public LauncherRig Rig { get; } = new("1.21.1", "21.1.1", "a.jar", "b.jar");

    public LauncherServer()
    {
        // The library's default options are read once per process, so these values must be set
        // before the first scene is built.
        Environment.SetEnvironmentVariable("SERENITY_MANIFEST_URL", Rig.Server.Url("SerenityManifest.json").ToString());
        Environment.SetEnvironmentVariable("SERENITY_MANIFEST_SHA512", Support.Sha512(Rig.ManifestJson));
        Environment.SetEnvironmentVariable("SERENITY_MODRINTH_API_URL", Rig.Server.Url("v2/").ToString());
    }

    public void Dispose() => Rig.Dispose();
}

/// <summary>
/// DisableParallelization stops these tests from running alongside any other collection, since they
/// change process-wide state.
/// </summary>
[CollectionDefinition("Launcher", DisableParallelization = true)]
public class LauncherCollection : ICollectionFixture<LauncherServer>;

[Collection("Launcher")]
public sealed class LauncherTests : IDisposable
{
    private readonly LauncherServer _server;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh home, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("serenity-launcher-").FullName;

    public LauncherTests(LauncherServer server)
    {
        _server = server;
        // Points the config and data lookups into this test's home.
        // StartUpDetectsAKnownLauncherProfile relies on this to place data/ModrinthApp/profiles
        // there.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, "data"));
        Folder = Directory.CreateDirectory(Path.Combine(_home, "games", "Serenity Craft")).FullName;
    }

    private string Folder { get; }
    /// <summary>
    /// Settings are kept as appsettings.json in Unity's persistent data path, not under the temp
    /// home.
    /// </summary>
    private string Settings => Path.Combine(Application.persistentDataPath, "appsettings.json");
    private string LocalManifest => Path.Combine(Folder, "Launcher", "Manifests", "EvnonexManifest.json");

    /// <summary>
    /// Writes a settings file that holds only InstallationPath. The folder is inserted as it
    /// stands, so it must need no JSON escaping, as paths without backslashes or quotes do.
    /// </summary>
    private void SaveFolder(string folder) => File.WriteAllText(Settings, $$"""{"InstallationPath":"{{folder}}"}""");

    private static void RunUntil(LauncherScene scene, Func<bool> done)
    {
        // Allows at most 3000 frames 10 ms apart, which is about 30 seconds plus frame time,
        // before the final assert fails.
        for (var frame = 0; frame < 3000 && !done(); frame++)
        {
            scene.Frame();
            Thread.Sleep(10);
        }

        Assert.True(done());
    }

    private static void Select(LauncherScene scene, string typedLine)
    {
        // Swaps Console.In for the typed line so that the click reads it. The previous reader is
        // restored even if the click throws.
        var console = Console.In;
        Console.SetIn(new StringReader(typedLine + "\n"));
        try
        {
            scene.SelectButton.onClick.Invoke();
        }
        finally
        {
            Console.SetIn(console);
        }
    }

    private static void Update(LauncherScene scene, string expected)
    {
        scene.UpdateButton.onClick.Invoke();
        // Waits until the progress text equals the expected message exactly, not until it merely
        // contains it.
        RunUntil(scene, () => scene.ProgressText.text == expected);
    }

    [Fact]
    public void StartUpRestoresTheSavedFolderAndFetchesTheManifest()
    {
        SaveFolder(Folder);
        using var scene = new LauncherScene();

        RunUntil(scene, () => scene.LogText.text.Contains("Initial manifest download completed."));
        Assert.Contains("\"minecraftVersion\":\"1.21.1\"", File.ReadAllText(LocalManifest));
    }

    [Fact]
    public void StartUpKeepsACurrentManifestAndRefreshesAnOutdatedOne()
    {
        SaveFolder(Folder);
        Directory.CreateDirectory(Path.GetDirectoryName(LocalManifest)!);
        // This copy keeps serenityVersion 1.0.0 but has a marked minecraftVersion, which shows
        // whether start-up keeps the file or overwrites it.
        File.WriteAllText(LocalManifest, _server.Rig.ManifestJson.Replace("\"1.21.1\"", "\"1.21.1-local\""));

        using (var scene = new LauncherScene())
            RunUntil(scene, () => scene.LogText.text.Contains("Manifest is up to date."));
        Assert.Contains("1.21.1-local", File.ReadAllText(LocalManifest));

        // Lowering the local serenityVersion below the served 1.0.0 makes the next start-up
        // replace the file with the server's copy.
        File.WriteAllText(LocalManifest, File.ReadAllText(LocalManifest).Replace("\"serenityVersion\":\"1.0.0\"", "\"serenityVersion\":\"0.9.0\""));
        using (var scene = new LauncherScene())
            RunUntil(scene, () => scene.LogText.text.Contains("Manifest updated successfully."));
        Assert.DoesNotContain("1.21.1-local", File.ReadAllText(LocalManifest));
    }

    [Fact]
    public void StartUpDetectsAKnownLauncherProfile()
    {
        // Creating this folder under the XDG data home is all start-up needs to find the profile,
        // log it and save it to settings.
        var profile = Directory.CreateDirectory(Path.Combine(_home, "data", "ModrinthApp", "profiles", "Serenity Craft")).FullName;
        using var scene = new LauncherScene();

        RunUntil(scene, () => scene.LogText.text.Contains("Initial manifest download completed."));
        Assert.Contains($"Auto-detected installation path: {profile}", scene.LogText.text);
        RunUntil(scene, () => File.Exists(Settings) && File.ReadAllText(Settings).Contains(profile));
    }

    [Fact]
    public void OnlyASerenityCraftFolderIsTakenAndKept()
    {
        using var scene = new LauncherScene();
        scene.Frame();
        Assert.Equal("No installation path selected.", scene.PathLabel.text);

        // The parent "games" folder is refused with a prompt. A blank line then cancels, and no
        // settings file is written.
        Select(scene, Path.Combine(_home, "games"));
        Assert.Equal("Please select the Serenity Craft installation folder.", scene.ProgressText.text);
        Select(scene, " ");
        Assert.Equal("Folder selection cancelled.", scene.ProgressText.text);
        Assert.False(File.Exists(Settings));

        Select(scene, Folder);
        Assert.Equal($"Path: {Folder}", scene.PathLabel.text);
        RunUntil(scene, () => File.Exists(Settings) && File.ReadAllText(Settings).Contains(Folder));
    }

    [Fact]
    public void UpdateSyncsTheModsIntoTheFolder()
    {
        SaveFolder(Folder);
        // This file is not in the manifest, and the sync removes it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "mods")).FullName, "stale.jar"), "old");
        using var scene = new LauncherScene();
        RunUntil(scene, () => scene.LogText.text.Contains("Initial manifest download completed."));

        Update(scene, "Mods updated successfully.");

        Assert.Equal(["a.jar", "b.jar"], Directory.GetFiles(Path.Combine(Folder, "mods")).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(Folder, "Launcher", "Manifests", "InstalledModsManifest.json")));
        Assert.True(scene.UpdateButton.interactable);
    }

    [Fact]
    public void UpdateIsRefusedWithoutAFolderOrAManifestAndShowsAFailure()
    {
        using (var scene = new LauncherScene())
        {
            // Without a folder the update is refused. Once a folder is chosen in this scene, the
            // update fails with the manifest message.
            Update(scene, "Please choose an installation path first.");
            Select(scene, Folder);
            Update(scene, "There was an error loading the latest manifest. Please restart the application.");
            RunUntil(scene, () => File.Exists(Settings) && File.ReadAllText(Settings).Contains(Folder));
        }

        // Removing a.jar's look-up makes the server answer 404, and the failure text carries the
        // HTTP error message. The finally block puts the look-up back because the whole collection
        // shares the server.
        var lookup = "/v2/version_file/" + Support.Sha512("content of a.jar");
        var body = _server.Rig.Server.Files[lookup];
        _server.Rig.Server.Files.Remove(lookup);
        try
        {
            using var scene = new LauncherScene();
            RunUntil(scene, () => scene.LogText.text.Contains("Initial manifest download completed."));
            Update(scene, "Mod update failed: Response status code does not indicate success: 404 (Not Found).");
        }
        finally
        {
            _server.Rig.Server.Files[lookup] = body;
        }
    }

    [Fact]
    public void LogViewShowsTheLogTrimmedAndSavesItToAFile()
    {
        using var scene = new LauncherScene();
        Assert.Contains("Checking local manifest.", scene.LogText.text);

        // A new line past the limit drops the oldest whole lines from the view.
        LauncherScene.SetField(scene.LogView, "_maxDisplayedCharacters", 200);
        // An empty line cancels the selection and logs one more line, which pushes the view past
        // the 200-character limit.
        Select(scene, "");
        RunUntil(scene, () => scene.LogText.text.Contains("Folder selection was cancelled."));
        Assert.InRange(scene.LogText.text.Length, 1, 200);
        // Whole lines are dropped, so the view still begins with a line's opening bracket.
        Assert.StartsWith("[", scene.LogText.text);

        scene.SaveButton.onClick.Invoke();
        // The saved file holds the full log, including the lines trimmed from view, and ends with
        // the text still shown.
        var saved = File.ReadAllText(Assert.Single(Directory.GetFiles(Application.persistentDataPath, "launcher-log-*.txt")));
        Assert.Contains("Checking local manifest.", saved);
        Assert.EndsWith(scene.LogText.text, saved);
    }

    [Fact]
    public void WindowIsKeptWindowedAtThirtyFramesASecond()
    {
        using var scene = new LauncherScene();
        // Sets full screen before a frame to show that Frame switches back to windowed mode and
        // sets a target of 30 frames a second.
        Screen.fullScreen = true;

        scene.Frame();

        Assert.False(Screen.fullScreen);
        Assert.Equal((FullScreenMode.Windowed, 30), (Screen.fullScreenMode, Application.targetFrameRate));
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);
}
