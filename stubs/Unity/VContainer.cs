// Stand-in for VContainer: registrations are collected as VContainer collects them and the
// resolving is handed on to Microsoft.Extensions.DependencyInjection, one instance per singleton
// for all of its service types.
using System.Reflection;
using Cysharp.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using VContainer.Unity;

namespace VContainer
{
    public enum Lifetime
    {
        Transient,
        Singleton,
        Scoped
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class InjectAttribute : Attribute
    {
    }

    public interface IObjectResolver
    {
        T Resolve<T>();
    }

    public interface IContainerBuilder
    {
        RegistrationBuilder Register<T>(Lifetime lifetime);

        RegistrationBuilder Register(Type type, Lifetime lifetime);

        RegistrationBuilder RegisterInstance<T>(T instance);

        RegistrationBuilder RegisterFactory<T>(Func<IObjectResolver, Func<T>> factoryFactory, Lifetime lifetime);
    }

    public sealed class RegistrationBuilder
    {
        internal RegistrationBuilder(Type implementationType, Lifetime lifetime, object? instance = null)
        {
            ImplementationType = implementationType;
            Lifetime = lifetime;
            Instance = instance;
        }

        internal Type ImplementationType { get; }
        internal Lifetime Lifetime { get; }
        internal object? Instance { get; set; }
        internal Func<IObjectResolver, object>? Factory { get; init; }
        internal bool IsEntryPoint { get; init; }
        internal bool FromHierarchy { get; init; }
        internal List<Type> ServiceTypes { get; } = new();
        internal List<object> Parameters { get; } = new();

        public RegistrationBuilder As<T>() => As(typeof(T));

        public RegistrationBuilder As(Type serviceType)
        {
            ServiceTypes.Add(serviceType);
            return this;
        }

        public RegistrationBuilder AsSelf() => As(ImplementationType);

        public RegistrationBuilder AsImplementedInterfaces()
        {
            ServiceTypes.AddRange(ImplementationType.GetInterfaces());
            return this;
        }

        public RegistrationBuilder WithParameter<T>(T value)
        {
            Parameters.Add(value!);
            return this;
        }
    }

    internal sealed class ContainerBuilder : IContainerBuilder, IObjectResolver
    {
        private readonly List<RegistrationBuilder> _registrations = new();
        private ServiceProvider? _provider;

        public RegistrationBuilder Register<T>(Lifetime lifetime) => Register(typeof(T), lifetime);

        public RegistrationBuilder Register(Type type, Lifetime lifetime) => Add(new RegistrationBuilder(type, lifetime));

        public RegistrationBuilder RegisterInstance<T>(T instance) => Add(new RegistrationBuilder(typeof(T), Lifetime.Singleton, instance));

        public RegistrationBuilder RegisterFactory<T>(Func<IObjectResolver, Func<T>> factoryFactory, Lifetime lifetime)
            => Add(new RegistrationBuilder(typeof(Func<T>), lifetime) { Factory = factoryFactory });

        internal RegistrationBuilder Add(RegistrationBuilder registration)
        {
            _registrations.Add(registration);
            return registration;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        private object Resolve(Type type) => _provider!.GetRequiredService(type);

        /// <summary>
        /// Builds the container, injects the scene's registered components and starts the entry points.
        /// </summary>
        internal ServiceProvider Build(CancellationToken cancellationToken)
        {
            IServiceCollection services = new ServiceCollection();
            services.AddSingleton<IObjectResolver>(this);

            foreach (var registration in _registrations)
            {
                var type = registration.ImplementationType;
                var lifetime = registration.Lifetime == Lifetime.Singleton ? ServiceLifetime.Singleton
                    : registration.Lifetime == Lifetime.Scoped ? ServiceLifetime.Scoped : ServiceLifetime.Transient;

                // With no such component in the scene this stub throws InvalidOperationException;
                // VContainer throws its own VContainerException.
                if (registration.FromHierarchy)
                    registration.Instance = MonoBehaviour.Live.FirstOrDefault(type.IsInstanceOfType)
                        ?? throw new InvalidOperationException($"No {type.Name} is in the scene.");

                if (type.IsGenericTypeDefinition)
                {
                    foreach (var serviceType in registration.ServiceTypes)
                        services.Add(new ServiceDescriptor(serviceType, type, lifetime));
                    continue;
                }

                services.Add(registration.Instance is { } instance ? new ServiceDescriptor(type, instance)
                    : registration.Factory is { } factory ? new ServiceDescriptor(type, _ => factory(this), lifetime)
                    : new ServiceDescriptor(type, provider => ActivatorUtilities.CreateInstance(provider, type, registration.Parameters.ToArray()), lifetime));

                foreach (var serviceType in registration.ServiceTypes.Where(serviceType => serviceType != type))
                    services.Add(new ServiceDescriptor(serviceType, provider => provider.GetRequiredService(type), lifetime));
            }

            _provider = services.BuildServiceProvider();

            foreach (var registration in _registrations.Where(registration => registration.FromHierarchy))
                Inject(registration.Instance!);

            // Entry points are started here, inside Build during Awake, and only IAsyncStartable
            // ones; VContainer instead dispatches StartAsync on the player loop at its startup
            // timing.
            foreach (var registration in _registrations.Where(registration => registration.IsEntryPoint))
                if (Resolve(registration.ImplementationType) is IAsyncStartable startable)
                    startable.StartAsync(cancellationToken).Forget();

            return _provider;
        }

        /// <summary>
        /// Only methods marked [Inject] are called on the scene components; VContainer also fills
        /// [Inject] fields and properties.
        /// </summary>
        private void Inject(object target)
        {
            foreach (var method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(method => method.IsDefined(typeof(InjectAttribute))))
                method.Invoke(target, method.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray());
        }
    }
}

namespace VContainer.Unity
{
    public interface IAsyncStartable
    {
        UniTask StartAsync(CancellationToken cancellation = default);
    }

    /// <summary>
    /// On Awake: configures and builds the container, injects the scene's components and starts the
    /// entry points; on destroy, disposes the container.
    /// </summary>
    public abstract class LifetimeScope : MonoBehaviour
    {
        private ServiceProvider? _container;

        protected virtual void Configure(IContainerBuilder builder)
        {
        }

        protected virtual void Awake()
        {
            PlayerLoop.Capture();
            var builder = new ContainerBuilder();
            Configure(builder);
            _container = builder.Build(this.GetCancellationTokenOnDestroy());
        }

        protected virtual void OnDestroy() => _container?.Dispose();
    }

    public static class ContainerBuilderUnityExtensions
    {
        public static RegistrationBuilder RegisterEntryPoint<T>(this IContainerBuilder builder, Lifetime lifetime)
            => ((ContainerBuilder)builder).Add(new RegistrationBuilder(typeof(T), lifetime) { IsEntryPoint = true }).AsImplementedInterfaces();

        public static RegistrationBuilder RegisterComponentInHierarchy<T>(this IContainerBuilder builder)
            => ((ContainerBuilder)builder).Add(new RegistrationBuilder(typeof(T), Lifetime.Scoped) { FromHierarchy = true });
    }
}
