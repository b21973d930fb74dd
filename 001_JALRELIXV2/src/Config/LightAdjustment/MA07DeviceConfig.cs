using System.Collections.Generic;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// MA07设备配置类
    /// 用于保存和加载MA07主板的设备配置信息
    /// </summary>
    public class MA07DeviceConfig
    {
        /// <summary>
        /// 主板总开关状态
        /// </summary>
        public bool IsMainboardSelectAll { get; set; } = false;

        /// <summary>
        /// MA07设备列表
        /// </summary>
        public List<MA07DeviceItem> Devices { get; set; } = new List<MA07DeviceItem>();

        /// <summary>
        /// 多设备配置信息
        /// </summary>
        public DeviceLightingConfig MultiDeviceConfiguration { get; set; } = new DeviceLightingConfig();

        /// <summary>
        /// 当前选中的设备名称列表
        /// </summary>
        public List<string> CurrentSelectedDevices { get; set; } = new List<string>();
    }

    /// <summary>
    /// MA07设备项
    /// </summary>
    public class MA07DeviceItem
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 设备是否被选中
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
