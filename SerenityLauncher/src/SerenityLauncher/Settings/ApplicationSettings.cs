/*
 * Launcher settings holding the installation path, which PreinstalledFileStore assigns and then
 * saves.
 */
namespace SerenityLauncher.Settings
{
    public class ApplicationSettings
    {
        public string InstallationPath { get; set; }
    }
}
