// Stand-in for Prism (Prism is not served), written from the callers in this project (App.xaml / App.xaml.cs).
// OnStartup: container, RegisterTypes, build, ConfigureModuleCatalog, CreateShell, OnInitialized (shows the shell).
using System.Windows;
using Prism.Ioc;
using Prism.Modularity;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        protected IContainerProvider Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            IContainerExtension container = CreateContainerExtension();
            ContainerLocator.SetContainerExtension(() => container);
            Container = container;

            var moduleCatalog = new ModuleCatalog();
            RegisterTypes(container);
            container.FinalizeExtension();
            // Unlike Prism, which then initializes this catalog's modules, this stub drops the
            // catalog after this call, so no module is loaded.
            ConfigureModuleCatalog(moduleCatalog);

            Window shell = CreateShell();
            if (shell != null)
            {
                MainWindow = shell;
            }
            OnInitialized();
        }

        protected virtual IContainerExtension CreateContainerExtension()
        {
            return new ContainerExtension();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }
    }
}
