using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// Same members and defaults as X870ADeviceConfig. A new instance has no devices, no selection
    /// and the select-all switch off.
    /// </summary>
    public class X870EDeviceConfig
    {
        /// <summary>
        /// 设备列表，存储是否开启信息
        /// </summary>
        public List<X870EDeviceItem> Devices { get; set; } = new List<X870EDeviceItem>();

        /// <summary>
        /// 多设备配置 - 保存用户选择的多个设备及其灯光效果设置
        /// </summary>
        public DeviceLightingConfig MultiDeviceConfiguration { get; set; } = new DeviceLightingConfig();

        /// <summary>
        /// 当前选中的设备名称列表，用于持久化保存用户的设备选择状态
        /// </summary>
        public List<string> CurrentSelectedDevices { get; set; } = new List<string>();

        /// <summary>
        /// X870E设备总开关
        /// </summary>
        public bool IsMainboardSelectAll { get; set; } = false;
    }

    /// <summary>
    /// Name is null and IsChecked is false until set, so deserialized entries lacking those fields
    /// keep these values.
    /// </summary>
    public class X870EDeviceItem
    {
        /// <summary>
        /// 设备名称，使用英文设备名称(格式：MD + 2位数字 + s)
        /// 例如：MD01s、MD02s、.....MD27s等
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 设备是否开启
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
