/*
 * Builds the list of DRAM memory devices shown for lighting and publishes it to MemoryOptions on
 * the UI dispatcher. It polls the LED service for up to 60 one-second waits, refreshes devices,
 * and makes one MemoryItem per device. Each item's effect list marks the mode from soft-memory
 * config when that config exists past first-time setup, or else the device's active mode. Devices
 * that have soft memory and were checked in the saved device config get their saved effect queued.
 * After the loop, those effects are reapplied on a background task that is not awaited. Any
 * exception gives an empty list, so MemoryOptions is replaced even on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public partial class LightAdjustmentViewModel : BindableBase
    {
        private async Task InitializeMemoryOptionsAsync()
        {
            LogService.Debug("=== 开始初始化内存选项 ===");

            // memoryList is assigned on the timeout path, the success path and in the catch, so
            // the dispatcher step at the end always has a list to wrap.
            List<MemoryItem> memoryList;

            try
            {
                // 等待EneLedService初始化完成（最多等待60秒）
                int maxWaitTime = 60;
                // waitTime counts one-second waits. The loop stops as soon as IsInitialized turns
                // true. For example, if the service is ready after three waits, waitTime ends at
                // 3.
                int waitTime = 0;
                while (!_eneLedService.IsInitialized && waitTime < maxWaitTime)
                {
                    await Task.Delay(1000);
                    waitTime++;
                    LogService.Debug($"等待EneLedService初始化... ({waitTime}/{maxWaitTime})");
                }

                // Checked again because the loop may have ended by timeout. In that case no device
                // refresh happens and an empty list is published.
                if (!_eneLedService.IsInitialized)
                {
                    LogService.Debug("EneLedService初始化超时，保持空列表");
                    memoryList = new List<MemoryItem>();
                }
                else
                {
                    LogService.Debug("EneLedService已初始化，开始刷新设备...");

                    // 刷新设备列表
                    await _eneLedService.RefreshDevicesAsync();

                    // 获取DRAM设备列表
                    var devicesWithNames = _eneLedService.GetDramDevicesWithNames().ToList();
                    // ToList evaluates the device query once, so the logged count and the loop see
                    // the same devices.
                    LogService.Debug($"GetDramDevicesWithNames返回了 {devicesWithNames.Count} 个设备");

                    // 收集已配置的设备（第一次这些为空）
                    var batchParams = new List<EneLedService.DeviceEffectParam>();

                    // 创建新的内存列表
                    memoryList = new List<MemoryItem>();

                    // 遍历所有DRAM设备，创建MemoryItem
                    foreach (var (device, friendlyName) in devicesWithNames)
                    {
                        // Each device is handled on its own. A device with no effects still gets
                        // an item and may still have its checkbox restored.
                        LogService.Debug($"处理内存设备: Index={device.Index}, Name={device.Name}, FriendlyName={friendlyName}");

                        // Name uses the friendly name, which is also the key for the soft-memory
                        // lookup. The saved checkbox state, by contrast, is matched on
                        // device.Index.
                        var memoryItem = new MemoryItem
                        {
                            Name = friendlyName,
                            DeviceId = device.Index,
                            IsAvailable = true
                        };

                        // 检查是否有软记忆配置
                        var softMemoryConfig = _memorySoftMemoryConfig?.GetDeviceConfig(friendlyName);
                        // Soft memory counts only when a config exists and IsFirstTimeConfig is
                        // false. A null config store, a missing entry or a first-time entry all
                        // fall back to the device's own active mode.
                        bool hasSoftMemory = softMemoryConfig != null && !softMemoryConfig.IsFirstTimeConfig;
                        LogService.Debug($"设备 {friendlyName} 软记忆检查:");
                        LogService.Debug($"  - 软记忆配置对象: {(softMemoryConfig != null ? "存在" : "不存在")}");
                        if (softMemoryConfig != null)
                        {
                            LogService.Debug($"  - IsFirstTimeConfig: {softMemoryConfig.IsFirstTimeConfig}");
                            LogService.Debug($"  - 模式名称: {softMemoryConfig.ModeName}");
                            LogService.Debug($"  - 创建时间: {softMemoryConfig.CreatedAt}");
                            LogService.Debug($"  - 最后更新: {softMemoryConfig.LastUpdated}");
                        }
                        LogService.Debug($"  - 最终判断hasSoftMemory: {hasSoftMemory}");

                        // 获取设备的模式列表
                        var effects = _eneLedService.GetDeviceEffects(device.Index);

                        // A null or empty effect list skips both the effect entries and the
                        // restore queueing.
                        if (effects != null && effects.Count > 0)
                        {
                            LogService.Debug($"设备 {friendlyName} 有 {effects.Count} 个模式");

                            // 确定选中的模式：优先使用软记忆配置
                            string selectedModeName = null;

                            // selectedModeName may end up null. string.Equals with a null argument
                            // returns false, so then no effect entry is marked selected.
                            if (hasSoftMemory)
                            {
                                // 如果有软记忆配置，使用软记忆配置中的模式
                                selectedModeName = softMemoryConfig.ModeName;
                                LogService.Debug($"使用软记忆配置，选中模式: {selectedModeName}");
                            }
                            else
                            {
                                // 如果没有软记忆配置，使用设备内部的当前模式
                                selectedModeName = device.ActiveModeName;
                                LogService.Debug($"使用设备内部模式，当前激活模式: {selectedModeName}");
                            }

                            // 判断是否中文环境，用于模式名称多语言翻译
                            var currentCulture = System.Globalization.CultureInfo.CurrentUICulture;
                            // Any UI culture whose name starts with "zh", such as "zh-CN" or
                            // "zh-TW", gets translated names. Other cultures keep the raw effect
                            // names.
                            bool isChinese = currentCulture.Name.StartsWith("zh");

                            // 生成模式列表，标记选中状态
                            foreach (var effect in effects)
                            {
                                // 应用多语言翻译（仅中文环境）
                                string displayName = isChinese ? MapEffectNameToChinese(effect.Name) : effect.Name;

                                // 检查两种模式：1. 英文名称匹配 2. 已翻译的中文名称匹配
                                bool isSelected = effect.Name.Equals(selectedModeName, StringComparison.OrdinalIgnoreCase) ||
                                                displayName.Equals(selectedModeName, StringComparison.OrdinalIgnoreCase);
                                // Matching is case-insensitive against both the raw and the
                                // translated name. So a stored mode name works whether it was
                                // saved in English or as its Chinese display name.
                                LogService.Debug($"  - 模式: {effect.Name} -> {displayName}, 是否选中: {isSelected}");

                                // Entries keep the order in which the service returned the
                                // effects. Only a display name is stored, with no raw name or key.
                                memoryItem.LedEffects.Add(new MemoryLEDEffectItem
                                {
                                    DisplayName = displayName,  // 使用翻译后的名称
                                    IsSelected = isSelected       // 标记选中状态
                                });
                            }

                            // 检查原配置中是否有该设备的复选框状态
                            var originalDevice = _memoryDeviceConfig?.Devices?.FirstOrDefault(d => d.DeviceId == device.Index);

                            // 只有有软记忆配置且已勾选的设备才需要恢复
                            if (hasSoftMemory && originalDevice?.IsChecked == true)
                            {
                                // 收集配置（恢复软记忆）
                                LogService.Debug($"收集软记忆配置(已勾选设备): {friendlyName} (设备ID: {device.Index})");
                                // This is the only branch that queues a hardware restore, and it
                                // needs both soft memory and a checked saved entry. A null saved
                                // mode name becomes "Static". The color and speed values are cast
                                // to the parameter's byte and uint types.
                                batchParams.Add(new EneLedService.DeviceEffectParam
                                {
                                    DeviceIndex = device.Index,
                                    ModeName = softMemoryConfig.ModeName ?? "Static",
                                    ColorR = (byte)softMemoryConfig.ColorR,
                                    ColorG = (byte)softMemoryConfig.ColorG,
                                    ColorB = (byte)softMemoryConfig.ColorB,
                                    Speed = (uint)softMemoryConfig.Speed
                                });
                            }
                            else if (hasSoftMemory)
                            {
                                LogService.Debug($"设备 {friendlyName} 有软记忆但未勾选，启动时跳过硬件恢复");
                            }
                            else
                            {
                                LogService.Debug($"设备 {friendlyName} 无软记忆配置，使用设备内部模式");
                            }
                        }
                        else
                        {
                            LogService.Debug($"设备 {friendlyName} 没有模式信息");
                        }

                        // 恢复复选框状态
                        var checkedDevice = _memoryDeviceConfig?.Devices?.FirstOrDefault(d => d.DeviceId == device.Index);
                        // This repeats the originalDevice lookup and runs even when the device had
                        // no effects. A device with no saved entry stays unchecked.
                        if (checkedDevice?.IsChecked == true)
                        {
                            memoryItem.IsChecked = true;
                            LogService.Debug($"恢复内存设备 {friendlyName} (DeviceId={device.Index}) 选中状态: IsChecked=true");
                        }

                        // Items are added in the order the service lists the devices.
                        memoryList.Add(memoryItem);
                    }

                    LogService.Debug($"最终内存列表包含 {memoryList.Count} 个设备");

                    // 批量设置有配置的设备（不保存配置）
                    if (batchParams.Count > 0)
                    {
                        LogService.Debug($"准备批量恢复 {batchParams.Count} 个设备的软记忆配置");
                        // A snapshot of the queued parameters is passed to the background task.
                        var batchParamsCopy = new List<EneLedService.DeviceEffectParam>(batchParams);
                        // The returned task is discarded, so MemoryOptions can be published before
                        // the hardware restore ends. Exceptions inside the task are not seen by
                        // this method's catch.
                        _ = Task.Run(async () =>
                        {
                            foreach (var param in batchParamsCopy)
                            {
                                LogService.Debug($"正在恢复 DeviceId={param.DeviceIndex} ({param.ModeName})");
                                // Each device is sent as its own one-element batch and awaited in
                                // turn, so devices are restored one after another in list order.
                                await _eneLedService.SetEffectBatchAsync(new List<EneLedService.DeviceEffectParam> { param });
                            }
                            LogService.Debug("所有设备的软记忆配置已恢复");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"初始化内存选项失败: {ex.Message}");
                LogService.Error($"异常堆栈: {ex.StackTrace}");
                // Any items built before the exception are dropped and an empty list is published.
                memoryList = new List<MemoryItem>();
            }

            // 回到UI线程更新MemoryOptions
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // MemoryOptions gets a whole new collection instead of changes to the old one. The
                // assignment runs through the application dispatcher so that bound views update on
                // the UI thread.
                MemoryOptions = new System.Collections.ObjectModel.ObservableCollection<MemoryItem>(memoryList);
            });

            LogService.Debug($"=== 内存选项初始化完成 ===");
        }

        private static class EffectKeys
        {
            public const string SingleColor = "SingleColor";
            public const string Rainbow = "Rainbow";
            public const string Serial = "Serial";
            public const string Breath = "Breath";
            public const string Music1 = "Music1";
            public const string Twink = "Twink";
            public const string ShootingStar = "ShootingStar";
            public const string Pulsation = "Pulsation";
            public const string Aurora = "Aurora";
            public const string OffArgb = "OffArgb";
        }
    }
}
