// Stand-in for Prism (Prism is not served), written from the callers in this project:
// the container interfaces the app and its services use. No WPF types here.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterSingleton<T>();

        /// <summary>Makes TView the target of RequestNavigate(region, name); name defaults to typeof(TView).Name.</summary>
        IContainerRegistry RegisterForNavigation<TView>(string name = null);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        /// <summary>Closes the registrations and builds the container.</summary>
        void FinalizeExtension();
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }

    /// <summary>The application's container, for code that cannot have it injected (the view model locator).</summary>
    public static class ContainerLocator
    {
        private static Func<IContainerExtension> _factory;
        private static IContainerExtension _current;

        public static IContainerProvider Container => Current;

        public static IContainerExtension Current => _current ??= _factory?.Invoke();

        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            _factory = factory;
            _current = null;
        }
    }
}
