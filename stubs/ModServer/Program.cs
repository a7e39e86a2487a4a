// Stand-in for the manifest host and the Modrinth API, on 127.0.0.1.
// Usage: ModServer <folder> [port]. GET /<path> returns that file of the folder;
// GET /v2/version_file/<sha512> describes the folder's file with that SHA-512, as the Modrinth
// API does, or answers 404.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: ModServer <folder> [port]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var baseAddress = $"http://127.0.0.1:{(args.Length > 1 ? int.Parse(args[1]) : 5080)}/";
using var listener = new HttpListener();
listener.Prefixes.Add(baseAddress);
listener.Start();
Console.WriteLine($"Serving {folder} at {baseAddress}");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
    byte[]? body = null;

    if (path.StartsWith("v2/version_file/", StringComparison.Ordinal))
    {
        // The algorithm query is ignored and every hash is taken as SHA-512, whereas Modrinth
        // defaults to SHA-1 unless algorithm=sha512 is given. The reply also holds only a files
        // list, not Modrinth's full version object.
        var hash = path["v2/version_file/".Length..].ToLowerInvariant();
        var match = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .FirstOrDefault(file => Convert.ToHexStringLower(SHA512.HashData(File.ReadAllBytes(file))) == hash);

        if (match is not null)
        {
            var relative = Path.GetRelativePath(folder, match).Replace('\\', '/');
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                files = new[]
                {
                    new
                    {
                        url = baseAddress + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)),
                        filename = Path.GetFileName(match),
                        primary = true,
                        size = new FileInfo(match).Length,
                        hashes = new { sha512 = hash }
                    }
                }
            });
            context.Response.ContentType = "application/json";
        }
    }
    else
    {
        var file = Path.GetFullPath(Path.Combine(folder, path));
        if (file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file))
            body = File.ReadAllBytes(file);
    }

    Console.WriteLine($"GET /{path} {(body is null ? 404 : 200)}");
    if (body is null)
        context.Response.StatusCode = 404;
    else
        await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
