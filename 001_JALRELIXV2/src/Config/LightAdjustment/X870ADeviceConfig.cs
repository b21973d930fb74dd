using System.Collections.Generic;

namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// A系列主板设备配置
    /// </summary>
    public class X870ADeviceConfig
    {
        /// <summary>
        /// 设备列表，存储是否开启信息
        /// </summary>
        public List<X870ADeviceItem> Devices { get; set; } = new List<X870ADeviceItem>();

        /// <summary>
        /// 多设备配置 - 保存用户选择的多个设备及其灯光效果设置
        /// </summary>
        public DeviceLightingConfig MultiDeviceConfiguration { get; set; } = new DeviceLightingConfig();

        /// <summary>
        /// 当前选中的设备名称列表，用于持久化保存用户的设备选择状态
        /// </summary>
        public List<string> CurrentSelectedDevices { get; set; } = new List<string>();

        /// <summary>
        /// X870A设备总开关
        /// </summary>
        public bool IsMainboardSelectAll { get; set; } = false;
    }

    /// <summary>
    /// A系列主板设备项
    /// </summary>
    public class X870ADeviceItem
    {
        /// <summary>
        /// 设备名称，使用英文设备名称(格式：MD + 2位数字 + A)
        /// 例如：MD01A、MD02A、.....MD27A等
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 设备是否开启
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
