/*
 * Settings for launcher self-update: the folder path of the updater and a flag that forces an
 * update.
 */
using System.IO;

namespace SerenityCore.Models.Configuration;

public sealed class LauncherUpdateServiceOptions
{
    /// <summary>
    /// The default path is Data/Updater under the application's base directory, and forced update
    /// is off.
    /// </summary>
    public static LauncherUpdateServiceOptions Default { get; } = 
        new LauncherUpdateServiceOptions(
            Path.Combine(AppContext.BaseDirectory, "Data", "Updater"), 
            false);

    public LauncherUpdateServiceOptions(string evnonexUpdaterPath, bool forceUpdate)
    {
        EvnonexUpdaterPath = evnonexUpdaterPath;
        ForceUpdate = forceUpdate;
    }

    /// <summary>
    /// Gets or sets the Evnonex Updater path.
    /// </summary>
    public string EvnonexUpdaterPath { get; set; }
    
    public bool ForceUpdate { get; set; }

}
