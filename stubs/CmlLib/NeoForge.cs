// Stand-in for CmlLib.Core.Installer.NeoForge: writes the loader's version file, which inherits
// from the game version, and returns its id.
using CmlLib.Core.Installer.NeoForge.Installers;
using CmlLib.Core.Installers;

namespace CmlLib.Core.Installer.NeoForge
{
    public class NeoForgeInstaller
    {
        private readonly MinecraftLauncher _launcher;

        public NeoForgeInstaller(MinecraftLauncher launcher)
        {
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        }

        /// <summary>
        /// Installs neoforge-&lt;version&gt; on top of the game version and returns that id.
        /// </summary>
        public async Task<string> Install(string minecraftVersion, string neoForgeVersion, NeoForgeInstallOptions options)
        {
            options.CancellationToken.ThrowIfCancellationRequested();
            var versionId = "neoforge-" + neoForgeVersion;
            var file = _launcher.MinecraftPath.GetVersionFile(versionId);

            if (File.Exists(file) && options.SkipIfAlreadyInstalled)
                return versionId;

            if (File.Exists(file))
                File.Delete(file);
            // Progress comes as one Queued event, one Done event and a single byte report, whereas
            // the real installer reports each file it fetches.
            options.FileProgress?.Report(new InstallerProgressChangedEventArgs(InstallerEventType.Queued, versionId, 0, 1));

            var bytes = await MinecraftLauncher.WriteVersionFileAsync(file,
                new Dictionary<string, string> { ["id"] = versionId, ["inheritsFrom"] = minecraftVersion },
                options.CancellationToken);

            options.ByteProgress?.Report(new ByteProgress(bytes, bytes));
            options.FileProgress?.Report(new InstallerProgressChangedEventArgs(InstallerEventType.Done, versionId, 1, 1));
            return versionId;
        }
    }
}

namespace CmlLib.Core.Installer.NeoForge.Installers
{
    public class NeoForgeInstallOptions
    {
        public CancellationToken CancellationToken { get; set; }
        public bool SkipIfAlreadyInstalled { get; set; }
        public IProgress<InstallerProgressChangedEventArgs>? FileProgress { get; set; }
        public IProgress<ByteProgress>? ByteProgress { get; set; }
    }
}
