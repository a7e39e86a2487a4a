/*
 * Holds the test doubles and builders the other test files share. TempFileStore maps each
 * FolderLocation to a folder under a new temp root, and LocalServer answers HTTP requests from an
 * in-memory table of paths. Support hashes text, builds manifest JSON, and wires ManifestService
 * and its download stack with fast retries. TempFileStore and LocalServer release their folder or
 * listener in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Clients;
using SerenityCore.Models.Configuration;
using SerenityCore.Policies;
using SerenityCore.Services;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

/// <summary>
/// The library's folders under a new temp folder, laid out as LocalFileStore lays them out.
/// </summary>
public sealed class TempFileStore : IFileStore, IDisposable
{
    /// <summary>
    /// A new root is created for each instance, and Dispose deletes the whole tree.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("serenity-tests-").FullName;

    /// <summary>
    /// Any location not listed maps to the Data folder.
    /// </summary>
    public string Get(FolderLocation location) => location switch
    {
        FolderLocation.BaseDirectory => Root,
        FolderLocation.Java => Path.Combine(Root, "Java"),
        FolderLocation.JavaRuntime => Path.Combine(Root, "Java", "runtime"),
        FolderLocation.Game => Path.Combine(Root, "Game"),
        FolderLocation.Mods => Path.Combine(Root, "Game", "mods"),
        FolderLocation.ResourcePacks => Path.Combine(Root, "Game", "resourcepacks"),
        FolderLocation.Config => Path.Combine(Root, "Config"),
        FolderLocation.Downloads => Path.Combine(Root, "Temp"),
        FolderLocation.Manifests => Path.Combine(Root, "Manifests"),
        FolderLocation.Plugins => Path.Combine(Root, "Game", "plugins"),
        _ => Path.Combine(Root, "Data")
    };

    /// <summary>
    /// CreateDirectory also makes missing parents and succeeds when the folder already exists.
    /// </summary>
    public string GetOrCreate(FolderLocation location) => Directory.CreateDirectory(Get(location)).FullName;

    public string Combine(FolderLocation location, params string[] paths) => Path.Combine([Get(location), .. paths]);

    public bool Exists(FolderLocation location) => Directory.Exists(Get(location));

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>
/// Serves fixed bodies by path on 127.0.0.1 and counts the requests; unknown paths get 404.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are absolute paths with a leading slash, such as "/mods/a.jar", and are matched against
    /// each request's AbsolutePath. Tests may change entries while the server runs.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();
    /// <summary>
    /// A public field, so that Interlocked can increment it by reference.
    /// </summary>
    public int Requests;

    public LocalServer()
    {
        // Binding port 0 makes the OS pick a free port. The probe is then stopped so that
        // HttpListener can use the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        // The serve loop runs on the thread pool until the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    public Uri Url(string path) => new(BaseUri, path);

    public Uri Add(string path, string body) => Add(path, Encoding.UTF8.GetBytes(body));

    public Uri Add(string path, byte[] body)
    {
        // A later Add on the same path replaces the earlier body.
        Files["/" + path] = body;
        return Url(path);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning here ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            Interlocked.Increment(ref Requests);
            // Query strings play no part, because only the path selects the body.
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing sends the response, which has an empty body for a 404.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public static class Support
{
    /// <summary>
    /// Gives 128 lowercase hex characters, the form that ModFileEntry normalises hashes to.
    /// </summary>
    public static string Sha512(byte[] data) => Convert.ToHexStringLower(SHA512.HashData(data));

    public static string Sha512(string text) => Sha512(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Delays of 1 ms keep failure paths fast, and two attempts are made by default.
    /// </summary>
    public static RetryPolicy Retry(int attempts = 2)
        => new(new RetryPolicyOptions { MaxAttempts = attempts, BaseDelayMilliseconds = 1, MaxDelayMilliseconds = 1 },
            NullLogger<RetryPolicy>.Instance);

    public static HttpDownloadService Downloads(DefaultHttpClient client)
        => new(client, Retry(), NullLogger<HttpDownloadService>.Instance);

    /// <summary>
    /// The same URI and hash are used for both the Serenity manifest and the launcher manifest.
    /// </summary>
    public static ManifestService Manifests(IFileStore store, DefaultHttpClient client, Uri manifestUri, string hash)
        => new(Downloads(client), client, store, new ManifestServiceOptions(manifestUri, manifestUri, hash, hash),
            Retry(), NullLogger<ManifestService>.Instance);

    /// <summary>
    /// Defaults to new options when none are given.
    /// </summary>
    public static SettingsService Settings(IFileStore store, LauncherOptions? launcherOptions = null)
        => new(launcherOptions ?? new LauncherOptions(), new GameOptions(), store, NullLogger<SettingsService>.Instance);

    /// <summary>
    /// A manifest with both DTOs' keys, as the server holds it.
    /// </summary>
    public static string ManifestJson(string serenityVersion, string minecraft, string neoforge, string filesJson = "[]", string launcherVersion = "1.0.0")
        => $$"""
           {"serenityVersion":"{{serenityVersion}}","minecraftVersion":"{{minecraft}}","neoforgedVersion":"{{neoforge}}",
            "serverUrl":"http://play.localhost/","serverPort":25565,"files":{{filesJson}},
            "launcherVersion":"{{launcherVersion}}","sha512Hash":"{{new string('a', 128)}}","downloadUrl":"http://127.0.0.1/launcher.zip"}
           """;
}
