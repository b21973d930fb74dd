/*
 * Restores the lighting of memory modules. HandleSoftMemory reads the saved mode values from the
 * ini service and appends a matching LEDEffectItem to each module's LedEffects.
 * HandleMemorySoftMemory publishes the module list to the UI on the dispatcher and works out each
 * module's device index, from a name cache, a DimmId match or 0. It then turns every selected
 * effect into a DeviceEffectParam and sends the whole batch through _eneLedService on the thread
 * pool after a 2 second delay. Both methods pass each item to SaveMemoryItemToConfig.
 */
#pragma warning disable CS8022
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using Prism.Mvvm;
using JALRELIX.V2.Config.CLib;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Core.Serial;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using static JALRELIX.V2.Config.LightAdjustment.LightAdjustmentConfigFactory;
using static JALRELIX.V2.Services.LightAdjustment.EneLedService;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节视图模型
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        #region 软记忆内存处理
        /// <summary>
        /// 软记忆内存处理（直接从传入的内存列表，不使用MemoryOptions）
        /// </summary>
        /// <param name="memoryList">传入的内存列表</param>
        private void HandleMemorySoftMemory(List<MemoryItem> memoryList)
        {
            // memoryList must not be null, since Count is read here before anything else.
            LogService.Debug($"接收到内存列表，直接处理 {memoryList.Count} 个内存设备");
            
            // 在UI线程中更新MemoryOptions和事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke blocks until this lambda has run, so MemoryOptions is already
                // replaced before the device indices below are resolved.
                LogService.Debug($"在UI线程中更新MemoryOptions: {memoryList.Count} 个设备");
                
                // 使用传入的内存列表更新MemoryOptions
                MemoryOptions = new ObservableCollection<MemoryItem>(memoryList);
                
                // 订阅每个内存设备的属性变化事件
                foreach (var memoryItem in MemoryOptions)
                {
                    memoryItem.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(MemoryItem.IsChecked))
                        {
                            LogService.Debug($"内存设备 {memoryItem.Name} IsChecked状态变化: {memoryItem.IsChecked}");
                            // Any IsChecked toggle on any module recomputes the select-all state.
                            UpdateMemorySelectAllState();
                        }
                    };
                }
                
                // 记录 HasMemoryDevices 当前值
                LogService.Debug($"HasMemoryDevices自动更新为: {HasMemoryDevices}");
                
                // 从已勾选设备恢复 MemoryLEDEffects
                var checkedMemory = MemoryOptions.FirstOrDefault(m => m.IsChecked);
                // Only the first checked module is used. If none is checked, or its LedEffects is
                // empty, MemoryLEDEffects keeps its previous contents.
                if (checkedMemory != null && checkedMemory.LedEffects.Count > 0)
                {
                    LogService.Debug($"从已勾选设备 {checkedMemory.Name} 恢复 MemoryLEDEffects ({checkedMemory.LedEffects.Count} 项)");
                    // The collection is cleared first so that it mirrors that one module's effects
                    // exactly.
                    MemoryLEDEffects.Clear();
                    foreach (var effect in checkedMemory.LedEffects)
                    {
                        MemoryLEDEffects.Add(effect);
                    }
                }
            });
            
            // A device index is resolved in a fixed order: the name cache first, then an
            // _eneDevices entry whose DimmId equals the module's position in memoryList, then 0.
            // For example, the third module in the list (position 2) takes the Index of the device
            // with DimmId 2.
            foreach (var memory in memoryList)
            {
                // 使用缓存的设备索引
                if (_cachedDeviceIndices.TryGetValue(memory.Name, out int cachedIndex))
                {
                    // The cache is keyed by Name, so two modules reporting the same name share one
                    // index.
                    memory.DeviceIndex = cachedIndex;
                    LogService.Debug($"从缓存恢复内存设备 {memory.Name} 的索引: {cachedIndex}");
                }
                else
                {
                    // 尝试从设备信息中匹配
                    var device = _eneDevices.FirstOrDefault(d => 
                        d.DimmId == memoryList.IndexOf(memory));
                        
                    if (device != null)
                    {
                        memory.DeviceIndex = device.Index;
                        _cachedDeviceIndices[memory.Name] = device.Index;
                        LogService.Debug($"从设备信息匹配内存设备 {memory.Name} 的索引: {device.Index}");
                    }
                    else
                    {
                        LogService.Debug($"内存设备 {memory.Name} 未找到设备索引，使用默认值 0");
                        // The fallback 0 is not cached, so a later call tries the DimmId match
                        // again for this module.
                        memory.DeviceIndex = 0;
                    }
                }
                    
                // 保存MemoryItem到配置文件
                SaveMemoryItemToConfig(memory);
            }
            
            // 延迟执行2秒后批量下发
            if (memoryList.Count > 0)
            {
                LogService.Debug($"准备批量下发 {memoryList.Count} 个内存设备的配置（延迟1秒）");
                
                // 使用Task.Run实现异步延迟，避免死锁
                var batchParams = new List<DeviceEffectParam>();
                foreach (var memory in memoryList)
                {
                    // The index is read from the cache rather than from memory.DeviceIndex. A
                    // module that fell back to 0 above is not cached and therefore also gets 0
                    // here.
                    var deviceIndex = !_cachedDeviceIndices.TryGetValue(memory.Name, out var cachedIndex) ? 0 : cachedIndex;
                    
                    foreach (var item in memory.LedEffects)
                    {
                        // Only effects marked IsSelected are sent; the others are skipped.
                        if (!item.IsSelected)
                        {
                            continue;
                        }
                        // The Dual parameter holds a trigger-time code from 1 to 6 that maps to a
                        // time string. For example, code 3 gives "2min". A missing key uses the
                        // fallback 1 and gives "5s", as does any unlisted code.
                        int triggerTime = GetModeParameterValue<int>(item.ModeParameters, ConfigFactoryConstants.Dual, 1);
                        object timeValue = triggerTime switch
                        {
                            1 => "5s",
                            2 => "1min",
                            3 => "2min",
                            4 => "8s",
                            5 => "15s",
                            6 => "30s",
                            _ => "5s"
                        };
                        
                        // The parameters are copied into a new dictionary, so adding Time does not
                        // alter item.ModeParameters. The same copy is passed as both AdvanceConfig
                        // and ModeParameters.
                        var modeParams = new Dictionary<string, object>();
                        foreach (var param in item.ModeParameters)
                        {
                            modeParams[param.Key] = param.Value;
                        }
                        // This overwrites any Time value already present in the copied parameters.
                        modeParams[ConfigFactoryConstants.Time] = timeValue;
                        
                        // Colours come from the module's SelectedColors, so every effect of one
                        // module is sent with the same colours.
                        var selectedColors = memory.SelectedColors;
                        var colors = new List<uint>();
                        
                        foreach (var color in selectedColors)
                        {
                            colors.Add(color);
                        }
                        
                        var effectType = _eneLedService.GetEffectTypeFromConfigKey(item.ConfigKey);
                        // When a key is absent, the fallbacks are brightness 4, speed 1 and
                        // direction 0.
                        var deviceParam = new DeviceEffectParam
                        {
                            DeviceIndex = (uint)deviceIndex,
                            EffectType = effectType,
                            Brightness = GetModeParameterValue<int>(item.ModeParameters, ConfigFactoryConstants.Brightness, 4),
                            Speed = GetModeParameterValue<int>(item.ModeParameters, ConfigFactoryConstants.Speed, 1),
                            Direction = GetModeParameterValue<int>(item.ModeParameters, ConfigFactoryConstants.Direction, 0),
                            Colors = colors.ToArray(),
                            RandomColor = false,
                            AdvanceConfig = modeParams,
                            ModeParameters = modeParams,
                            IsColorful = false,
                            IsBrightColor = false,
                            ApplyImmediately = false
                        };
                        
                        batchParams.Add(deviceParam);
                    }
                }
                
                // 复制batchParams以避免lambda表达式中的捕获问题
                var batchParamsCopy = new List<DeviceEffectParam>(batchParams);
                
                // The copy is a new list, but it holds the same DeviceEffectParam objects as
                // batchParams.
                LogService.Debug($"批量下发参数数量: {batchParamsCopy.Count}");
                
                // 使用Task.Run异步执行延迟和设置，避免死锁
                _ = Task.Run(async () =>
                {
                    // The task is not awaited, so this method returns at once and the batch goes
                    // out about 2 seconds later. A failure is only logged.
                    try
                    {
                        await Task.Delay(2000);
                        LogService.Debug("开始批量恢复软记忆配置");
                        
                        // All collected effects are sent in one batch call, rather than one call
                        // per effect.
                        await _eneLedService.SetEffectBatchAsync(batchParamsCopy);
                        
                        LogService.Debug("批量软记忆恢复完成");
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged; the stack trace is dropped.
                        LogService.Error("批量软记忆恢复失败: " + ex.Message);
                    }
                });
                
                LogService.Debug("内存设备配置下发已启动，异步处理中");
            }
            
            // 检查内存设备配置
            LogService.Debug($"内存设备处理完成，共处理 {memoryList.Count} 个设备");
            // This loop only logs; the actual sending happens in the delayed task above.
            foreach (var memory in memoryList)
            {
                LogService.Debug($"内存设备 {memory.Name} 配置已处理，等待批量下发");
            }
        }
        #endregion
        
        #region 软记忆逻辑处理
        /// <summary>
        /// 处理软记忆逻辑，从保存的配置文件恢复每个内存设备的灯光效果
        /// </summary>
        private void HandleSoftMemory(List<MemoryItem> memoryList)
        {
            // memoryList must not be null. MemoryLEDEffects is cleared next, but each module's own
            // LedEffects is not cleared, so the effects found here are appended to whatever it
            // already holds.
            LogService.Debug($"开始处理{memoryList.Count}个内存设备的软记忆恢复");
            
            // 先清空所有旧的LED效果，避免残留
            MemoryLEDEffects.Clear();
            
            foreach (var memory in memoryList)
            {
                LogService.Debug($"开始处理内存设备: {memory.Name}");
                
                // 保存内存项到配置文件
                SaveMemoryItemToConfig(memory);
                
                // 检查并恢复内存设备配置
                var memoryNode = _softMemoryNode.FirstOrDefault(m => m.Name == memory.Name);

                // The node is matched by Name. A module with no node is still saved above but gets
                // no effects restored.
                if (memoryNode != null)
                {
                    // 从ini文件查询所有设备模式的配置项
                    var deviceModeConfigs = new Dictionary<string, object>
                    {
                        { ConfigFactoryConstants.Color, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.Color) },
                        { ConfigFactoryConstants.TriggerMode, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.TriggerMode) },
                        { ConfigFactoryConstants.EventMode, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.EventMode) },
                        { ConfigFactoryConstants.InferenceMode, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.InferenceMode) },
                        { ConfigFactoryConstants.StreamMode, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.StreamMode) },
                        { ConfigFactoryConstants.Dual, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.Dual) },
                        { ConfigFactoryConstants.Triple, _iniService.GetCurrentValue(Constants.LightAdjustmentMemory, ConfigFactoryConstants.Triple) }
                    };

                    // 处理每个模式配置
                    foreach (var effect in memoryNode.LEDEffectItems)
                    {
                        // The seven ini values are read again for every module, yet they do not
                        // depend on the module, so every module with a node gets the same mode
                        // settings. An effect is restored only when it is selected in the node and
                        // its Key is one of those seven.
                        if (effect.IsSelected && deviceModeConfigs.ContainsKey(effect.Key))
                        {
                            var modeConfigValue = deviceModeConfigs[effect.Key];
                            // If the ini value is null, the ?. keeps selectedMode null, and the
                            // empty check below then rejects it.
                            string? selectedMode = modeConfigValue?.ToString();

                            LogService.Debug($"检测到已选中的模式: {effect.Key}, 配置值: {selectedMode}");

                            if (!string.IsNullOrEmpty(selectedMode))
                            {
                                // 使用简化的配置解析方法
                                var config = LightAdjustmentConfigFactory.ParseModeConfig(effect.Key, selectedMode);
                                // A null result from ParseModeConfig means the stored value could
                                // not be parsed; the effect is logged and skipped.
                                if (config != null)
                                {
                                    LogService.Debug($"使用简化配置解析方法解析{effect.Key}配置成功: {config.Key}");
                                    LogService.Debug($"配置参数: {(int)config.Brightness}, {(int)config.Speed}, {config.TriggerTime} trigger, {(int)config.Direction}, {config.IsColorful}, {config.IsBrightColor}");

                                    // 从配置中添加LED效果到内存设备的LedEffects集合
                                    var ledEffect = new LEDEffectItem
                                    {
                                        Key = effect.Key,
                                        DisplayName = effect.DisplayName,
                                        IsSelected = true,
                                        ModeParameters = new Dictionary<string, object>
                                        {
                                            { ConfigFactoryConstants.Brightness, (int)config.Brightness },
                                            { ConfigFactoryConstants.Speed, (int)config.Speed },
                                            { ConfigFactoryConstants.Direction, (int)config.Direction },
                                            { ConfigFactoryConstants.Dual, config.TriggerTime }
                                        }
                                    };
                                    // The keys written above are Brightness, Speed, Direction and
                                    // Dual. These are the keys HandleMemorySoftMemory reads back
                                    // when it builds the batch, with Dual carrying TriggerTime as
                                    // the trigger-time code.
                                    LogService.Debug($"添加LED效果到内存设备: {effect.Key}");
                                    
                                    memory.LedEffects.Add(ledEffect);
                                }
                                else
                                {
                                    LogService.Debug($"简化配置解析方法解析{effect.Key}配置失败");
                                }
                            }
                            else
                            {
                                // Reached when the ini value for this key is null or empty.
                                LogService.Debug($"未找到模式 {effect.Key} 的配置");
                            }
                        }
                    }
                }
                }
            
            LogService.Debug($"软记忆逻辑处理完成，共处理{memoryList.Count}个内存设备");
        }
      
        #endregion

    }
}
