using SerenityCore.Models.Configuration;

namespace SerenityCore.Utilities.Helpers
{
    /// <summary>
    /// Gathers the Default instance of each options type into one tuple.
    /// </summary>
    public static class OptionsHelper
    {
        /// <summary>
        /// Callers deconstruct the tuple by position, so changing the order of its elements changes
        /// which options each caller receives.
        /// </summary>
        public static (LauncherUpdateServiceOptions launcherUpdateServiceOptions,
                       LauncherOptions launcherOptions,
                       GameOptions gameOptions,
                       ManifestServiceOptions manifestServiceOptions,
                       ModrinthConnectionOptions modrinthConnectionOptions,
                       RetryPolicyOptions retryPolicyOptions) GetDefaultOptions()
        {
            LauncherUpdateServiceOptions launcherUpdateServiceOptions =
                LauncherUpdateServiceOptions.Default;

            LauncherOptions launcherOptions =
                LauncherOptions.Default;

            GameOptions gameOptions =
                GameOptions.Default;

            ManifestServiceOptions manifestServiceOptions =
                ManifestServiceOptions.Default;

            ModrinthConnectionOptions modrinthConnectionOptions =
                ModrinthConnectionOptions.Default;

            RetryPolicyOptions retryPolicyOptions =
                RetryPolicyOptions.Default;

            return (
                launcherUpdateServiceOptions,
                launcherOptions,
                gameOptions,
                manifestServiceOptions,
                modrinthConnectionOptions,
                retryPolicyOptions
            );
        }
    }
}
