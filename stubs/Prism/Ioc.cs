// Stand-in for Prism (Prism.Ioc): container registry and provider as the app calls them, backed by Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Unity;
using Unity.Lifetime;
using Unity.Resolution;

namespace Prism.Ioc
{
    /// <summary>
    /// Registers types, factories and instances in a Unity container and resolves them. The
    /// registry has no named registrations, IsRegistered or RegisterMany as Prism's has.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factory);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factory);

        IContainerRegistry RegisterForNavigation(Type view, Type viewModel, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        /// <summary>
        /// Not a Prism member: page types registered for navigation sit in a private dictionary
        /// here, not in the container. An unknown name gives null, and a name registered twice
        /// keeps the last type.
        /// </summary>
        Type GetNavigationType(string name);
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
            registry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry Register<T>(this IContainerRegistry registry) =>
            registry.Register(typeof(T), typeof(T));

        public static IContainerRegistry Register<T>(this IContainerRegistry registry, Func<IContainerProvider, T> factory) =>
            registry.Register(typeof(T), c => factory(c));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
            registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry) =>
            registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, T> factory) =>
            registry.RegisterSingleton(typeof(T), c => factory(c));

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance) =>
            registry.RegisterInstance(typeof(T), instance);

        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
            where TView : Xamarin.Forms.Page =>
            registry.RegisterForNavigation(typeof(TView), null, name);

        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
            where TView : Xamarin.Forms.Page =>
            registry.RegisterForNavigation(typeof(TView), typeof(TViewModel), name);
    }
}

namespace Prism.Unity
{
    using Prism.Ioc;

    public class UnityContainerExtension : IContainerExtension
    {
        private readonly Dictionary<string, Type> _pages = new Dictionary<string, Type>();

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
        }

        public IUnityContainer Instance { get; }

        public object Resolve(Type type) => Instance.Resolve(type, null);

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters) =>
            Instance.Resolve(type, null, parameters.Select(p => (ResolverOverride)new DependencyOverride(p.Type, p.Instance)).ToArray());

        public IContainerRegistry Register(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, null);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.RegisterType(from, to, null, new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factory)
        {
            Instance.RegisterFactory(type, null, (c, t, n) => factory(this), null);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factory)
        {
            Instance.RegisterFactory(type, null, (c, t, n) => factory(this), new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterForNavigation(Type view, Type viewModel, string name)
        {
            _pages[string.IsNullOrEmpty(name) ? view.Name : name] = view;
            if (viewModel != null)
            {
                ViewModelLocationProvider.Register(view, viewModel);
            }
            return this;
        }

        public Type GetNavigationType(string name) => _pages.TryGetValue(name, out var type) ? type : null;
    }
}
