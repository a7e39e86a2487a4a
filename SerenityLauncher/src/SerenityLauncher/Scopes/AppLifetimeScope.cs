/*
 * Builds the app's dependency container. Default option objects are registered as instances, core
 * services as singletons, and the logging chain links sink, provider, factory and generic
 * ILogger<T> adapter. ApplicationManager runs as an async entry point when the scope starts, and
 * two scene components receive injection.
 */
using VContainer;
using VContainer.Unity;
using SerenityLauncher.Managers;
using SerenityLauncher.Stores;
using SerenityLauncher.Loggers;
using SerenityLauncher.UI;
using SerenityCore.Services;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using SerenityCore;
using SerenityCore.Utilities.Helpers;
using SerenityCore.Clients;
using SerenityCore.Policies;

namespace SerenityLauncher.Scopes;

public sealed class AppLifetimeScope : LifetimeScope
{
  protected override void Configure(IContainerBuilder builder)
  {
    var config = OptionsHelper.GetDefaultOptions();

    // Each options object is registered by its own type, so any service asking for that type
    // receives these defaults.
    builder.RegisterInstance(config.gameOptions);
    builder.RegisterInstance(config.launcherOptions);
    builder.RegisterInstance(config.launcherUpdateServiceOptions);
    builder.RegisterInstance(config.manifestServiceOptions);
    builder.RegisterInstance(config.modrinthConnectionOptions);
    builder.RegisterInstance(config.retryPolicyOptions);

    // Each service is a single shared instance, resolvable both by its own type and by every
    // interface it implements.
    builder.Register<AuthService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<GameInstallService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<GameLaunchService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<HttpDownloadService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<InstallationStateService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<LauncherUpdateService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<ManifestService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<ModService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<SettingsService>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<LaunchDirector>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<DefaultHttpClient>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    builder.Register<RetryPolicy>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    
    builder.Register<UnityLogSink>(Lifetime.Singleton);
    // Supplies the provider's minimumLevel argument by type, so loggers start filtering at
    // Information.
    builder.Register<UnityLoggerProvider>(Lifetime.Singleton)
        .WithParameter(LogLevel.Information);
    // Registered only as ILoggerFactory, which is what VContainerLogger<T> asks for.
    builder.Register<UnityLoggerFactory>(Lifetime.Singleton)
        .As<Microsoft.Extensions.Logging.ILoggerFactory>();
    
    // An open generic registration, so any ILogger<X> resolves to a VContainerLogger<X> whose
    // category is X's name.
    builder.Register(typeof(VContainerLogger<>), Lifetime.Singleton)
        .As(typeof(Microsoft.Extensions.Logging.ILogger<>));

    // ApplicationManager's installation-path logic applies only when the IFileStore it receives is
    // this type.
    builder.Register<PreinstalledFileStore>(Lifetime.Singleton).AsSelf().AsImplementedInterfaces();
    // The store reaches the application manager through this factory, since the manager needs the
    // store in turn; both share the one ApplicationManager below.
    builder.RegisterFactory<ApplicationManager>(container => container.Resolve<ApplicationManager>, Lifetime.Singleton);

    builder.Register<ModManager>(Lifetime.Singleton).AsSelf();

    // As an entry point, VContainer calls StartAsync when the scope is built; the same instance
    // also answers IApplicationState.
    builder.RegisterEntryPoint<ApplicationManager>(Lifetime.Singleton).AsSelf().As<IApplicationState>();

    // These are existing scene objects, found in the hierarchy and injected rather than created.
    builder.RegisterComponentInHierarchy<ModUpdater>();
    builder.RegisterComponentInHierarchy<UnityLoggerView>();
  }
}
