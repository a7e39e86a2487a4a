// The library's whole flow, wired as a caller wires it: settings are loaded, the install or update
// runs with each progress report printed, and once all is ready the game starts.
// Optional arguments set the game's RAM and size first: <minRamMb> <maxRamMb> <width> <height>.
using Microsoft.Extensions.Logging;
using SerenityCore;
using SerenityCore.Clients;
using SerenityCore.Models.Progress;
using SerenityCore.Models.Results;
using SerenityCore.Policies;
using SerenityCore.Services;
using SerenityCore.Utilities.Helpers;
using SerenityCore.Utilities.Stores;

// All six option objects come from the library's defaults, and each is handed below to the
// services whose constructors take it.
var (launcherUpdateServiceOptions, launcherOptions, gameOptions, manifestServiceOptions, modrinthConnectionOptions, retryPolicyOptions) =
    OptionsHelper.GetDefaultOptions();

// The logger factory and the HTTP client are disposed when the top-level program ends, whether
// through the early return or after the launch.
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
var fileStore = new LocalFileStore();
using var httpClient = new DefaultHttpClient();
// One retry policy and one HTTP client are shared by the download, manifest and mod services. The
// download service has to exist before the manifest and mod services that take it.
var retryPolicy = new RetryPolicy(retryPolicyOptions, loggerFactory.CreateLogger<RetryPolicy>());
var downloadService = new HttpDownloadService(httpClient, retryPolicy, loggerFactory.CreateLogger<HttpDownloadService>());
var manifestService = new ManifestService(downloadService, httpClient, fileStore, manifestServiceOptions, retryPolicy, loggerFactory.CreateLogger<ManifestService>());
// The same settings and auth instances go both to the services built below and to the director
// itself.
var settingsService = new SettingsService(launcherOptions, gameOptions, fileStore, loggerFactory.CreateLogger<SettingsService>());
var authService = new AuthService(fileStore, loggerFactory.CreateLogger<AuthService>());

var director = new LaunchDirector(
    manifestService,
    new LauncherUpdateService(manifestService, launcherUpdateServiceOptions, loggerFactory.CreateLogger<LauncherUpdateService>()),
    new InstallationStateService(fileStore, manifestService, loggerFactory.CreateLogger<InstallationStateService>()),
    new ModService(downloadService, modrinthConnectionOptions, httpClient, fileStore, retryPolicy, loggerFactory.CreateLogger<ModService>()),
    new GameLaunchService(authService, fileStore, gameOptions, loggerFactory.CreateLogger<GameLaunchService>()),
    new GameInstallService(fileStore, settingsService, loggerFactory.CreateLogger<GameInstallService>()),
    settingsService,
    authService,
    launcherOptions,
    loggerFactory.CreateLogger<LaunchDirector>());

// Settings are loaded before the Set calls below, so those calls act on the loaded settings.
await settingsService.LoadAllAsync();

if (args.Length == 4)
{
    // The maximum (args[1]) is set before the minimum (args[0]), although the arguments list the
    // minimum first.
    await settingsService.SetMaximumRamMbAsync(int.Parse(args[1]));
    await settingsService.SetMinimumRamMbAsync(int.Parse(args[0]));
    await settingsService.SetResolutionAsync(int.Parse(args[2]), int.Parse(args[3]));
}

var result = await director.InstallOrUpdateAsync(progress: new ConsoleProgress());

// Any other result goes on to launch the game.
if (result == InstallOrUpdateResult.UpdaterLaunched)
{
    Console.WriteLine("The launcher needs an update: the updater has taken over. Run again once it is done.");
    return;
}

await director.LaunchAsync();
Console.WriteLine("The game has exited.");

/// <summary>
/// Prints each report as it comes, on the reporting thread.
/// </summary>
sealed class ConsoleProgress : IProgress<LauncherProgress>
{
    /// <summary>
    /// A whole percentage such as 100 prints as 100%, and a null one prints nothing, not even the
    /// sign.
    /// </summary>
    public void Report(LauncherProgress value)
        => Console.WriteLine($"[{value.Phase}] {value.StatusMessage} {value.CurrentItemName} {value.PercentComplete:0.#}{(value.PercentComplete is null ? "" : "%")}");
}
