// Stand-in for Prism (Prism is not served), written from the callers in this project.
// AutoWireViewModel="True" sets a view's DataContext to its view model, found by name:
// ...Views.XxxView -> ...ViewModels.XxxViewModel, ...Views.Xxx -> ...ViewModels.XxxViewModel (same assembly).
using System;
using System.ComponentModel;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject element)
        {
            return (bool?)element.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject element, bool? value)
        {
            element.SetValue(AutoWireViewModelProperty, value);
        }

        /// <summary>Sets the view's DataContext to a view model made by the container; does nothing if none is found.</summary>
        public static void AutoWire(FrameworkElement view)
        {
            Type viewModelType = GetViewModelType(view.GetType());
            if (viewModelType == null)
            {
                return;
            }
            IContainerProvider container = ContainerLocator.Container;
            view.DataContext = container != null ? container.Resolve(viewModelType) : Activator.CreateInstance(viewModelType);
        }

        internal static Type GetViewModelType(Type viewType)
        {
            string name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            name += name.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(name);
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement view && e.NewValue is true && !DesignerProperties.GetIsInDesignMode(view))
            {
                AutoWire(view);
            }
        }
    }
}
