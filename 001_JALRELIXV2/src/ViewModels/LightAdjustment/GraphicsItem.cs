/*
 * Describes one graphics card entry for lighting binding. It holds a name, a selection flag, a
 * checkbox flag, the chosen mode name, a list of LED modes and a device id. It also holds a
 * per-mode brightness, speed and RGB color block. Name, flags, mode name and list notify bindings
 * through SetProperty. IsAvailable, DeviceId and ModeConfig are plain auto-properties, so changing
 * them notifies no binding.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class GraphicsItem : BindableBase
    {
        private string _name;
        private bool _isSelected;
        private bool _isChecked;
        private string _selectedMode;

        /// <summary>
        /// 显卡名称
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

        /// <summary>
        /// 当前是否可用
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// 当前选中的模式名称
        /// </summary>
        public string SelectedMode
        {
            get => _selectedMode;
            set => SetProperty(ref _selectedMode, value);
        }

        /// <summary>
        /// LED 模式列表
        /// </summary>
        private ObservableCollection<GraphicsLEDEffectItem> _ledEffects = new ObservableCollection<GraphicsLEDEffectItem>();
        /// <summary>
        /// The setter swaps in a whole new collection and raises PropertyChanged for it. Adding to
        /// or removing from the current collection is reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<GraphicsLEDEffectItem> LedEffects
        {
            get => _ledEffects;
            set => SetProperty(ref _ledEffects, value);
        }

        /// <summary>
        /// 设备ID（用于调用LED API时过滤设备）
        /// </summary>
        public int DeviceId { get; set; } = -1;

        /// <summary>
        /// 当前选中模式的参数配置（亮度、速度）
        /// </summary>
        public GraphicsModeConfig ModeConfig { get; set; } = new GraphicsModeConfig();
    }

    /// <summary>
    /// 显卡LED模式配置
    /// 每个模式有独立的亮度、速度参数
    /// </summary>
    public class GraphicsModeConfig
    {
        /// <summary>
        /// A new config starts at brightness 1, speed 7 and white (255, 255, 255).
        /// </summary>
        public int Brightness { get; set; } = 1;  // 亮度
        public int Speed { get; set; } = 7;       // 速度

        // 自定义颜色
        public byte ColorR { get; set; } = 255;  // 红 0-255
        public byte ColorG { get; set; } = 255;  // 绿 0-255
        public byte ColorB { get; set; } = 255;  // 蓝 0-255
    }
}
