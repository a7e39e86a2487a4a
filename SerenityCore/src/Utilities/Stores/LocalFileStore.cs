using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Utilities.Enums;
using System;
using System.Collections.Generic;
using System.IO;

namespace SerenityCore.Utilities.Stores
{
    /// <summary>
    /// Maps each FolderLocation to a fixed directory under the application's base directory and
    /// keeps those directories present on disk. All paths are computed once in static fields. The
    /// constructor creates every folder up front, Get resolves a location through the lookup table,
    /// GetOrCreate also recreates a folder removed later, and Combine appends validated path
    /// segments to a resolved folder.
    /// </summary>
    public sealed class LocalFileStore : IFileStore
    {
        #region Fields

        /// <summary>
        /// AppContext.BaseDirectory is the folder the running application was loaded from, so every
        /// folder below lives beside the application.
        /// </summary>
        private static readonly string BaseDirectoryPath = AppContext.BaseDirectory;
        private static readonly string JavaDirectoryPath = Path.Combine(BaseDirectoryPath, "Java");
        private static readonly string JavaRuntimeDirectoryPath = Path.Combine(JavaDirectoryPath, "runtime");
        private static readonly string GameDirectoryPath = Path.Combine(BaseDirectoryPath, "Game");
        /// <summary>
        /// Mods, resource packs and plugins sit inside the Game folder, while the Downloads
        /// location uses a folder named "Temp".
        /// </summary>
        private static readonly string ModsDirectoryPath = Path.Combine(GameDirectoryPath, "mods");
        private static readonly string ResourcePacksDirectoryPath = Path.Combine(GameDirectoryPath, "resourcepacks");
        private static readonly string ConfigDirectoryPath = Path.Combine(BaseDirectoryPath, "Config");
        private static readonly string DownloadsDirectoryPath = Path.Combine(BaseDirectoryPath, "Temp");
        private static readonly string ManifestsDirectoryPath = Path.Combine(BaseDirectoryPath, "Manifests");
        private static readonly string PluginsDirectoryPath = Path.Combine(GameDirectoryPath, "plugins");
        private static readonly string DataDirectoryPath = Path.Combine(BaseDirectoryPath, "Data");

        /// <summary>
        /// Only locations listed here resolve; any other FolderLocation value makes Get throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static readonly IReadOnlyDictionary<FolderLocation, string> Folders = new Dictionary<FolderLocation, string>
        {
            [FolderLocation.BaseDirectory] = BaseDirectoryPath,
            [FolderLocation.Java] = JavaDirectoryPath,
            [FolderLocation.JavaRuntime] = JavaRuntimeDirectoryPath,
            [FolderLocation.Game] = GameDirectoryPath,
            [FolderLocation.Mods] = ModsDirectoryPath,
            [FolderLocation.ResourcePacks] = ResourcePacksDirectoryPath,
            [FolderLocation.Config] = ConfigDirectoryPath,
            [FolderLocation.Downloads] = DownloadsDirectoryPath,
            [FolderLocation.Manifests] = ManifestsDirectoryPath,
            [FolderLocation.Plugins] = PluginsDirectoryPath,
            [FolderLocation.Data] = DataDirectoryPath
        };

        #endregion

        #region Constructor

        public LocalFileStore()
        {
            // After construction, every mapped folder exists.
            CreateDirectories();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that already exists and creates
        /// missing parents, so repeated calls are harmless.
        /// </summary>
        public void CreateDirectories()
        {
            Directory.CreateDirectory(BaseDirectoryPath);
            Directory.CreateDirectory(JavaDirectoryPath);
            Directory.CreateDirectory(JavaRuntimeDirectoryPath);
            Directory.CreateDirectory(GameDirectoryPath);
            Directory.CreateDirectory(ModsDirectoryPath);
            Directory.CreateDirectory(ResourcePacksDirectoryPath);
            Directory.CreateDirectory(ConfigDirectoryPath);
            Directory.CreateDirectory(DownloadsDirectoryPath);
            Directory.CreateDirectory(ManifestsDirectoryPath);
            Directory.CreateDirectory(PluginsDirectoryPath);
            Directory.CreateDirectory(DataDirectoryPath);
        }

        public string Get(FolderLocation location)
        {
            if (!Folders.TryGetValue(location, out string? folderPath))
            {
                throw new ArgumentOutOfRangeException(nameof(location), location, "Unknown folder location.");
            }

            return folderPath;
        }

        /// <summary>
        /// Recreates the folder if it was deleted after construction, so callers can write into the
        /// returned path immediately.
        /// </summary>
        public string GetOrCreate(FolderLocation location)
        {
            string folderPath = Get(location);
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        /// <summary>
        /// For example, Combine(FolderLocation.Mods, "a.jar") returns the base directory joined
        /// with Game, mods and a.jar. With no segments it returns the folder itself. As with
        /// Path.Combine, a rooted segment replaces everything before it.
        /// </summary>
        public string Combine(FolderLocation location, params string[] paths)
        {
            if (paths is null)
            {
                throw new ArgumentNullException(nameof(paths));
            }

            string basePath = Get(location);

            if (paths.Length == 0)
            {
                return basePath;
            }

            // One slot longer than paths so the resolved folder can be the first segment.
            string[] segments = new string[paths.Length + 1];
            segments[0] = basePath;

            for (int index = 0; index < paths.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(paths[index]))
                {
                    // The whole call is rejected even if earlier segments were valid.
                    throw new ArgumentException("Path segments cannot be null, empty, or whitespace.", nameof(paths));
                }

                segments[index + 1] = paths[index];
            }

            return Path.Combine(segments);
        }

        /// <summary>
        /// Only checks the folder and creates nothing; an unknown location still throws from Get.
        /// </summary>
        public bool Exists(FolderLocation location)
        {
            return Directory.Exists(Get(location));
        }

        #endregion
    }
}
