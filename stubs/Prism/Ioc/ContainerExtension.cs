// Stand-in for Prism's DryIoc container (Prism is not served), written from the callers in this project.
// Registrations go to Microsoft.Extensions.DependencyInjection; unregistered concrete classes are built
// with constructor injection, their own dependencies resolved the same way. IRegionManager is one RegionManager.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Prism.Regions;

namespace Prism.Ioc
{
    public sealed class ContainerExtension : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private readonly Dictionary<string, Type> _navigationTargets = new Dictionary<string, Type>();
        private readonly object _buildLock = new object();
        private ServiceProvider _provider;
        private Resolver _resolver;

        [ThreadStatic]
        private static HashSet<Type> _creating;

        public ContainerExtension()
        {
            _services.AddSingleton<IContainerProvider>(this);
            _services.AddSingleton<IContainerRegistry>(this);
            _services.AddSingleton<IContainerExtension>(this);
            _services.AddSingleton<IRegionManager>(_ => new RegionManager(this));
        }

        public IContainerRegistry RegisterSingleton<T>()
        {
            return Add(ServiceDescriptor.Singleton(typeof(T), _ => Create(typeof(T))));
        }

        public IContainerRegistry RegisterForNavigation<TView>(string name = null)
        {
            lock (_navigationTargets)
            {
                _navigationTargets[name ?? typeof(TView).Name] = typeof(TView);
            }
            return this;
        }

        public void FinalizeExtension()
        {
            lock (_buildLock)
            {
                if (_provider == null)
                {
                    _provider = _services.BuildServiceProvider();
                    _resolver = new Resolver(this, _provider);
                }
            }
        }

        public object Resolve(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            FinalizeExtension();
            object service = _resolver.GetService(type);
            // Prism throws ContainerResolutionException when a type cannot be resolved; this stub
            // throws InvalidOperationException instead.
            return service ?? throw new InvalidOperationException($"{type.FullName} is not registered and cannot be created.");
        }

        /// <summary>The view type registered for navigation under this name, or null.</summary>
        internal Type GetNavigationTarget(string name)
        {
            lock (_navigationTargets)
            {
                return name != null && _navigationTargets.TryGetValue(name, out Type type) ? type : null;
            }
        }

        private IContainerRegistry Add(ServiceDescriptor descriptor)
        {
            lock (_buildLock)
            {
                // Unlike Prism's DryIoc container, which accepts registrations after the first
                // resolve, this stub throws once the provider has been built.
                if (_provider != null)
                {
                    throw new InvalidOperationException("The container is already built; register types in RegisterTypes.");
                }
                _services.Add(descriptor);
            }
            return this;
        }

        private object Create(Type type)
        {
            FinalizeExtension();
            _creating ??= new HashSet<Type>();
            if (!_creating.Add(type))
            {
                throw new InvalidOperationException($"{type.FullName} depends on itself through its constructor.");
            }
            try
            {
                return ActivatorUtilities.CreateInstance(_resolver, type);
            }
            finally
            {
                _creating.Remove(type);
            }
        }

        private static bool CanCreate(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.IsArray && !type.ContainsGenericParameters
                && type != typeof(string) && type != typeof(object) && !typeof(Delegate).IsAssignableFrom(type)
                && type.GetConstructors().Length > 0;
        }

        /// <summary>What ActivatorUtilities sees: the built provider, falling back to creating concrete classes.</summary>
        private sealed class Resolver : IServiceProvider, IServiceProviderIsService
        {
            private readonly ContainerExtension _owner;
            private readonly ServiceProvider _provider;
            private readonly IServiceProviderIsService _isService;

            public Resolver(ContainerExtension owner, ServiceProvider provider)
            {
                _owner = owner;
                _provider = provider;
                _isService = provider.GetRequiredService<IServiceProviderIsService>();
            }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IServiceProviderIsService))
                {
                    return this;
                }
                return _provider.GetService(serviceType) ?? (CanCreate(serviceType) ? _owner.Create(serviceType) : null);
            }

            public bool IsService(Type serviceType)
            {
                return _isService.IsService(serviceType) || CanCreate(serviceType);
            }
        }
    }
}
