// Stand-in for CmlLib.Core: the game's files come from servers that can't be reached here, so
// installing lays down each version's metadata file, and launching starts the game stand-in
// (game.sh beside this assembly) with the arguments the launch option gives.
using System.Diagnostics;
using System.Text.Json;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    /// <summary>
    /// The folders of one game install.
    /// </summary>
    public class MinecraftPath
    {
        public string BasePath { get; set; } = string.Empty;
        public string Library { get; set; } = string.Empty;
        public string Versions { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string Runtime { get; set; } = string.Empty;
        public string Assets { get; set; } = string.Empty;

        /// <summary>
        /// Gives the full path with the platform's separators.
        /// </summary>
        public static string NormalizePath(string path)
            => Path.GetFullPath(path.Replace('\\', '/'));

        public void CreateDirs()
        {
            foreach (var folder in new[] { BasePath, Library, Versions, Resource, Runtime, Assets })
                Directory.CreateDirectory(folder);
        }

        internal string GetVersionFile(string versionId)
            => Path.Combine(Versions, versionId, versionId + ".json");
    }

    /// <summary>
    /// Transferred bytes of a running install.
    /// </summary>
    public readonly record struct ByteProgress(long ProgressedBytes, long TotalBytes);

    public class MinecraftLauncher
    {
        public MinecraftLauncher(MinecraftPath path)
        {
            MinecraftPath = path ?? throw new ArgumentNullException(nameof(path));
        }

        public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;
        public event EventHandler<ByteProgress>? ByteProgressChanged;

        internal MinecraftPath MinecraftPath { get; }

        /// <summary>
        /// Writes versions/&lt;v&gt;/&lt;v&gt;.json unless it is there already.
        /// </summary>
        public async Task InstallAsync(string versionName, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only one Queued event and one Done event are raised, 0 of 1 and then 1 of 1, whereas
            // the real installer reports each of the many files it downloads.
            FileProgressChanged?.Invoke(this, new InstallerProgressChangedEventArgs(InstallerEventType.Queued, versionName, 0, 1));

            var bytes = await WriteVersionFileAsync(MinecraftPath.GetVersionFile(versionName),
                new Dictionary<string, string> { ["id"] = versionName }, cancellationToken);

            // The byte report gives the version file's length as both done and total, even when
            // the file already existed and nothing was written.
            ByteProgressChanged?.Invoke(this, new ByteProgress(bytes, bytes));
            FileProgressChanged?.Invoke(this, new InstallerProgressChangedEventArgs(InstallerEventType.Done, versionName, 1, 1));
        }

        /// <summary>
        /// Builds, without starting it, the game's process for an installed version.
        /// </summary>
        public Task<Process> CreateProcessAsync(string versionName, MLaunchOption option)
        {
            if (!File.Exists(MinecraftPath.GetVersionFile(versionName)))
                throw new KeyNotFoundException($"Version '{versionName}' is not installed.");

            var session = option.Session ?? throw new ArgumentException("The launch option has no session.", nameof(option));
            var gameScript = Path.Combine(Path.GetDirectoryName(typeof(MinecraftLauncher).Assembly.Location)!, "game.sh");

            var startInfo = new ProcessStartInfo("sh")
            {
                WorkingDirectory = MinecraftPath.BasePath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            foreach (var argument in new[]
                     {
                         gameScript, $"-Xms{option.MinimumRamMb}m", $"-Xmx{option.MaximumRamMb}m",
                         "--username", session.Username ?? "", "--uuid", session.UUID ?? "",
                         "--accessToken", session.AccessToken ?? "", "--version", versionName,
                         "--gameDir", MinecraftPath.BasePath,
                         "--width", option.ScreenWidth.ToString(), "--height", option.ScreenHeight.ToString()
                     })
                startInfo.ArgumentList.Add(argument);

            if (!string.IsNullOrWhiteSpace(option.ServerIp))
            {
                startInfo.ArgumentList.Add("--server");
                startInfo.ArgumentList.Add(option.ServerIp);
                startInfo.ArgumentList.Add("--port");
                startInfo.ArgumentList.Add(option.ServerPort.ToString());
            }

            return Task.FromResult(new Process { StartInfo = startInfo });
        }

        /// <summary>
        /// Keeps a file that is there; returns its length.
        /// </summary>
        internal static async Task<long> WriteVersionFileAsync(string file, Dictionary<string, string> content, CancellationToken cancellationToken)
        {
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, JsonSerializer.Serialize(content), cancellationToken);
            }

            return new FileInfo(file).Length;
        }
    }

    /// <summary>
    /// Runs a game process with its output passed to this console.
    /// </summary>
    public class ProcessWrapper
    {
        private readonly Process _process;

        public ProcessWrapper(Process process)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
        }

        public void StartWithEvents()
        {
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) Console.WriteLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public Task WaitForExitTaskAsync() => _process.WaitForExitAsync();
    }
}

namespace CmlLib.Core.Installers
{
    public enum InstallerEventType
    {
        Queued,
        Done
    }

    public class InstallerProgressChangedEventArgs : EventArgs
    {
        public InstallerProgressChangedEventArgs(InstallerEventType eventType, string? name, int progressedTasks, int totalTasks)
        {
            EventType = eventType;
            Name = name;
            ProgressedTasks = progressedTasks;
            TotalTasks = totalTasks;
        }

        public InstallerEventType EventType { get; }
        public string? Name { get; }
        public int ProgressedTasks { get; }
        public int TotalTasks { get; }
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public CmlLib.Core.Auth.MSession? Session { get; set; }
        public int MinimumRamMb { get; set; }
        public int MaximumRamMb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
        public string? DockName { get; set; }
    }
}
