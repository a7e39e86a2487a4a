/*
 * Checks that a sign-in survives in the file store until sign-out, and that the settings service
 * validates, saves and reloads its game and launcher options. Each test works in its own
 * TempFileStore, disposed at the end, and the services get null loggers. Persistence is shown by
 * building a second service over the same store and reading back what the first one wrote. Refused
 * input is shown by the options keeping their defaults.
 */
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using SerenityCore.Models.Configuration;
using SerenityCore.Services;
using SerenityCore.Utilities.Enums;

namespace Serenity.Tests;

public class AuthAndSettingsTests
{
    [Fact]
    public async Task SignInKeepsTheAccountUntilSignOut()
    {
        using var store = new TempFileStore();
        var auth = new AuthService(store, NullLogger<AuthService>.Instance);

        // A fresh store holds no account, so the first check is false; AuthenticateAsync then
        // creates one whose session passes CheckIsValid.
        Assert.False(await auth.IsAuthenticatedAsync());
        await auth.AuthenticateAsync();
        var session = await auth.GetSessionAsync();
        Assert.True(session.CheckIsValid());

        // A new service finds the stored account without asking again.
        var later = new AuthService(store, NullLogger<AuthService>.Instance);
        Assert.True(await later.IsAuthenticatedAsync());
        Assert.Equal(session.UUID, (await later.GetSessionAsync()).UUID);

        await later.SignOutAsync();
        // A third, fresh service is used so the check reads the store rather than state held by
        // the service that signed out.
        Assert.False(await new AuthService(store, NullLogger<AuthService>.Instance).IsAuthenticatedAsync());
    }

    [Fact]
    public async Task SettingsAreSavedAndLoadedBack()
    {
        using var store = new TempFileStore();
        var settings = Support.Settings(store);

        // The maximum is raised first: the default maximum is 2048, so a minimum of 4096 set
        // before it would be refused, as the next test shows.
        await settings.SetMaximumRamMbAsync(8192);
        await settings.SetMinimumRamMbAsync(4096);
        await settings.SetResolutionAsync(1280, 720);
        await settings.SetFullscreenAsync(true);
        await settings.UpdateLaunchVersionAsync(" neoforge-21.1.1 ");
        await settings.SetForceReinstallAsync(true);

        var loaded = Support.Settings(store);
        await loaded.LoadAllAsync();

        Assert.True(loaded.LauncherOptions.ForceReinstall);
        Assert.Equal((4096, 8192, 1280, 720, true, "neoforge-21.1.1"),
            (loaded.GameOptions.MinimumRamMb, loaded.GameOptions.MaximumRamMb, loaded.GameOptions.ScreenWidth,
             loaded.GameOptions.ScreenHeight, loaded.GameOptions.Fullscreen, loaded.GameOptions.LaunchVersion));
    }

    [Fact]
    public async Task RamAndSizeOutsideTheirBoundsAreRefused()
    {
        using var store = new TempFileStore();
        var settings = Support.Settings(store);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => settings.SetMinimumRamMbAsync(0));
        // xUnit's ThrowsAsync needs the exact type, so these two throw a plain ArgumentException:
        // 4096 is above the default maximum of 2048 and 512 below the default minimum of 1024,
        // while 0 and -1 fall outside the allowed range itself.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SetMinimumRamMbAsync(4096));
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SetMaximumRamMbAsync(512));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => settings.SetResolutionAsync(800, -1));
        Assert.Equal((1024, 2048, 1080), (settings.GameOptions.MinimumRamMb, settings.GameOptions.MaximumRamMb, settings.GameOptions.ScreenHeight));
        Assert.False(File.Exists(Path.Combine(store.Get(FolderLocation.Config), "Game.json")));
    }

    [Fact]
    public async Task LoadingFallsBackToDefaultsButRefusesBrokenFiles()
    {
        using var store = new TempFileStore();
        var config = store.GetOrCreate(FolderLocation.Config);
        var settings = Support.Settings(store, new LauncherOptions { ForceReinstall = true });
        // Changed in memory only, to show that loading with no file puts the default of 1920 back.
        settings.GameOptions.ScreenWidth = 640;

        // No files: launcher options stay as they are, game options go back to the defaults.
        await settings.LoadAllAsync();
        Assert.True(settings.LauncherOptions.ForceReinstall);
        Assert.Equal(1920, settings.GameOptions.ScreenWidth);

        // Zero or negative numbers take the default of their field.
        File.WriteAllText(Path.Combine(config, "Game.json"), """{"MinimumRamMb":0,"MaximumRamMb":4096,"ScreenWidth":-5,"ScreenHeight":900}""");
        await settings.LoadGameOptionsAsync();
        Assert.Equal((1024, 4096, 1920, 900), (settings.GameOptions.MinimumRamMb, settings.GameOptions.MaximumRamMb, settings.GameOptions.ScreenWidth, settings.GameOptions.ScreenHeight));

        // A minimum of 8192 above a maximum of 4096 is refused as a whole rather than corrected.
        File.WriteAllText(Path.Combine(config, "Game.json"), """{"MinimumRamMb":8192,"MaximumRamMb":4096}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => settings.LoadGameOptionsAsync());
        // A refused file leaves the options as they were, so later saves still go through.
        Assert.Equal((1024, 4096), (settings.GameOptions.MinimumRamMb, settings.GameOptions.MaximumRamMb));
        await settings.SetFullscreenAsync(true);

        File.WriteAllText(Path.Combine(config, "Launcher.json"), "{ not json");
        await Assert.ThrowsAsync<InvalidDataException>(() => settings.LoadLauncherOptionsAsync());
    }
}
