/*
 * Immutable snapshot of five flags describing what must happen before the game can start, reduced
 * to one LaunchState by a fixed priority order.
 */
using SerenityCore.Utilities.Enums;

namespace SerenityCore.States
{
    public sealed class LaunchPlan
    {
        #region Properties

        public bool LauncherNeedsUpdate { get; }

        public bool MinecraftNeedsInstallOrUpdate { get; }

        public bool NeoforgeNeedsInstallOrUpdate { get; }

        public bool ModsNeedSync { get; }

        public bool NeedAuthenticating { get; }

        /// <summary>
        /// Computed on every access from the flags rather than stored, so it always agrees with
        /// them.
        /// </summary>
        public LaunchState State => ComputeState();

        /// <summary>
        /// True only when all five flags are false, since any set flag makes ComputeState return a
        /// non-Ready state.
        /// </summary>
        public bool CanRun => State == LaunchState.Ready;

        public bool NeedsUpdating =>
            LauncherNeedsUpdate ||
            MinecraftNeedsInstallOrUpdate ||
            NeoforgeNeedsInstallOrUpdate ||
            ModsNeedSync;

        /// <summary>
        /// Unlike NeedsUpdating, this also counts authentication.
        /// </summary>
        public bool NeedsAttention => NeedsUpdating || NeedAuthenticating;

        #endregion

        #region Constructors

        public LaunchPlan(
            bool launcherNeedsUpdate,
            bool minecraftNeedsInstallOrUpdate,
            bool neoforgeNeedsInstallOrUpdate,
            bool modsNeedSync,
            bool needAuthenticating)
        {
            LauncherNeedsUpdate = launcherNeedsUpdate;
            MinecraftNeedsInstallOrUpdate = minecraftNeedsInstallOrUpdate;
            NeoforgeNeedsInstallOrUpdate = neoforgeNeedsInstallOrUpdate;
            ModsNeedSync = modsNeedSync;
            NeedAuthenticating = needAuthenticating;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Priority runs launcher update, authentication, Minecraft, NeoForge, mods. For example,
        /// with needAuthenticating and modsNeedSync both true, the state is NeedAuthenticating, and
        /// mod sync surfaces only after authentication is cleared.
        /// </summary>
        private LaunchState ComputeState()
        {
            if (LauncherNeedsUpdate)
                return LaunchState.LauncherNeedsUpdate;

            if (NeedAuthenticating)
                return LaunchState.NeedAuthenticating;

            if (MinecraftNeedsInstallOrUpdate)
                return LaunchState.InstallMinecraft;

            if (NeoforgeNeedsInstallOrUpdate)
                return LaunchState.InstallNeoforge;

            if (ModsNeedSync)
                return LaunchState.SyncMods;

            return LaunchState.Ready;
        }

        /// <summary>
        /// All flags false, so State is Ready and CanRun is true.
        /// </summary>
        public static LaunchPlan EmptyReady()
        {
            return new LaunchPlan(
                launcherNeedsUpdate: false,
                minecraftNeedsInstallOrUpdate: false,
                neoforgeNeedsInstallOrUpdate: false,
                modsNeedSync: false,
                needAuthenticating: false);
        }

        #endregion
    }
}
