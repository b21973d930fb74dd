// Stand-in for Prism (Prism is not served), written from the callers in this project:
// the navigation callbacks a view or its view model may implement. No WPF types here.
using System;

namespace Prism.Regions
{
    public class NavigationContext
    {
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IConfirmNavigationRequest : INavigationAware
    {
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);
    }
}
