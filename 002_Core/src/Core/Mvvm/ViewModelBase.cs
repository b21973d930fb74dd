/*
 * Abstract base giving property-change notification and an overridable, empty Destroy hook.
 */
using Prism.Mvvm;
using Prism.Navigation;

namespace JALRELIX.V2.Core.Mvvm;

public abstract class ViewModelBase : BindableBase, IDestructible
{
	protected ViewModelBase() { }

	public virtual void Destroy() { }
}
