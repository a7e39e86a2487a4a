/*
 * Checks how ErrorHelper.Map sorts exceptions into LauncherErrorType, and how LaunchPlan picks its
 * state and flags.
 */
using System.IO;
using System.Net.Http;
using SerenityCore.States;
using SerenityCore.Utilities.Enums;
using SerenityCore.Utilities.Helpers;

namespace Serenity.Tests;

public class RulesTests
{
    /// <summary>
    /// FileNotFoundException counts as a network error, and InvalidDataException as a manifest
    /// error. Exception types not listed here fall to Unknown, as NotSupportedException shows.
    /// </summary>
    public static TheoryData<Exception, LauncherErrorType> Errors => new()
    {
        { new TaskCanceledException(), LauncherErrorType.Cancelled },
        { new HttpRequestException(), LauncherErrorType.Network },
        { new FileNotFoundException(), LauncherErrorType.Network },
        { new InvalidDataException(), LauncherErrorType.Manifest },
        { new ArgumentNullException("x"), LauncherErrorType.Configuration },
        { new InvalidOperationException(), LauncherErrorType.Launch },
        { new NotSupportedException(), LauncherErrorType.Unknown }
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void ErrorsAreMappedToTheirKind(Exception exception, LauncherErrorType expected)
    {
        var error = ErrorHelper.Map(exception);
        Assert.Equal(expected, error.Type);
        // The mapped error keeps the same exception object, not a copy.
        Assert.Same(exception, error.Exception);
    }

    /// <summary>
    /// The rows give the order: launcher update, then authentication, then Minecraft, Neoforge and
    /// mods. CanRun holds only when the state is Ready, and NeedsUpdating ignores authentication.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, true, LaunchState.LauncherNeedsUpdate)]
    [InlineData(false, true, true, true, true, LaunchState.NeedAuthenticating)]
    [InlineData(false, true, true, true, false, LaunchState.InstallMinecraft)]
    [InlineData(false, false, true, true, false, LaunchState.InstallNeoforge)]
    [InlineData(false, false, false, true, false, LaunchState.SyncMods)]
    [InlineData(false, false, false, false, false, LaunchState.Ready)]
    public void PlanReportsTheFirstPendingStep(bool launcher, bool minecraft, bool neoforge, bool mods, bool auth, LaunchState expected)
    {
        var plan = new LaunchPlan(launcher, minecraft, neoforge, mods, auth);
        Assert.Equal(expected, plan.State);
        Assert.Equal(expected == LaunchState.Ready, plan.CanRun);
        Assert.Equal(launcher || minecraft || neoforge || mods, plan.NeedsUpdating);
    }
}
