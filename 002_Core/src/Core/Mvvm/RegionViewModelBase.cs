/*
 * Base class for Prism region view models: it keeps the region manager for subclasses and, by
 * default, approves every navigation request and reuses the current instance as the navigation
 * target.
 */
using System;
using Prism.Regions;

namespace JALRELIX.V2.Core.Mvvm;

public class RegionViewModelBase : ViewModelBase, INavigationAware, IConfirmNavigationRequest
{
	protected IRegionManager RegionManager { get; private set; } = null!;

	public RegionViewModelBase(IRegionManager regionManager)
	{
		this.RegionManager = regionManager;
	}

	public virtual void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
	{
		// Passing true lets navigation away proceed; overrides can pass false to cancel it.
		continuationCallback.Invoke(true);
	}

	public virtual bool IsNavigationTarget(NavigationContext navigationContext) { return true; }

	public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }

	public virtual void OnNavigatedTo(NavigationContext navigationContext) { }
}
