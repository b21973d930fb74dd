/*
 * Pushes lighting state from the view model's selection lists to hardware, and keeps graphics-card
 * mode settings in step with the saved configuration. Switching off and applying the selected
 * effect both run as background tasks started with Task.Run and never awaited, so callers return
 * at once and failures inside are only logged. Mainboard devices go through _lightingController: a
 * partition is selected by device name before each per-partition call, and on X870E, X870A and
 * MA07 boards a sync over all selected names follows the loop. Memory and graphics devices go
 * through _eneLedService, with memory sent as one batch call. The graphics load and save methods
 * copy per-mode brightness, speed and colour between a GraphicsItem and _graphicsModeConfig, and
 * the remaining helpers turn 1–10 UI values into register bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using Prism.Commands;
using Prism.Mvvm;
namespace JALRELIX.V2.ViewModels.LightAdjustment;
/// <summary>
/// 灯光调整ViewModel - 自动管理效果、设备、应用
/// </summary>
public partial class LightAdjustmentViewModel : BindableBase
{
    #region 核心逻辑 - 效果切换和硬件应用
    /// <summary>
    /// 全局关闭模式应用到指定设备（根据全选状态选择不同的关闭方式）
    /// </summary>
    private void ApplyOffToAllDevices()
    {
        // The outer try only covers choosing the branch and starting the tasks. Exceptions thrown
        // later inside a task are caught and logged by that task's own handlers.
        try
        {
            LogService.Debug("应用关闭模式到所有设备");

            // 确定关闭方式
            bool isAllSelected = IsMainboardSelectAll && IsMemorySelectAll && IsGraphicsSelectAll;
            // The three pair flags exclude the all-selected case, so when exactly two categories
            // have select-all set, exactly one pair flag is true. With fewer than two categories
            // fully selected, no flag is true, no branch runs and nothing is switched off.
            bool isMainboardMemoryOnly = IsMainboardSelectAll && IsMemorySelectAll && !isAllSelected;
            bool isMainboardGraphicsOnly = IsMainboardSelectAll && IsGraphicsSelectAll && !isAllSelected;
            bool isMemoryGraphicsOnly = IsMemorySelectAll && IsGraphicsSelectAll && !isAllSelected;

            // 关闭选中的设备（并发执行）
            if (isAllSelected)
            {
                // Inside this task, mainboard and memory are closed one after the other, while
                // graphics runs in the second task at the same time. Neither task is awaited, so
                // the method returns before any hardware has changed.
                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭主板设备灯光");
                        // Only checked interface entries are closed. A null list or no checked
                        // entries skips both the per-device loop and the board sync.
                        var selectedDevices = InterfaceOptions?.Where(item => item.IsChecked).ToList();
                        if (selectedDevices != null && selectedDevices.Count > 0)
                        {
                            foreach (var device in selectedDevices)
                            {
                                try
                                {
                                    // Starts as true so that boards other than X870A, X870E and
                                    // MA07 skip partition selection and go straight to close mode.
                                    bool partitionSelected = true;

                                    // 根据主板类型选择分区
                                    if (IsX870AMotherboard)
                                    {
                                        // X870A is tested before X870E, so if both flags were set
                                        // the X870A lookup would win. The close call below acts on
                                        // whichever partition this step selected, so the two calls
                                        // must stay in this order.
                                        partitionSelected = await _lightingController.SelectX870APartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsX870EMotherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectPartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsMA07Motherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectMA07PartitionByDeviceNameAsync(device.Name);
                                    }

                                    // When the partition lookup returns false, the device is
                                    // skipped without any log entry.
                                    if (partitionSelected)
                                    {
                                        await _lightingController.EnableCloseModeAsync();
                                        LogService.Debug($"主板设备 {device.Name} 灯光已关闭");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catching per device keeps one failing device from stopping
                                    // the rest of the loop.
                                    LogService.Error($"主板设备 {device.Name} 关闭失败: {ex.Message}");
                                }
                            }

                            // X870E/X870A/MA07主板：执行神光关闭操作
                            if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                            {
                                try
                                {
                                    LogService.Debug("开始X870主板神光同步处理");
                                    // The sync receives every checked device name, including any
                                    // whose partition selection or close call failed above.
                                    var deviceNames = selectedDevices.Select(d => d.Name).ToList();
                                    bool syncResult = await _lightingController.ApplyX870ESyncAsync(deviceNames);
                                    LogService.Debug($"X870神光同步结果: {(syncResult ? "成功" : "失败")}");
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
                        LogService.Error($"关闭主板设备失败: {ex.Message}");
                    }

                    // Memory runs after the mainboard block in the same task, and this separate
                    // try keeps a mainboard failure from preventing it.
                    try
                    {
                        LogService.Debug("批量关闭内存设备灯光");
                        var selectedItems = MemoryOptions?.Where(m => m.IsChecked).ToList();
                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            // Only the index and the off mode are set; colour and speed keep their
                            // defaults, which the off mode does not use. All modules go in one
                            // batch call rather than one call each.
                            var offParams = selectedItems.Select(m => new EneLedService.DeviceEffectParam
                            {
                                DeviceIndex = m.DeviceId,
                                ModeName = "off"
                            }).ToList();

                            await _eneLedService.SetEffectBatchAsync(offParams);
                            LogService.Debug($"批量关闭 {offParams.Count} 个内存设备完成");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭内存设备失败: {ex.Message}");
                    }
                });

                // Graphics cards are closed one at a time within this task, each with its own
                // catch, so one failing card does not stop the rest.
                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭显卡设备灯光");
                        var selectedItems = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            foreach (var item in selectedItems)
                            {
                                try
                                {
                                    // Checked for each item: if the ENE service is not
                                    // initialized, every graphics device is skipped without a log
                                    // entry.
                                    if (_eneLedService.IsInitialized)
                                    {
                                        // Colour, brightness and speed arguments are all zero
                                        // because the off mode takes none of them.
                                        await _eneLedService.SetGraphicsLedEffectAsync(item.DeviceId, "off", 0, 0, 0, 0);
                                        LogService.Debug($"显卡设备 {item.Name} 关闭完成");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"显卡设备 {item.Name} 关闭失败: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭显卡设备失败: {ex.Message}");
                    }
                });
            }
            else if (isMainboardMemoryOnly)
            {
                // Same mainboard-then-memory sequence as the all-selected branch, but no graphics
                // task is started.
                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭主板设备灯光");
                        var selectedDevices = InterfaceOptions?.Where(item => item.IsChecked).ToList();
                        if (selectedDevices != null && selectedDevices.Count > 0)
                        {
                            foreach (var device in selectedDevices)
                            {
                                try
                                {
                                    bool partitionSelected = true;

                                    // 根据主板类型选择分区
                                    if (IsX870AMotherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectX870APartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsX870EMotherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectPartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsMA07Motherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectMA07PartitionByDeviceNameAsync(device.Name);
                                    }

                                    if (partitionSelected)
                                    {
                                        await _lightingController.EnableCloseModeAsync();
                                        LogService.Debug($"主板设备 {device.Name} 灯光已关闭");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"主板设备 {device.Name} 关闭失败: {ex.Message}");
                                }
                            }

                            // X870E/X870A/MA07主板：执行神光关闭操作
                            if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                            {
                                try
                                {
                                    LogService.Debug("开始X870主板神光同步处理");
                                    var deviceNames = selectedDevices.Select(d => d.Name).ToList();
                                    bool syncResult = await _lightingController.ApplyX870ESyncAsync(deviceNames);
                                    LogService.Debug($"X870神光同步结果: {(syncResult ? "成功" : "失败")}");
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
                        LogService.Error($"关闭主板设备失败: {ex.Message}");
                    }

                    try
                    {
                        LogService.Debug("批量关闭内存设备灯光");
                        var selectedItems = MemoryOptions?.Where(m => m.IsChecked).ToList();
                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            var offParams = selectedItems.Select(m => new EneLedService.DeviceEffectParam
                            {
                                DeviceIndex = m.DeviceId,
                                ModeName = "off"
                            }).ToList();

                            await _eneLedService.SetEffectBatchAsync(offParams);
                            LogService.Debug($"批量关闭 {offParams.Count} 个内存设备完成");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭内存设备失败: {ex.Message}");
                    }
                });
            }
            else if (isMainboardGraphicsOnly)
            {
                // Mainboard and graphics are closed in two separate tasks here, so they run
                // concurrently and memory is left untouched.
                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭主板设备灯光");
                        var selectedDevices = InterfaceOptions?.Where(item => item.IsChecked).ToList();
                        if (selectedDevices != null && selectedDevices.Count > 0)
                        {
                            foreach (var device in selectedDevices)
                            {
                                try
                                {
                                    bool partitionSelected = true;

                                    // 根据主板类型选择分区
                                    if (IsX870AMotherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectX870APartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsX870EMotherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectPartitionByDeviceNameAsync(device.Name);
                                    }
                                    else if (IsMA07Motherboard)
                                    {
                                        partitionSelected = await _lightingController.SelectMA07PartitionByDeviceNameAsync(device.Name);
                                    }

                                    if (partitionSelected)
                                    {
                                        await _lightingController.EnableCloseModeAsync();
                                        LogService.Debug($"主板设备 {device.Name} 灯光已关闭");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"主板设备 {device.Name} 关闭失败: {ex.Message}");
                                }
                            }

                            // X870E/X870A/MA07主板：执行神光关闭操作
                            if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                            {
                                try
                                {
                                    LogService.Debug("开始X870主板神光同步处理");
                                    var deviceNames = selectedDevices.Select(d => d.Name).ToList();
                                    bool syncResult = await _lightingController.ApplyX870ESyncAsync(deviceNames);
                                    LogService.Debug($"X870神光同步结果: {(syncResult ? "成功" : "失败")}");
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
                        LogService.Error($"关闭主板设备失败: {ex.Message}");
                    }
                });

                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭显卡设备灯光");
                        var selectedItems = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                        if (selectedItems != null && selectedItems.Count > 0)
                        {
                            foreach (var item in selectedItems)
                            {
                                try
                                {
                                    if (_eneLedService.IsInitialized)
                                    {
                                        await _eneLedService.SetGraphicsLedEffectAsync(item.DeviceId, "off", 0, 0, 0, 0);
                                        LogService.Debug($"显卡设备 {item.Name} 关闭完成");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"显卡设备 {item.Name} 关闭失败: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭显卡设备失败: {ex.Message}");
                    }
                });
            }
            else if (isMemoryGraphicsOnly)
            {
                // Memory and graphics each get their own task, and the mainboard controller is not
                // called in this branch.
                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("批量关闭内存设备灯光（内存+显卡模式）");
                        var selectedMemoryItems = MemoryOptions?.Where(m => m.IsChecked).ToList();
                        if (selectedMemoryItems != null && selectedMemoryItems.Count > 0)
                        {
                            var offParams = selectedMemoryItems.Select(m => new EneLedService.DeviceEffectParam
                            {
                                DeviceIndex = m.DeviceId,
                                ModeName = "off"
                            }).ToList();

                            await _eneLedService.SetEffectBatchAsync(offParams);
                            LogService.Debug($"批量关闭 {offParams.Count} 个内存设备完成");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭内存设备失败: {ex.Message}");
                    }
                });

                Task.Run(async () =>
                {
                    try
                    {
                        LogService.Debug("关闭显卡设备灯光（内存+显卡模式）");
                        var selectedGraphicsItems = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                        if (selectedGraphicsItems != null && selectedGraphicsItems.Count > 0)
                        {
                            foreach (var item in selectedGraphicsItems)
                            {
                                try
                                {
                                    if (_eneLedService.IsInitialized)
                                    {
                                        await _eneLedService.SetGraphicsLedEffectAsync(item.DeviceId, "off", 0, 0, 0, 0);
                                        LogService.Debug($"显卡设备 {item.Name} 关闭完成");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"关闭显卡设备失败: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"关闭显卡设备失败: {ex.Message}");
                    }
                });
            }

        }
        catch (Exception ex)
        {
            // Only reached if computing the flags or starting a task throws synchronously.
            LogService.Error($"应用关闭模式到所有设备失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 将当前配置应用到硬件（神光）
    /// </summary>
    private void ApplyCurrentConfigurationToHardware()
    {
        try
        {
            // The whole apply runs on a thread-pool task that is not awaited, so the save to file
            // at the end happens some time after this method has returned.
            Task.Run(async () =>
            {
                try
                {
                    // 获取选中的效果
                    var selectedEffect = LEDEffects?.FirstOrDefault(e => e.IsSelected);
                    // FirstOrDefault takes the first selected effect in list order. With none
                    // selected, or a null list, nothing is sent to any device and the
                    // configuration is not saved.
                    if (selectedEffect == null)
                    {
                        LogService.Warning("没有选中的效果，无法应用到硬件");
                        return;
                    }                    // 获取选中的设备
                    var selectedDevices = InterfaceOptions?.Where(item => item.IsChecked).ToList();
                    // The empty-selection check applies only to X870E, X870A and MA07 boards.
                    if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                    {
                        if (selectedDevices == null || selectedDevices.Count == 0)
                        {
                            LogService.Warning("没有选中的设备，无法应用到硬件");
                            return;
                        }
                    }
                    
                    LogService.Debug($"开始应用效果 {selectedEffect.EffectKey} 到硬件，选中设备: {string.Join(", ", selectedDevices.Select(d => d.Name))}");
                    
                    // 对每个选中的设备应用配置
                    foreach (var device in selectedDevices)
                    {
                        try
                        {
                            // 选择分区
                            LogService.Debug($"选择分区: {device.Name}");
                            bool partitionSelected;
                            
                            // Partition choice follows the same board order as the close path:
                            // X870A, then X870E, then MA07, otherwise no selection.
                            if (IsX870AMotherboard)
                            {
                                partitionSelected = await _lightingController.SelectX870APartitionByDeviceNameAsync(device.Name);
                            }
                            else if (IsX870EMotherboard)
                            {
                                partitionSelected = await _lightingController.SelectPartitionByDeviceNameAsync(device.Name);
                            }
                            else if (IsMA07Motherboard)
                            {
                                partitionSelected = await _lightingController.SelectMA07PartitionByDeviceNameAsync(device.Name);
                            }
                            else
                            {
                                partitionSelected = true; // 华硕家族的神光不需要选择分区
                            }
                            
                            if (partitionSelected)
                            {
                                // 应用效果到当前分区
                                LogService.Debug($"对分区 {device.Name} 应用效果 {selectedEffect.EffectKey}");
                                // ApplyEffectToCurrentPartition acts on the partition chosen just
                                // above. For that reason each device's select and apply are
                                // awaited in sequence, and devices are never processed in
                                // parallel.
                                await ApplyEffectToCurrentPartition(selectedEffect);
                                LogService.Debug($"分区 {device.Name} 配置应用完成");
                            }
                            else
                            {
                                // A failed selection skips only this device; the loop continues
                                // with the next one.
                                LogService.Error($"选择分区 {device.Name} 失败");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"对设备 {device.Name} 应用配置失败: {ex.Message}");
                        }
                    }
                    
                    // X870E主板：执行神光同步（独立于动画切换）
                    if (IsX870EMotherboard || IsX870AMotherboard || IsMA07Motherboard)
                    {
                        // The sync runs once, after all per-device applies, with the names of
                        // every checked device.
                        try
                        {
                            LogService.Debug("开始X870主板神光同步处理");
                            var deviceNames = selectedDevices.Select(d => d.Name).ToList();
                            bool syncResult = await _lightingController.ApplyX870ESyncAsync(deviceNames);
                            LogService.Debug($"X870神光同步结果: {(syncResult ? "成功" : "失败")}");
                        }
                        catch (Exception ex)
                        {
                            LogService.Error($"X870E神光同步失败: {ex.Message}");
                        }
                    }
                    
                    // 保存配置到文件
                    if (_currentPageData != null)
                    {
                        // The flag and the save are reached even when individual devices failed,
                        // because those errors were caught inside the loop. Only an exception
                        // outside the loop skips the save.
                        _currentPageData.IsAppliedToHardware = true;
                        _configurationManager.SaveConfiguration(_currentPageData);
                    }

                    LogService.Debug($"所有设备硬件应用完成");
                }
                catch (Exception ex)
                {
                    LogService.Error($"应用配置到硬件失败: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            LogService.Error($"启动硬件应用任务失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 应用内存配置到硬件
    /// </summary>
    private async void ApplyMemoryConfigurationToHardware()
    {
        // Declared async void, so callers cannot await this method or observe its errors; the try
        // catches and logs everything instead.
        try
        {
            LogService.Debug("开始应用内存配置到硬件");

            // 检查内存配置（不检查IsConfigurationEnabled，只检查配置对象）
            if (_memoryDeviceConfig == null || MemoryOptions == null)
            {
                // Each early return in this method is a quiet skip, not an error. A missing config
                // or list, no checked module, or an uninitialized ENE service all leave the
                // hardware unchanged.
                LogService.Debug("内存配置或设备列表为空，跳过应用");
                return;
            }

            // 获取选中的内存设备（只检查IsChecked）
            var memoryDevices = MemoryOptions.Where(m => m.IsChecked).ToList();
            if (memoryDevices.Count == 0)
            {
                LogService.Debug("没有选中的内存设备，跳过应用");
                return;
            }

            // 检查ENE LED服务
            if (_eneLedService?.IsInitialized != true)
            {
                LogService.Warning("ENE LED服务未初始化，无法应用内存配置");
                return;
            }

            // 批量处理所有内存设备的LED效果（性能优化）
            var deviceOrder = memoryDevices.OrderBy(m => m.DeviceId).ToList();
            // Modules are sorted by DeviceId, so the batch lists them in ascending index order.
            // For example, checked ids 3, 1, 2 are sent as 1, 2, 3.
            LogService.Debug($"批量应用 {deviceOrder.Count} 个内存设备: {string.Join(", ", deviceOrder.Select(m => m.Name))}");

            // 准备批量参数列表
            var batchParams = new List<EneLedService.DeviceEffectParam>();

            // In the default unchecked context, the byte casts below keep only the low eight bits
            // of each colour, so 300 would be sent as 44. Speed is passed as uint.
            foreach (var memoryDevice in deviceOrder)
            {
                // Colour and speed come from the per-device mode config, while the mode name comes
                // from the effect selected in the UI.
                var modeConfig = GetMemoryModeConfig(memoryDevice.DeviceId);

                // 获取模式名称 - 使用统一的映射方法
                string modeName = "";
                if (memoryDevice.LedEffects != null)
                {
                    var selectedEffect = memoryDevice.LedEffects.FirstOrDefault(e => e.IsSelected);
                    if (selectedEffect != null)
                    {
                        // The selected effect's display name is mapped to a mode name. Both that
                        // name and the effect's position in LedEffects are written into the mode
                        // config before the batch entry is built.
                        modeName = MapDisplayNameToModeName(selectedEffect.DisplayName);
                        modeConfig.SelectedModeName = modeName;
                        // IndexOf runs on a list copy of LedEffects and gives a zero-based
                        // position; for example, the third effect gives 2.
                        modeConfig.SelectedModeIndex = memoryDevice.LedEffects.ToList().IndexOf(selectedEffect);
                        LogService.Debug($"设备 {memoryDevice.Name}: {selectedEffect.DisplayName} -> {modeName}");
                    }
                }
                // Covers both no selected effect and a display name that maps to an empty string.
                // Such a module is left out of the batch while the others still go.
                if (string.IsNullOrEmpty(modeName))
                {
                    LogService.Warning($"内存设备 {memoryDevice.Name} 没有选中的模式，跳过");
                    continue;
                }

                // 添加到批量参数列表
                batchParams.Add(new EneLedService.DeviceEffectParam
                {
                    DeviceIndex = memoryDevice.DeviceId,
                    ModeName = modeName,
                    ColorR = (byte)modeConfig.ColorR,
                    ColorG = (byte)modeConfig.ColorG,
                    ColorB = (byte)modeConfig.ColorB,
                    Speed = (uint)modeConfig.Speed
                });
            }

            // 一次性批量设置所有内存设备（显著提升性能）
            if (batchParams.Count > 0)
            {
                // One batch call covers all modules. If every module was skipped, batchParams is
                // empty and the service is not called.
                await _eneLedService.SetEffectBatchAsync(batchParams);
                LogService.Debug($"批量内存配置应用到硬件完成");
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"应用内存配置到硬件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 加载显卡模式参数
    /// </summary>
    public void LoadGraphicsModeParameters(GraphicsItem graphicsItem, string effectKey)
    {
        // Without a loaded graphics config, nothing is copied and nothing is logged.
        if (_graphicsModeConfig == null) return;

        try
        {
            // Each mode restores only the fields it stores. Seria sets speed alone, Customize sets
            // brightness and RGB but no speed, and an unknown key changes nothing but still
            // reaches the log line.
            switch (effectKey)
            {
                case "Rainbow":
                    graphicsItem.ModeConfig.Brightness = _graphicsModeConfig.RainbowBrightness;
                    graphicsItem.ModeConfig.Speed = _graphicsModeConfig.RainbowSpeed;
                    break;
                case "Runway":
                    graphicsItem.ModeConfig.Brightness = _graphicsModeConfig.RunwayBrightness;
                    graphicsItem.ModeConfig.Speed = _graphicsModeConfig.RunwaySpeed;
                    break;
                case "OneColor":
                    graphicsItem.ModeConfig.Brightness = _graphicsModeConfig.OneColorBrightness;
                    graphicsItem.ModeConfig.Speed = _graphicsModeConfig.OneColorSpeed;
                    break;
                case "Seria":
                    graphicsItem.ModeConfig.Speed = _graphicsModeConfig.SeriaSpeed;
                    break;
                case "Customize":
                    graphicsItem.ModeConfig.Brightness = _graphicsModeConfig.CustomizeBrightness;
                    graphicsItem.ModeConfig.ColorR = _graphicsModeConfig.CustomizeColorR;
                    graphicsItem.ModeConfig.ColorG = _graphicsModeConfig.CustomizeColorG;
                    graphicsItem.ModeConfig.ColorB = _graphicsModeConfig.CustomizeColorB;
                    break;
            }

            // The log shows the item's values after the copy. For Seria, Customize or an unknown
            // key, some of those values are left over from before.
            LogService.Debug($"加载显卡模式参数: {effectKey}, Brightness={graphicsItem.ModeConfig.Brightness}, Speed={graphicsItem.ModeConfig.Speed}");
        }
        catch (Exception ex)
        {
            LogService.Error($"加载显卡模式参数失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 保存显卡模式配置
    /// </summary>
    public void SaveGraphicsModeConfig(string effectKey, GraphicsModeConfig modeConfig)
    {
        // Mirror of LoadGraphicsModeParameters: the fields written for each key here are the ones
        // read back there, so adding a mode means changing both switches.
        if (_graphicsModeConfig == null) return;

        // SelectedMode is updated before the switch, so even an unknown key becomes the selected
        // mode and is saved, with no parameter changed.
        try
        {
            // 更新当前模式
            _graphicsModeConfig.SelectedMode = effectKey;

            // 根据模式保存对应的参数（亮度、速度、颜色）
            switch (effectKey)
            {
                case "Rainbow":
                    _graphicsModeConfig.RainbowBrightness = modeConfig.Brightness;
                    _graphicsModeConfig.RainbowSpeed = modeConfig.Speed;
                    break;
                case "Runway":
                    _graphicsModeConfig.RunwayBrightness = modeConfig.Brightness;
                    _graphicsModeConfig.RunwaySpeed = modeConfig.Speed;
                    break;
                case "OneColor":
                    _graphicsModeConfig.OneColorBrightness = modeConfig.Brightness;
                    _graphicsModeConfig.OneColorSpeed = modeConfig.Speed;
                    break;
                case "Seria":
                    _graphicsModeConfig.SeriaSpeed = modeConfig.Speed;
                    break;
                case "Customize":
                    _graphicsModeConfig.CustomizeBrightness = modeConfig.Brightness;
                    _graphicsModeConfig.CustomizeColorR = modeConfig.ColorR;
                    _graphicsModeConfig.CustomizeColorG = modeConfig.ColorG;
                    _graphicsModeConfig.CustomizeColorB = modeConfig.ColorB;
                    break;
            }

            // 保存到文件
            SaveGraphicsConfig();

            // Logged only after SaveGraphicsConfig returns. If writing throws, control lands in
            // the catch below, with SelectedMode and the mode's fields already changed in memory.
            LogService.Debug($"保存显卡模式配置: {effectKey}");
        }
        catch (Exception ex)
        {
            LogService.Error($"保存显卡模式配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 将亮度值(1-10)转换为寄存器值(1-10)
    /// 1=最高亮度, 10=最低亮度
    /// 转换公式：注册表值 = 11 - 亮度值
    /// </summary>
    private byte ConvertBrightnessToRegisterValue(int brightness)
    {
        // 确保亮度在1-10范围内
        if (brightness < 1) brightness = 1;
        // Out-of-range input is clamped rather than rejected: 0 becomes 1 and 12 becomes 10.
        // Subtracting from 11 then reverses the scale, so brightness 10 gives 1, 3 gives 8, and 1
        // gives 10.
        if (brightness > 10) brightness = 10;

        // 转换公式：寄存器值 = 11 - 亮度值
        return (byte)(11 - brightness);
    }
    /// <summary>
    /// 获取速度寄存器值
    /// </summary>
    private byte GetSpeedRegister(string effectKey)
    {
        // 根据效果类型返回对应的速度寄存器索引
        return effectKey switch
        {
            "Rainbow" => 0x15,   // Rainbow: 寄存器0x15
            "Runway" => 0x11,    // Runway: 寄存器0x11
            "OneColor" => 0x13,  // OneColor: 寄存器0x13
            "Seria" => 0x16,     // Seria: 寄存器0x16
            _ => 0x00            // Off: 寄存器0x00（关闭灯效不需要速度）
        };
    }
    /// <summary>
    /// 将速度值(1-10)转换为寄存器速度值
    /// 速度值越大，动画越快（对应较小的寄存器值）
    /// </summary>
    private byte GetSpeedRegisterValue(string effectKey, int speed)
    {
        // 确保速度在1-10范围内
        if (speed < 1) speed = 1;
        // Clamping keeps speed - 1 a valid index, 0 to 9, into each ten-entry table. For example,
        // Runway at speed 4 reads index 3 and returns 35, while speed 15 clamps to 10 and returns
        // 5. Any key without a table, such as Customize, returns 0.
        if (speed > 10) speed = 10;

        // 根据效果类型返回不同的速度值
        // 速度值越大，动画越快（对应较小的寄存器值）
        return effectKey switch
        {
            // Rainbow: 250(最慢) -> 10(最快)
            "Rainbow" => new byte[] { 250, 220, 190, 160, 135, 110, 85, 60, 35, 10 }[speed - 1],
            
            // Runway: 50(最慢) -> 5(最快)
            "Runway" => new byte[] { 50, 45, 40, 35, 30, 25, 20, 15, 10, 5 }[speed - 1],
            
            // OneColor: 30(最慢) -> 0(最快)
            "OneColor" => new byte[] { 30, 27, 23, 20, 16, 13, 9, 6, 2, 0 }[speed - 1],
            
            // Seria: 255(最慢) -> 5(最快)
            "Seria" => new byte[] { 255, 224, 193, 166, 139, 112, 85, 58, 31, 5 }[speed - 1],
            
            // 默认值
            _ => 0
        };
    }
    #endregion
}
