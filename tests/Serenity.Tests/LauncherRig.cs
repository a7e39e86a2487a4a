/*
 * Builds the library's services over a TempFileStore and a LocalServer so tests can drive
 * LaunchDirector end to end. The constructor serves one mod file and its look-up per name, then
 * serves a manifest that lists them. It also writes a shell script as the updater, so any
 * self-update leaves its arguments in updater.txt. The manifest service is given the SHA-512 of
 * the served manifest, so that body passes its hash check. Progress from a run is gathered into
 * Reports, and Dispose closes the client, then the server, then the store.
 */
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using SerenityCore;
using SerenityCore.Clients;
using SerenityCore.Models.Configuration;
using SerenityCore.Models.Progress;
using SerenityCore.Services;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

/// <summary>
/// The library joined as examples/CoreExample joins it, over a temp folder and a local server
/// that holds the manifest, the mods and their look-ups.
/// </summary>
public sealed class LauncherRig : IDisposable
{
    public TempFileStore Store { get; } = new();
    public LocalServer Server { get; } = new();
    public DefaultHttpClient Client { get; } = new();
    public LauncherOptions LauncherOptions { get; } = new();
    public GameOptions GameOptions { get; } = new();
    public string ManifestJson { get; }
    public SettingsService Settings { get; }
    public ManifestService Manifests { get; }
    public InstallationStateService State { get; }
    public ModService Mods { get; }
    public LaunchDirector Director { get; }
    public string UpdaterOutput => Path.Combine(Store.Root, "updater.txt");
    /// <summary>
    /// Collect adds to this list under a lock on the list itself, so a reader during a run should
    /// take the same lock.
    /// </summary>
    public List<LauncherProgress> Reports { get; } = new();

    public LauncherRig(string minecraft = "1.21.1", string neoforge = "21.1.1", params string[] modNames)
    {
        // Select is lazy: ServeMod runs for each name only when string.Join enumerates it on the
        // next line, which is still before the manifest is served. With no names the files array
        // is "[]".
        var files = modNames.Select(name => ServeMod(name, $"content of {name}"));
        ManifestJson = Support.ManifestJson("1.0.0", minecraft, neoforge, "[" + string.Join(",", files) + "]");
        var manifestUri = Server.Add("SerenityManifest.json", ManifestJson);

        var updater = Path.Combine(Store.Root, "Updater");
        // The script writes whatever arguments it receives into updater.txt, so a test can read
        // what the launcher passed to it.
        File.WriteAllText(updater, $"#!/bin/sh\necho \"$@\" > '{UpdaterOutput}'\n");
        // Sets the owner's read, write and execute bits. SetUnixFileMode is not supported on
        // Windows, so the rig runs only on Unix-like systems.
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var retry = Support.Retry();
        var downloads = Support.Downloads(Client);
        // The hash given is that of ManifestJson, so the manifest served above passes the download
        // check.
        Manifests = Support.Manifests(Store, Client, manifestUri, Support.Sha512(ManifestJson));
        Settings = new SettingsService(LauncherOptions, GameOptions, Store, NullLogger<SettingsService>.Instance);
        var auth = new AuthService(Store, NullLogger<AuthService>.Instance);
        State = new InstallationStateService(Store, Manifests, NullLogger<InstallationStateService>.Instance);
        // Look-ups go to the server's v2/ path, where ServeMod places each version_file answer.
        Mods = new ModService(downloads, new ModrinthConnectionOptions(Server.Url("v2/").ToString()), Client, Store, retry, NullLogger<ModService>.Instance);

        Director = new LaunchDirector(
            Manifests,
            new LauncherUpdateService(Manifests, new LauncherUpdateServiceOptions(updater, false), NullLogger<LauncherUpdateService>.Instance),
            State,
            Mods,
            new GameLaunchService(auth, Store, GameOptions, NullLogger<GameLaunchService>.Instance),
            new GameInstallService(Store, Settings, NullLogger<GameInstallService>.Instance),
            Settings,
            auth,
            LauncherOptions,
            NullLogger<LaunchDirector>.Instance);
    }

    /// <summary>
    /// Serves a mod file and its look-up; returns its manifest entry.
    /// </summary>
    public string ServeMod(string name, string content, string? lookupJson = null)
    {
        // The hash is of the UTF-8 bytes of content, which are the bytes the server sends, so the
        // manifest entry matches the downloaded file.
        var hash = Support.Sha512(content);
        var url = Server.Add("mods/" + name, content);
        // By default the look-up lists one primary file whose url, size and hash describe the
        // served file. A test can pass its own JSON to serve a look-up that does not. The size is
        // content.Length, which matches the byte count for ASCII text such as the tests use.
        Server.Add("v2/version_file/" + hash, lookupJson ?? $$$"""
            {"files":[{"url":"{{{url}}}","filename":"{{{name}}}","primary":true,"size":{{{content.Length}}},"hashes":{"sha512":"{{{hash}}}"}}]}
            """);
        // For "a.jar" with "content of a.jar" this gives
        // {"name":"a.jar","type":"Mod","sha512Hash":"…","size":16}, ready to join into the
        // manifest's files array.
        return $"{{\"name\":\"{name}\",\"type\":\"Mod\",\"sha512Hash\":\"{hash}\",\"size\":{content.Length}}}";
    }

    /// <summary>
    /// Puts the served launcher manifest in place locally, so no self-update is due.
    /// </summary>
    public LauncherRig WithCurrentLauncher()
    {
        // Writes the same JSON the server holds as the local launcher manifest, so the local and
        // remote launcher versions are equal.
        File.WriteAllText(Path.Combine(Store.GetOrCreate(FolderLocation.Manifests), "LauncherManifest.json"), ManifestJson);
        return this;
    }

    /// <summary>
    /// A run that loops instead of ending is cancelled after a minute.
    /// </summary>
    public Task<SerenityCore.Models.Results.InstallOrUpdateResult> InstallOrUpdateAsync()
        => Director.InstallOrUpdateAsync(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token, new Collect(Reports));

    /// <summary>
    /// Uses Get rather than GetOrCreate, so it only names the path and does not create the mods
    /// folder.
    /// </summary>
    public string ModPath(string name) => Path.Combine(Store.Get(FolderLocation.Mods), name);

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
        Store.Dispose();
    }

    /// <summary>
    /// The lock makes concurrent Report calls add one at a time.
    /// </summary>
    private sealed class Collect(List<LauncherProgress> reports) : IProgress<LauncherProgress>
    {
        public void Report(LauncherProgress value)
        {
            lock (reports) reports.Add(value);
        }
    }
}
