// Stand-in for Prism (Prism is not served), written from the callers in this project.
// A region is a ContentControl named with RegionManager.RegionName; RequestNavigate shows in it the view
// registered for navigation under a name, reusing a view of that type the region has shown before.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private static readonly Dictionary<string, Region> Regions = new Dictionary<string, Region>();

        private readonly IContainerExtension _container;

        public RegionManager(IContainerExtension container)
        {
            _container = container;
        }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject element, string value)
        {
            element.SetValue(RegionNameProperty, value);
        }

        public void RequestNavigate(string regionName, string source)
        {
            Region region;
            lock (Regions)
            {
                Regions.TryGetValue(regionName ?? string.Empty, out region);
            }
            Type viewType = (_container as ContainerExtension)?.GetNavigationTarget(source);
            if (region == null || viewType == null)
            {
                Debug.WriteLine($"RequestNavigate: no region '{regionName}' or no view registered as '{source}'.");
                return;
            }
            // Unlike Prism's, this context carries no URI, parameters or navigation service.
            var context = new NavigationContext();
            OnHostThread(region, () =>
            {
                // Prism asks both the current view and its DataContext in turn when each
                // implements IConfirmNavigationRequest; this stub asks only the first one found.
                var confirm = Targets(region.Host.Content).OfType<IConfirmNavigationRequest>().FirstOrDefault();
                if (confirm == null)
                {
                    Navigate(region, viewType, context);
                }
                else
                {
                    confirm.ConfirmNavigationRequest(context, ok =>
                    {
                        if (ok)
                        {
                            OnHostThread(region, () => Navigate(region, viewType, context));
                        }
                    });
                }
            });
        }

        private void Navigate(Region region, Type viewType, NavigationContext context)
        {
            object view = region.Views.FirstOrDefault(v => v.GetType() == viewType
                && Targets(v).OfType<INavigationAware>().All(a => a.IsNavigationTarget(context)));
            if (view == null)
            {
                view = _container.Resolve(viewType);
                if (view is FrameworkElement element && element.DataContext == null)
                {
                    ViewModelLocator.AutoWire(element);
                }
                region.Views.Add(view);
            }
            foreach (INavigationAware aware in Targets(region.Host.Content).OfType<INavigationAware>())
            {
                aware.OnNavigatedFrom(context);
            }
            region.Host.Content = view;
            foreach (INavigationAware aware in Targets(view).OfType<INavigationAware>())
            {
                aware.OnNavigatedTo(context);
            }
        }

        /// <summary>The view and, if it has one, its DataContext.</summary>
        private static IEnumerable<object> Targets(object view)
        {
            if (view != null)
            {
                yield return view;
            }
            if (view is FrameworkElement element && element.DataContext != null && element.DataContext != view)
            {
                yield return element.DataContext;
            }
        }

        private static void OnHostThread(Region region, Action action)
        {
            if (region.Host.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                region.Host.Dispatcher.Invoke(action);
            }
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Prism adapts ContentControl, ItemsControl and Selector hosts; this stub registers
            // only a ContentControl and ignores the name on any other element.
            if (d is not ContentControl host || e.NewValue is not string name)
            {
                return;
            }
            lock (Regions)
            {
                // Prism throws when a region name is registered twice; here a later host replaces
                // the earlier one.
                Regions[name] = new Region(host);
            }
        }

        private sealed class Region
        {
            public Region(ContentControl host)
            {
                Host = host;
            }

            public ContentControl Host { get; }

            public List<object> Views { get; } = new List<object>();
        }
    }
}
