using SerenityCore.Models.Configuration;

namespace SerenityCore.Utilities.Helpers
{
    /// <summary>
    /// Gathers the Default instance of each of six option types into one named tuple so callers can
    /// deconstruct them in a single call.
    /// </summary>
    public static class OptionsHelper
    {
        public static (LauncherUpdateServiceOptions launcherUpdateServiceOptions,
                       LauncherOptions launcherOptions,
                       GameOptions gameOptions,
                       ManifestServiceOptions manifestServiceOptions,
                       ModrinthConnectionOptions modrinthConnectionOptions,
                       RetryPolicyOptions retryPolicyOptions) GetDefaultOptions()
        {
            return (
                LauncherUpdateServiceOptions.Default,
                LauncherOptions.Default,
                GameOptions.Default,
                ManifestServiceOptions.Default,
                ModrinthConnectionOptions.Default,
                RetryPolicyOptions.Default
            );
        }
    }
}
