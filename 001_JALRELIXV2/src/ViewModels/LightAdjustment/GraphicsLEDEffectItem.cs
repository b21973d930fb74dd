/*
 * One selectable LED mode of a graphics card: a display name, a key, and the byte mode value.
 */
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class GraphicsLEDEffectItem : BindableBase
    {
        private bool _isSelected;

        public string DisplayName { get; set; }
        public string EffectKey { get; set; }

        /// <summary>
        /// 灯效模式值
        /// </summary>
        public byte ModeValue { get; set; }

        /// <summary>
        /// Only this property notifies bindings when it changes.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
