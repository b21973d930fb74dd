/*
 * Part of the light adjustment view model: two handlers send one static color to the selected
 * hardware. HandleSingleColorMode first handles the checked motherboard interfaces through
 * _lightingController, one device at a time, followed by a sync call. It then handles the checked
 * memory devices in a single batch through _eneLedService. HandleGraphicsSingleColorAsync writes
 * the color to the graphics MCU over I2C. Every stage has its own try/catch that only logs, so a
 * failing device or group does not stop the rest, and neither task ever faults for its caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调整视图模型
    /// </summary>
    public partial class LightAdjustmentViewModel : Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// 处理单色模式
        /// </summary>
        /// <param name="color">单色颜色</param>
        private async Task HandleSingleColorMode(System.Windows.Media.Color color)
        {
            // 应用到X870/MA07主板设备
            try
            {
                LogService.Debug("应用单色模式到主板设备");
                // The null-conditional chain gives null when InterfaceOptions is null, so the
                // count check below skips the board stage instead of throwing.
                var checkedInterfaces = this.InterfaceOptions?.Where(item => item.IsChecked)?.ToList();
                if (checkedInterfaces != null && checkedInterfaces.Count > 0)
                {
                    try
                    {
                        // X870 主板设备支持单独应用
                        foreach (var device in checkedInterfaces)
                        {
                            try
                            {
                                // Starts true, so if none of the three board flags is set, no
                                // partition call is made and the color is still written for this
                                // device.
                                bool partitionSelected = true;

                                // 根据主板类型选择分区
                                if (this.IsX870AMotherboard)
                                {
                                    partitionSelected = await _lightingController.SelectX870APartitionByDeviceNameAsync(device.Name);
                                }
                                else if (this.IsX870EMotherboard)
                                {
                                    partitionSelected = await _lightingController.SelectPartitionByDeviceNameAsync(device.Name);
                                }
                                else if (this.IsMA07Motherboard)
                                {
                                    partitionSelected = await _lightingController.SelectMA07PartitionByDeviceNameAsync(device.Name);
                                }

                                // A false return from the partition selection skips only this
                                // device; the loop goes on to the next checked interface.
                                if (partitionSelected)
                                {
                                    await _lightingController.SetSingleColorAsync(color.R, color.G, color.B);
                                    LogService.Debug($"主板设备 {device.Name} 单色模式应用成功");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catching per device keeps one failed interface from stopping the
                                // others in the loop.
                                LogService.Error($"主板设备 {device.Name} 应用失败: {ex.Message}");
                            }
                        }

                        // 执行X870神光同步（如果需要）
                        if (this.IsX870EMotherboard || this.IsX870AMotherboard || this.IsMA07Motherboard)
                        {
                            try
                            {
                                LogService.Debug("开始X870主板神光同步处理");
                                // Every checked name is passed, including devices whose color
                                // write failed or was skipped above.
                                var checkedDeviceNames = checkedInterfaces.Select(d => d.Name).ToList();
                                // The sync result is only logged; a false result changes nothing
                                // else.
                                bool x870Sync = await _lightingController.ApplyX870ESyncAsync(checkedDeviceNames);
                                LogService.Debug($"X870神光同步结果: {(x870Sync ? "成功" : "失败")}");
                            }
                            catch (Exception ex)
                            {
                                LogService.Error($"X870E神光同步失败: {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"应用单色模式到主板设备失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer catch covers failures while reading InterfaceOptions, before the inner
                // handlers apply, and lets the memory stage still run.
                LogService.Error($"应用单色模式到主板设备失败: {ex.Message}");
            }

            // 批量应用单色模式到内存条设备（使用 SetEffectBatchAsync）
            try
            {
                LogService.Debug("批量应用单色模式到内存设备");
                var checkedMemoryDevices = this.MemoryOptions?.Where(m => m.IsChecked)?.ToList();

                // Each checked memory device becomes one parameter with mode "static", its
                // DeviceId as DeviceIndex and the same RGB. All of them go out in one call, so a
                // failure there is logged once for the whole group.
                if (checkedMemoryDevices != null && checkedMemoryDevices.Count > 0)
                {
                    // 收集所有要设置的设备参数
                    var batchParams = checkedMemoryDevices.Select(m => new EneLedService.DeviceEffectParam
                    {
                        DeviceIndex = m.DeviceId,
                        ModeName = "static",
                        ColorR = color.R,
                        ColorG = color.G,
                        ColorB = color.B
                    }).ToList();

                    // 一次性批量设置所有设备
                    await _eneLedService.SetEffectBatchAsync(batchParams);

                    LogService.Debug($"批量单色模式应用 {batchParams.Count} 个内存设备完成");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"应用单色模式到内存设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理单色模式（显卡设备）- MCU I2C 仅一个设备
        /// </summary>
        private async Task HandleGraphicsSingleColorAsync(System.Windows.Media.Color color)
        {
            try
            {
                LogService.Debug("应用单色模式到显卡设备");
                // Only the checked state and Name of each GPU entry are used; nothing
                // device-specific reaches the MCU.
                var checkedGpus = this.GraphicsOptions?.Where(g => g.IsChecked)?.ToList();
                
                if (checkedGpus != null && checkedGpus.Count > 0)
                {
                    try
                    {
                        // MCU I2C 不管控哪几张卡，只需要初始化一次
                        using var mcuService = new GraphicsI2cService();
                        // If Initialize returns false, nothing is written or logged, and the using
                        // declaration still disposes the service.
                        if (mcuService.Initialize())
                        {
                            // Each checked GPU repeats the same four writes through the one
                            // service. For example, two checked cards send the mode and color
                            // sequence twice.
                            foreach (var gpu in checkedGpus)
                            {
                                try
                                {
                                    // 设置静态模式
                                    mcuService.WriteByte(0x10, 0x06);
                                    // A 10 ms pause follows each write except the last, so one
                                    // pass takes about 30 ms.
                                    await System.Threading.Tasks.Task.Delay(10);
                                    
                                    // The color bytes go to consecutive registers 0x1A, 0x1B and
                                    // 0x1C in R, G, B order, after the mode byte.
                                    mcuService.WriteByte(0x1A, color.R);
                                    await System.Threading.Tasks.Task.Delay(10);
                                    
                                    mcuService.WriteByte(0x1B, color.G);
                                    await System.Threading.Tasks.Task.Delay(10);
                                    
                                    mcuService.WriteByte(0x1C, color.B);
                                    
                                    LogService.Debug($"显卡设备 {gpu.Name} 单色模式应用成功");
                                }
                                catch (Exception ex)
                                {
                                    // A failed write sequence is logged under this GPU's name, and
                                    // the loop goes on with the next checked card.
                                    LogService.Error($"显卡设备 {gpu.Name} 应用失败: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"应用单色模式到显卡设备失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"应用单色模式到显卡设备失败: {ex.Message}");
            }
        }
    }
}
