/*
 * Pushes a single static RGB colour to the checked lighting devices of three kinds: motherboard
 * interface zones, memory modules and graphics cards. Motherboard zones go through the lighting
 * controller one zone at a time, memory modules go to the memory LED service in one batch, and
 * graphics cards get raw register writes over an I2C service. Every method catches and logs its
 * own exceptions, so a failure never reaches the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Prism.Mvvm;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 光影调整界面的ViewModel - 负责RGB灯效控制
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        #region 私有方法

        /// <summary>
        /// 应用单色模式到主板设备和内存设备
        /// </summary>
        private async Task ApplyStaticColorToMotherboardAndMemory(Color color)
        {
            // Motherboard is always done before memory. Because the motherboard method swallows
            // its own exceptions, memory is still attempted after a motherboard failure.
            await ApplyStaticColorToMotherboard(color);
            await ApplyStaticColorToMemory(color);
        }

        /// <summary>
        /// 应用单色模式到主板设备
        /// </summary>
        private async Task ApplyStaticColorToMotherboard(Color color)
        {
            // Catches anything outside the per-device handling, such as a failure while building
            // the checked list, and only logs it.
            try
            {
                LogService.Debug("应用单色模式到主板设备");

                // 获取选中的主板设备（接口项）
                var checkedInterfaces = InterfaceOptions?.Where(item => item.IsChecked).ToList();

                // The list is null when InterfaceOptions is null. When it is null or empty,
                // nothing is written and the sync step below is skipped as well.
                if (checkedInterfaces != null && checkedInterfaces.Count > 0)
                {
                    foreach (var deviceItem in checkedInterfaces)
                    {
                        // Each zone has its own try, so one failing zone does not stop the
                        // remaining zones from being processed.
                        try
                        {
                            // X870E、X870A和MA07主板需要先切换到对应分区
                            if (IsX870AMotherboard)
                            {
                                // SetSingleColorAsync takes no device argument, so the colour
                                // lands on whichever partition was selected last. A failed switch
                                // therefore skips the colour write for that zone. The X870A flag
                                // is tested before X870E, and only one branch runs. With none of
                                // the three flags set, the colour is written once per checked item
                                // without any switch.
                                var switchSuccess = await _lightingController.SelectX870APartitionByDeviceNameAsync(deviceItem.Name);
                                if (!switchSuccess) continue;
                            }
                            else if (IsX870EMotherboard)
                            {
                                var switchSuccess = await _lightingController.SelectPartitionByDeviceNameAsync(deviceItem.Name);
                                if (!switchSuccess) continue;
                            }
                            else if (IsMA07Motherboard)
                            {
                                var switchSuccess = await _lightingController.SelectMA07PartitionByDeviceNameAsync(deviceItem.Name);
                                if (!switchSuccess) continue;
                            }

                            // 应用单色模式
                            await _lightingController.SetSingleColorAsync(color.R, color.G, color.B);
                            LogService.Debug($"主板设备 {deviceItem.Name} 单色模式应用成功");
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"主板设备 {deviceItem.Name} 应用失败: {ex.Message}");
                        }
                    }

                    // X870系列主板神光同步处理（X870E、X870A 和 MA07）
                    if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                    {
                        // Runs once, after the whole loop. It receives the names of every checked
                        // zone, including zones whose partition switch failed or threw. Its result
                        // is only logged.
                        try
                        {
                            LogService.Debug("开始X870主板神光同步处理");
                            var checkedX870DeviceNames = checkedInterfaces.Select(d => d.Name).ToList();
                            var syncSuccess = await _lightingController.ApplyX870ESyncAsync(checkedX870DeviceNames);
                            LogService.Debug($"X870神光同步结果: {(syncSuccess ? "成功" : "失败")}");
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"X870E神光同步失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"应用单色模式到主板设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用单色模式到内存设备
        /// </summary>
        private async Task ApplyStaticColorToMemory(Color color)
        {
            try
            {
                LogService.Debug("批量应用单色模式到内存设备");

                // Same null and empty handling as the motherboard list: with no checked modules,
                // nothing is sent.
                var checkedMemoryDevices = MemoryOptions?.Where(m => m.IsChecked).ToList();
                if (checkedMemoryDevices != null && checkedMemoryDevices.Count > 0)
                {
                    // 构建批量设置参数
                    var deviceParams = checkedMemoryDevices
                        .Select(m => new EneLedService.DeviceEffectParam
                        {
                            DeviceIndex = m.DeviceId,
                            ModeName = "static",
                            ColorR = color.R,
                            ColorG = color.G,
                            ColorB = color.B
                        })
                        .ToList();

                    // A single call covers every module. For example, two checked modules produce
                    // two parameters that share the mode "static" and the same R, G and B values
                    // but carry their own DeviceId.
                    await _eneLedService.SetEffectBatchAsync(deviceParams);
                    LogService.Debug($"批量单色模式应用 {deviceParams.Count} 个内存设备完成");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"应用单色模式到内存设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用单色模式到显卡设备
        /// </summary>
        private async Task ApplyStaticColorToGraphics(Color color)
        {
            try
            {
                LogService.Debug("应用单色模式到显卡设备");

                var checkedGraphics = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                if (checkedGraphics != null && checkedGraphics.Count > 0)
                {
                    // 初始化显卡I2C服务
                    using var graphicsI2cService = new GraphicsI2cService();
                    // If initialisation fails, the method returns without logging. The using
                    // declaration still disposes the service on this early return and again at the
                    // end of the method.
                    if (!graphicsI2cService.Initialize())
                    {
                        return;
                    }

                    // 循环应用到所有选中的显卡设备
                    foreach (var graphics in checkedGraphics)
                    {
                        // A failure on one card is logged, and the loop moves on to the next card.
                        try
                        {
                            // 显卡设备支持单色模式：寄存器16=6，寄存器26-28=RGB值

                            // 设置为单色模式
                            graphicsI2cService.WriteByte(0x10, 0x06);
                            // Successive register writes are spaced about 10 ms apart. No pause
                            // follows the final blue write.
                            await Task.Delay(10);

                            // 设置RGB颜色值
                            graphicsI2cService.WriteByte(0x1A, color.R);
                            await Task.Delay(10);
                            graphicsI2cService.WriteByte(0x1B, color.G);
                            await Task.Delay(10);
                            graphicsI2cService.WriteByte(0x1C, color.B);

                            LogService.Debug($"显卡设备 {graphics.Name} 单色模式应用成功");
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"显卡设备 {graphics.Name} 应用失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-card handling, such as errors thrown while
                // creating or initialising the I2C service, and only logs them.
                LogService.Error($"应用单色模式到显卡设备失败: {ex.Message}");
            }
        }

        #endregion
    }
}
