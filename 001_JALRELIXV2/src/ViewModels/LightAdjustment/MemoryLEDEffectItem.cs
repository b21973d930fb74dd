/*
 * One memory LED mode entry: a display name, possibly translated, and a selection flag that
 * notifies bindings.
 */
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class MemoryLEDEffectItem : BindableBase
    {
        private bool _isSelected;

        public string DisplayName { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
