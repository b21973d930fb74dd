/*
 * One LED effect choice, with display name, key, selection flag, and icon paths for normal and
 * selected states.
 */
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class LEDEffectItem : BindableBase
    {
        private bool _isSelected;

        public string DisplayName { get; set; }
        public string EffectKey { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public string NormalIcon { get; set; }
        public string SelectedIcon { get; set; }
    }
}
