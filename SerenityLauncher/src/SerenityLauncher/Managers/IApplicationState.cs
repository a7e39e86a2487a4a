/*
 * Read-only view of the manifest state, implemented by ApplicationManager.
 */
using SerenityCore.Models.Manifests;

namespace SerenityLauncher.Managers;

public interface IApplicationState
{
  bool ManifestUpdated { get; }

  ManifestModel? Model { get; }
}
