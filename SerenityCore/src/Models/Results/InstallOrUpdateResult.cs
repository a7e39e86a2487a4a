/*
 * Gives two results: ready, or an updater has been launched instead.
 */
namespace SerenityCore.Models.Results;

public enum InstallOrUpdateResult
{
    Ready,
    UpdaterLaunched
}
