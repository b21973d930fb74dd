/*
 * Describes one memory module entry for lighting binding: a friendly name, selection and checkbox
 * flags, a mode name, a list of LED modes and a device index. InitializeMemoryOptionsAsync creates
 * these items. It sets IsChecked from the saved device config and marks the chosen mode on the
 * LedEffects entries instead of setting SelectedMode.
 */
using System;
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class MemoryItem : BindableBase
    {
        private string _name;
        private bool _isSelected;
        private bool _isChecked;
        private string _selectedMode;

        /// <summary>
        /// 选中状态改变事件
        /// </summary>
        public event Action<MemoryItem> SelectedChanged;

        /// <summary>
        /// 内存名称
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
            // At startup this is set true only when the saved device config has a checked entry
            // with the same DeviceId.
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        /// <summary>
        /// 当前是否可用
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// 当前选中的模式名称
        /// </summary>
        public string SelectedMode
        {
            // The startup builder leaves this unset; the chosen mode is shown by the IsSelected
            // flag of a LedEffects entry.
            get => _selectedMode;
            set => SetProperty(ref _selectedMode, value);
        }

        /// <summary>
        /// LED 模式列表
        /// </summary>
        private ObservableCollection<MemoryLEDEffectItem> _ledEffects = new ObservableCollection<MemoryLEDEffectItem>();
        /// <summary>
        /// Filled with one entry per effect the device reports, in service order. The entry stays
        /// empty when the device has no effects.
        /// </summary>
        public ObservableCollection<MemoryLEDEffectItem> LedEffects
        {
            get => _ledEffects;
            set => SetProperty(ref _ledEffects, value);
        }

        /// <summary>
        /// 设备ID（用于调用LED API时过滤设备）
        /// </summary>
        public int DeviceId { get; set; } = -1;
    }
}
