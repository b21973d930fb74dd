/*
 * One named interface entry for lighting binding, with a selection flag and a separate checkbox
 * flag.
 */
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class InterfaceItem : BindableBase
    {
        private string _name;
        private bool _isSelected;
        /// <summary>
        /// IsChecked is stored apart from IsSelected, so checking the box and selecting the row
        /// change independently.
        /// </summary>
        private bool _isChecked;

        /// <summary>
        /// 接口名称
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// 是否被选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// 灯效选中状态（复选框）
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
