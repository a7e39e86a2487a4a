/*
 * Maps FolderLocation values to fixed directories under a single installation root, and creates
 * those directories on request. The root starts unset. SetBaseDirectoryPath stores it and also
 * writes it into the application manager's settings and starts a save. Get, and every method that
 * builds on it, first calls EnsureInstallationPathIsSet, so they throw InvalidOperationException
 * until a non-blank path has been set. Only GetBaseDirectoryPath skips that check.
 */
using Cysharp.Threading.Tasks;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Utilities.Enums;
using SerenityLauncher.Managers;
using SerenityLauncher.Settings;
using System;
using System.IO;

namespace SerenityLauncher.Stores
{
    public sealed class PreinstalledFileStore : IFileStore
    {
        /// <summary>
        /// Resolved on use, since the application manager needs this store in turn.
        /// </summary>
        private readonly Func<ApplicationManager> _applicationManager;
        /// <summary>
        /// Uses the same blank test as EnsureInstallationPathIsSet, so a whitespace-only path
        /// counts as unset here too.
        /// </summary>
        public bool HasInstallationPath => !string.IsNullOrWhiteSpace(InstallationPath);
        public string InstallationPath { get; private set; }

        public PreinstalledFileStore(Func<ApplicationManager> applicationManager)
        {
            _applicationManager = applicationManager;
        }

        /// <summary>
        /// Rejects a blank path with ArgumentException but does not check that the directory
        /// exists. The save is not awaited, so a failed save is not reported here and the in-memory
        /// path stays set.
        /// </summary>
        public void SetBaseDirectoryPath(string baseDirectoryPath)
        {
            if (string.IsNullOrWhiteSpace(baseDirectoryPath))
            {
                throw new ArgumentException("Base directory path cannot be null, empty, or whitespace.", nameof(baseDirectoryPath));
            }

            InstallationPath = baseDirectoryPath;
            // The delegate is invoked on each line, so the manager is resolved again for each
            // access.
            _applicationManager().ApplicationSettings.InstallationPath = InstallationPath;
            _applicationManager().SaveApplicationSettings().Forget();
        }

        /// <summary>
        /// Resets only the in-memory path; the application settings are not changed here.
        /// </summary>
        public void ClearBaseDirectoryPath()
        {
            InstallationPath = null;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for existing
        /// folders, so the Launcher folder appears as a side effect. The base, Java, Java runtime
        /// and Game folders are not created by this method.
        /// </summary>
        public void CreateDirectories()
        {
            EnsureInstallationPathIsSet();

            Directory.CreateDirectory(Get(FolderLocation.Mods));
            Directory.CreateDirectory(Get(FolderLocation.ResourcePacks));
            Directory.CreateDirectory(Get(FolderLocation.Config));
            Directory.CreateDirectory(Get(FolderLocation.Plugins));
            Directory.CreateDirectory(Get(FolderLocation.Data));
            Directory.CreateDirectory(Get(FolderLocation.Manifests));
            Directory.CreateDirectory(Get(FolderLocation.Downloads));
        }

        /// <summary>
        /// With root "D:\Serenity Craft", Config gives "D:\Serenity Craft\Launcher\Config" and Mods
        /// gives "D:\Serenity Craft\mods". Path.Combine uses the platform's separator, and any enum
        /// value not listed throws ArgumentOutOfRangeException.
        /// </summary>
        public string Get(FolderLocation location)
        {
            EnsureInstallationPathIsSet();

            return location switch
            {
                FolderLocation.BaseDirectory => InstallationPath,
                FolderLocation.Java => Path.Combine(InstallationPath, "Java"),
                FolderLocation.JavaRuntime => Path.Combine(InstallationPath, "Java", "runtime"),
                FolderLocation.Game => Path.Combine(InstallationPath, "Game"),

                FolderLocation.Mods => Path.Combine(InstallationPath, "mods"),
                FolderLocation.ResourcePacks => Path.Combine(InstallationPath, "resourcepacks"),

                FolderLocation.Config => Path.Combine(InstallationPath, "Launcher", "Config"),
                FolderLocation.Downloads => Path.Combine(InstallationPath, "Launcher", "Temp"),
                FolderLocation.Manifests => Path.Combine(InstallationPath, "Launcher", "Manifests"),

                FolderLocation.Plugins => Path.Combine(InstallationPath, "plugins"),

                FolderLocation.Data => Path.Combine(InstallationPath, "Launcher", "Data"),

                _ => throw new ArgumentOutOfRangeException(nameof(location), location, "Unknown folder location.")
            };
        }

        /// <summary>
        /// Resolves the path first, so an unset root throws before anything is created.
        /// </summary>
        public string GetOrCreate(FolderLocation location)
        {
            var path = Get(location);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// For example, Combine(Mods, "a.jar") gives the mods folder plus "a.jar". Path.Combine
        /// drops everything before a segment that is itself an absolute path.
        /// </summary>
        public string Combine(FolderLocation location, params string[] paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException(nameof(paths));
            }

            var basePath = Get(location);

            // With no extra segments the result equals Get(location).
            if (paths.Length == 0)
            {
                return basePath;
            }

            var segments = new string[paths.Length + 1];
            segments[0] = basePath;

            for (int i = 0; i < paths.Length; i++)
            {
                // A blank segment throws even when earlier segments were valid, so no partial path
                // is returned.
                if (string.IsNullOrWhiteSpace(paths[i]))
                {
                    throw new ArgumentException("Path segments cannot be null, empty, or whitespace.", nameof(paths));
                }

                segments[i + 1] = paths[i];
            }

            return Path.Combine(segments);
        }

        /// <summary>
        /// Still throws when no root is set, rather than returning false.
        /// </summary>
        public bool Exists(FolderLocation location)
        {
            return Directory.Exists(Get(location));
        }

        private void EnsureInstallationPathIsSet()
        {
            if (string.IsNullOrWhiteSpace(InstallationPath))
            {
                throw new System.InvalidOperationException("Installation path has not been set yet.");
            }
        }

        /// <summary>
        /// Does no check, so it returns null when the path is unset or has been cleared.
        /// </summary>
        public string GetBaseDirectoryPath()
        {
            return InstallationPath;
        }
    }
}
