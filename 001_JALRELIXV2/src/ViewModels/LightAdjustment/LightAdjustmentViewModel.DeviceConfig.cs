/*
 * Persists per-board port selections, per-port and multi-port lighting settings, and memory-module
 * lighting settings as JSON files, and pushes colour changes to the lighting hardware.
 * Board-specific load methods fill `_x870EDeviceConfig`, `_x870ADeviceConfig` or
 * `_ma07DeviceConfig` from disk or defaults, and the matching save methods rebuild those objects
 * from `InterfaceOptions` before writing. `HandleDeviceConfigurationChange` reacts to the checked
 * port count. It saves the settings of the port being left, then loads either one port's cached
 * `DeviceLightingConfig` or the shared multi-device file into the view model through
 * `LoadConfigurationToViewModel`. Memory settings keep two files in step: the device list with
 * per-id mode configs, and a name-keyed soft-memory file that is rewritten on each mode save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Prism.Mvvm;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节功能的视图模型
    /// 负责管理灯光调节功能的用户界面数据绑定
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        /// <summary>
        /// 更新硬件颜色
        /// 根据当前模式类型调用相应的设置方法
        /// </summary>
        private async Task UpdateHardwareColor()
        {
            // The hardware work is started with `Task.Run` and not awaited, so callers awaiting
            // this method resume at once, before any colour reaches the device. Errors surface
            // only in the log.
            _ = Task.Run(async () =>
            {
                // Serialises this work with every other holder of `_hardwareSettingLock`, so rapid
                // colour changes reach the controller one at a time in lock order.
                await _hardwareSettingLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // 获取SelectedColor的当前值（与HSV色盘同步）
                    var currentColor = this.SelectedColor;
                    LogService.Debug($"UpdateHardwareColor: 使用当前SelectedColor - RGB({currentColor.R},{currentColor.G},{currentColor.B})");

                    // Only mode 0 and modes 3, 4, 6 and 7 take a colour; every other mode only
                    // writes a log line, and nothing is sent.
                    switch (this.lightingModeConfig.LightingItem)
                    {
                        case 0: // 单彩变幻模式 - 单色
                            LogService.Debug($"UpdateHardwareColor: SingleColor模式设置颜色 - RGB({currentColor.R},{currentColor.G},{currentColor.B})");
                            await _lightingController.SetSingleColorAsync(currentColor.R, currentColor.G, currentColor.B).ConfigureAwait(false);
                            break;

                        case 3: // 多彩呼吸模式
                        case 4: // 七彩极光（雷达模式）
                        case 6: // 幻彩星空（圆运动模式）
                        case 7: // 多彩满天星
                            LogService.Debug($"UpdateHardwareColor: 模式{this.lightingModeConfig.LightingItem}设置颜色 - RGB({currentColor.R},{currentColor.G},{currentColor.B})");
                            // For effect modes the colour is sent first, then the code waits 10
                            // ms, then re-enables the current mode. For example, in mode 4 with
                            // RGB(255,0,0), the red colour is stored and the radar effect is
                            // restarted so it picks up the new colour.
                            await _lightingController.UpdateColorForEffectModeAsync(currentColor.R, currentColor.G, currentColor.B, this.lightingModeConfig.LightingItem).ConfigureAwait(false);
                            await Task.Delay(10).ConfigureAwait(false);
                            await ReEnableCurrentModeAsync().ConfigureAwait(false);
                            break;

                        default:
                            LogService.Debug($"模式 {this.lightingModeConfig.LightingItem} 不支持颜色调整");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the exception is not rethrown out of the
                    // background task.
                    LogService.Error("颜色更新失败: " + ex.Message);
                }
                finally
                {
                    // Released in `finally` so that a controller failure does not leave later
                    // colour updates waiting forever.
                    _hardwareSettingLock.Release();
                }
            });
        }
        /// <summary>
        /// 配置项属性改变事件处理
        /// 当配置项名称或选中状态改变时自动保存配置
        /// </summary>
        /// <param name="sender">发送事件的对象</param>
        /// <param name="e">属性改变事件参数</param>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 监听配置项变化，自动保存
            if (e.PropertyName == nameof(ConfigurationItem.Name) ||
                e.PropertyName == nameof(ConfigurationItem.IsSelected))
            {
                // Any rename or selection change rewrites the whole configuration list file. Other
                // property changes on an item are ignored here.
                SaveConfig();
            }
        }
        /// <summary>
        /// 保存配置到文件
        /// 将当前配置列表保存到JSON文件
        /// </summary>
        private void SaveConfig()
        {
            // A new list is built from the current items so that the saved object holds its own
            // list of references, not the observable collection itself.
            settingConfig.Configurations = new List<ConfigurationItem>(this.Configurations);
            settingConfig.Save(_configFilePath);
        }
        #region X870E设备配置管理

        /// <summary>
        /// 加载X870E设备配置
        /// </summary>
        private void LoadX870EDeviceConfig()
        {
            try
            {
                // A missing file is treated as a first run: defaults are built and a save is
                // attempted. A file that exists but cannot be read or parsed falls to the `catch`
                // block.
                if (File.Exists(_x870EDeviceConfigFilePath))
                {
                    string json = File.ReadAllText(_x870EDeviceConfigFilePath);
                    // The deserializer can yield null, for example when the file contains only
                    // `null`. The `?.` check below is what keeps the B850A trimming from throwing
                    // in that case.
                    _x870EDeviceConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<X870EDeviceConfig>(json);
                    LogService.Debug($"加载X870E设备配置成功: {_x870EDeviceConfigFilePath}");
                }
                else
                {
                    // 创建默认配置
                    _x870EDeviceConfig = new X870EDeviceConfig
                    {
                        IsMainboardSelectAll = false,
                        Devices = new List<X870EDeviceItem>
                        {
                            new X870EDeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                            new X870EDeviceItem { Name = "5V_ARGB_2", IsChecked = false },
                            new X870EDeviceItem { Name = "5V_ARGB_3", IsChecked = false },
                            new X870EDeviceItem { Name = "MOS_5VARGB", IsChecked = false }
                        }
                    };
                    // 保存默认配置
                    SaveX870EDeviceConfig();
                    // The preceding save writes only when the board is X870E and
                    // `InterfaceOptions` exists. It then replaces the default list with the UI
                    // items, so the four-port default is what stays in memory only when no save
                    // happens.
                    LogService.Debug("创建X870E设备默认配置");
                }

                // B850A 型号：从设备列表中移除 MOS_5VARGB（不使用该设备）
                if (IsB850APhantomLinkMotherboard)
                {
                    // The port is removed from the in-memory list only and is not written back
                    // here. A saved file for this board can still list it and will be trimmed
                    // again on each load.
                    if (_x870EDeviceConfig?.Devices != null)
                    {
                        // The name match ignores case, so `mos_5vargb` in a hand-edited file is
                        // removed too. `RemoveAll` drops every matching entry, including
                        // duplicates.
                        _x870EDeviceConfig.Devices.RemoveAll(d => 
                            string.Equals(d.Name, "MOS_5VARGB", StringComparison.OrdinalIgnoreCase));
                        LogService.Debug("B850A PhantomLink: 已从设备列表中移除MOS_5VARGB");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read, parse or trimming failure ends here and replaces the whole
                // configuration with the same four-port default that the missing-file path builds.
                // The default is not saved.
                LogService.Error($"加载X870E设备配置失败: {ex.Message}");
                // 出错时创建默认配置
                _x870EDeviceConfig = new X870EDeviceConfig
                {
                    IsMainboardSelectAll = false,
                    Devices = new List<X870EDeviceItem>
                    {
                        new X870EDeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                        new X870EDeviceItem { Name = "5V_ARGB_2", IsChecked = false },
                        new X870EDeviceItem { Name = "5V_ARGB_3", IsChecked = false },
                        new X870EDeviceItem { Name = "MOS_5VARGB", IsChecked = false }
                    }
                };

                // 即使出错，B850A 型号也要移除 MOS_5VARGB
                if (IsB850APhantomLinkMotherboard)
                {
                    // The list here is always the one just created, so no null check is needed
                    // before trimming.
                    _x870EDeviceConfig.Devices.RemoveAll(d => 
                        string.Equals(d.Name, "MOS_5VARGB", StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// 保存X870E设备配置
        /// </summary>
        private void SaveX870EDeviceConfig()
        {
            try
            {
                // Nothing is written unless the board is X870E and the interface list exists; on
                // other boards this call has no effect.
                if (IsX870EMotherboard && InterfaceOptions != null)
                {
                    // 从InterfaceOptions中更新设备配置
                    _x870EDeviceConfig.IsMainboardSelectAll = IsMainboardSelectAll;
                    // The stored device list is rebuilt from the UI items in their current order,
                    // which discards any entry the UI does not show.
                    _x870EDeviceConfig.Devices = InterfaceOptions.Select(item => new X870EDeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();

                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_x870EDeviceConfig, Newtonsoft.Json.Formatting.Indented);
                    // The whole file is overwritten on each save. An I/O failure is logged and
                    // swallowed, so callers never see it.
                    File.WriteAllText(_x870EDeviceConfigFilePath, json);
                    LogService.Debug($"保存X870E设备配置成功: {_x870EDeviceConfigFilePath}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"保存X870E设备配置失败: {ex.Message}");
            }
        }

        #endregion

        #region X870A设备配置管理

        /// <summary>
        /// 加载X870A设备配置
        /// </summary>
        private void LoadX870ADeviceConfig()
        {
            try
            {
                // Same load flow as the X870E variant, with a three-port default and no
                // board-specific trimming.
                if (File.Exists(_x870ADeviceConfigFilePath))
                {
                    string json = File.ReadAllText(_x870ADeviceConfigFilePath);
                    // A null result from the deserializer is stored as is; nothing in this method
                    // checks it.
                    _x870ADeviceConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<X870ADeviceConfig>(json);
                    LogService.Debug($"加载X870A设备配置成功: {_x870ADeviceConfigFilePath}");
                }
                else
                {
                    // X870A不需要显示MOS_5VARGB设备
                    _x870ADeviceConfig = new X870ADeviceConfig
                    {
                        IsMainboardSelectAll = false,
                        Devices = new List<X870ADeviceItem>
                        {
                            new X870ADeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                            new X870ADeviceItem { Name = "5V_ARGB_2", IsChecked = false },
                            new X870ADeviceItem { Name = "5V_ARGB_3", IsChecked = false }
                        }
                    };
                    // 保存默认配置
                    SaveX870ADeviceConfig();
                    // As with X870E, the preceding save writes only on an X870A board with
                    // `InterfaceOptions` present, and in that case it replaces the default list.
                    LogService.Debug("创建X870A设备默认配置");
                }
            }
            catch (Exception ex)
            {
                // Read or parse failures fall back to the three-port default, kept in memory only.
                LogService.Error($"加载X870A设备配置失败: {ex.Message}");
                // 出错时创建默认配置
                _x870ADeviceConfig = new X870ADeviceConfig
                {
                    IsMainboardSelectAll = false,
                    Devices = new List<X870ADeviceItem>
                    {
                        new X870ADeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                        new X870ADeviceItem { Name = "5V_ARGB_2", IsChecked = false },
                        new X870ADeviceItem { Name = "5V_ARGB_3", IsChecked = false }
                    }
                };
            }
        }

        /// <summary>
        /// 保存X870A设备配置
        /// </summary>
        private void SaveX870ADeviceConfig()
        {
            try
            {
                // Writes only for an X870A board with a populated interface list, copying each UI
                // item's name and checked state.
                if (IsX870AMotherboard && InterfaceOptions != null)
                {
                    // 从InterfaceOptions中更新设备配置
                    _x870ADeviceConfig.IsMainboardSelectAll = IsMainboardSelectAll;
                    _x870ADeviceConfig.Devices = InterfaceOptions.Select(item => new X870ADeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();

                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_x870ADeviceConfig, Newtonsoft.Json.Formatting.Indented);
                    // The file is overwritten in full; failures are logged and not thrown.
                    File.WriteAllText(_x870ADeviceConfigFilePath, json);
                    LogService.Debug($"保存X870A设备配置成功: {_x870ADeviceConfigFilePath}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"保存X870A设备配置失败: {ex.Message}");
            }
        }

        #endregion

        #region MA07设备配置管理

        /// <summary>
        /// 加载MA07设备配置
        /// </summary>
        private void LoadMA07DeviceConfig()
        {
            try
            {
                // Same load flow again, with a two-port default.
                if (File.Exists(_ma07DeviceConfigFilePath))
                {
                    string json = File.ReadAllText(_ma07DeviceConfigFilePath);
                    _ma07DeviceConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<MA07DeviceConfig>(json);
                    LogService.Debug($"加载MA07设备配置成功: {_ma07DeviceConfigFilePath}");
                }
                else
                {
                    // 创建默认配置：仅兼容 5V_ARGB_1 和 5V_ARGB_2
                    _ma07DeviceConfig = new MA07DeviceConfig
                    {
                        IsMainboardSelectAll = false,
                        Devices = new List<MA07DeviceItem>
                        {
                            new MA07DeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                            new MA07DeviceItem { Name = "5V_ARGB_2", IsChecked = false }
                        }
                    };
                    // Writes only when `IsMA07Motherboard` is true and `InterfaceOptions` exists;
                    // otherwise the default stays unsaved.
                    SaveMA07DeviceConfig();
                    LogService.Debug("创建MA07设备默认配置");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"加载MA07设备配置失败: {ex.Message}");
                // Load failures fall back to the same two-port default without saving it.
                _ma07DeviceConfig = new MA07DeviceConfig
                {
                    IsMainboardSelectAll = false,
                    Devices = new List<MA07DeviceItem>
                    {
                        new MA07DeviceItem { Name = "5V_ARGB_1", IsChecked = true },
                        new MA07DeviceItem { Name = "5V_ARGB_2", IsChecked = false }
                    }
                };
            }
        }

        /// <summary>
        /// 保存MA07设备配置
        /// </summary>
        private void SaveMA07DeviceConfig()
        {
            try
            {
                // Skipped unless the board is MA07 and the interface list is present.
                if (IsMA07Motherboard && InterfaceOptions != null)
                {
                    _ma07DeviceConfig.IsMainboardSelectAll = IsMainboardSelectAll;
                    _ma07DeviceConfig.Devices = InterfaceOptions.Select(item => new MA07DeviceItem
                    {
                        Name = item.Name,
                        IsChecked = item.IsChecked
                    }).ToList();

                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_ma07DeviceConfig, Newtonsoft.Json.Formatting.Indented);
                    // The file is replaced with the indented JSON of the rebuilt list.
                    File.WriteAllText(_ma07DeviceConfigFilePath, json);
                    LogService.Debug($"保存MA07设备配置成功: {_ma07DeviceConfigFilePath}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"保存MA07设备配置失败: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// 处理X870E设备配置变更
        /// 统一管理单选、多选和保存逻辑
        /// </summary>
        private void HandleDeviceConfigurationChange()
        {
            // Only the three board families with per-port files take part; any other board, or a
            // missing interface list, leaves the state as it is.
            if ((!IsX870EMotherboard && !IsX870AMotherboard && !IsMA07Motherboard) || InterfaceOptions == null)
            {
                return;
            }

            // Only the count of checked ports decides the path: one loads that port's own
            // settings, several load the shared multi-device settings, and none only saves.
            var checkedDevices = InterfaceOptions.Where(item => item.IsChecked).ToList();
            int checkedCount = checkedDevices.Count;

            if (checkedCount == 1)
            {
                // 单选模式：加载选中设备的配置
                string selectedDeviceName = checkedDevices[0].Name;

                // 切换设备前，先保存之前设备的配置
                if (!string.IsNullOrEmpty(_currentSingleSelectedDevice) &&
                    _currentSingleSelectedDevice != selectedDeviceName)
                {
                    // When one port is replaced directly by another, the call here is the
                    // multi-device save, not a save to the previous port's file.
                    SaveMultiDeviceConfiguration();
                }

                // The tracker records which port's settings are on screen, so the next change
                // knows where to save them.
                _currentSingleSelectedDevice = selectedDeviceName;
                LoadDeviceConfiguration(selectedDeviceName);
                LogService.Debug($"加载单设备配置: {selectedDeviceName}");
            }
            else if (checkedCount > 1)
            {
                // 多选模式：保存当前单选设备的配置，然后使用多设备配置
                if (!string.IsNullOrEmpty(_currentSingleSelectedDevice))
                {
                    // Example: ports 5V_ARGB_1 alone, then 5V_ARGB_2 also checked. The count
                    // becomes 2, so 5V_ARGB_1's on-screen settings go to its own file before the
                    // view switches to multi-device settings.
                    SaveCurrentConfigurationToDevice(_currentSingleSelectedDevice);
                }

                // Cleared so that later changes do not save multi-device values into the old
                // single port's file.
                _currentSingleSelectedDevice = null;
                InitializeLightingModeViewConfiguration();
                LogService.Debug($"多设备勾选({checkedCount}个)，重新初始化配置");
            }
            else
            {
                // 没有选中设备：保存当前状态并隐藏lightingModeView
                if (!string.IsNullOrEmpty(_currentSingleSelectedDevice))
                {
                    // The settings on screen belong to the last single port, so they go back to
                    // that port's file.
                    SaveCurrentConfigurationToDevice(_currentSingleSelectedDevice);
                }
                else if (checkedCount == 0)
                {
                    // In this branch the count is always 0, so this runs whenever no single port
                    // was being tracked, saving the multi-device settings instead.
                    SaveMultiDeviceConfiguration();
                }

                // Example: after the two-port case above, unchecking both saves the multi-device
                // settings here. Checking 5V_ARGB_2 alone afterwards then loads its file without
                // saving any port first.
                _currentSingleSelectedDevice = null;
                LogService.Debug("没有设备被勾选，隐藏lightingModeView");
            }
        }

        /// <summary>
        /// 加载设备配置到ViewModel属性（用于X870E多设备功能）
        /// </summary>
        private void LoadDeviceConfiguration(string deviceName)
        {
            try
            {
                // When a named configuration page is loaded, its data takes priority and per-port
                // settings are not applied.
                if (_currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    LogService.Debug($"配置页数据已加载，跳过设备 {deviceName} 配置加载");
                    return;
                }

                var deviceConfigPaths = GetDeviceConfigPaths();
                // Only names returned by `GetDeviceConfigPaths` can be loaded; an unknown name is
                // logged and leaves the view model unchanged.
                if (!deviceConfigPaths.ContainsKey(deviceName))
                {
                    LogService.Error($"未找到设备 {deviceName} 的配置路径");
                    return;
                }

                string configPath = deviceConfigPaths[deviceName];

                // Each port's file is read at most once and then served from
                // `_deviceConfigurations`. `SaveCurrentConfigurationToDevice` keeps that cache
                // current, so edits to the file on disk are not picked up while the cache entry
                // exists.
                if (!_deviceConfigurations.ContainsKey(deviceName))
                {
                    _deviceConfigurations[deviceName] = DeviceLightingConfig.Load(configPath);
                }

                var deviceConfig = _deviceConfigurations[deviceName];
                // Raised while values are copied, so code that checks this flag can tell
                // load-driven property changes from user edits.
                _isLoadingConfiguration = true;
                // `Invoke` runs synchronously on the UI thread, so the flag is still set while the
                // bound properties change and is cleared only after the copy is complete.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadConfigurationToViewModel(deviceConfig);
                    LogService.Debug($"加载设备 {deviceName} 配置完成: 模式={deviceConfig.LightingItem}, 亮度={deviceConfig.SelectedBrightness}, 速度={deviceConfig.SelectedSpeed}");
                });
                _isLoadingConfiguration = false;
            }
            catch (Exception ex)
            {
                LogService.Error($"加载设备配置失败: {ex.Message}");
                // Reset here as well so a failed load does not leave the flag stuck at true.
                _isLoadingConfiguration = false;
            }
        }

        #region 内存配置

        /// <summary>
        /// 初始化内存配置
        /// </summary>
        private void InitializeMemoryConfig()
        {
            try
            {
                LogService.Debug($"加载内存配置文件: {_memoryDeviceConfigFilePath}");
                // The device list and the per-id mode configs come from this file; the soft-memory
                // file is loaded separately below.
                _memoryDeviceConfig = MemoryDeviceConfig.Load(_memoryDeviceConfigFilePath);
                
                LogService.Debug($"内存配置加载完成，设备数量: {_memoryDeviceConfig.Devices.Count}");
                LogService.Debug($"内存全选状态: {_memoryDeviceConfig.IsMemorySelectAll}");
                LogService.Debug($"内存模式配置数量: {_memoryDeviceConfig.DeviceModeConfigs.Count}");
                
                LogService.Debug($"加载内存软记忆配置文件: {_memorySoftMemoryConfigFilePath}");
                // A failure here still reaches the `catch` below, which discards the device config
                // loaded just above as well.
                _memorySoftMemoryConfig = MemorySoftMemoryConfig.Load(_memorySoftMemoryConfigFilePath);
                
                LogService.Debug($"内存软记忆配置加载完成，设备数量: {_memorySoftMemoryConfig.DeviceConfigs.Count}");
                
                // This loop only logs each stored device's mode, brightness and speed; it changes
                // nothing.
                foreach (var deviceName in _memorySoftMemoryConfig.GetConfiguredDeviceNames())
                {
                    var deviceSoftMemory = _memorySoftMemoryConfig.GetDeviceConfig(deviceName);
                    LogService.Debug($"软记忆设备 {deviceName}: 模式={deviceSoftMemory.ModeName}, 亮度={deviceSoftMemory.Brightness}, 速度={deviceSoftMemory.Speed}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"初始化内存配置失败: {ex.Message}");
                // Both configs are replaced with empty objects, so the memory UI starts with no
                // stored devices or modes rather than with null references.
                _memoryDeviceConfig = new MemoryDeviceConfig();
                _memorySoftMemoryConfig = new MemorySoftMemoryConfig();
            }
        }

        /// <summary>
        /// 保存内存配置
        /// </summary>
        public void SaveMemoryConfig()
        {
            try
            {
                // The config is refreshed from the UI before writing. If `MemoryOptions` is null
                // the refresh changes nothing and the previous contents are saved.
                if (_memoryDeviceConfig != null)
                {
                    // 更新设备配置
                    UpdateMemoryDeviceConfig();
                    // The save writes the updated device list, the selected ids, the select-all
                    // flag and any mode configs stored through `GetMemoryModeConfig` or
                    // `SaveMemoryModeConfig`.
                    _memoryDeviceConfig.Save(_memoryDeviceConfigFilePath);
                    LogService.Debug("内存配置保存成功");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"保存内存配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新内存设备配置
        /// </summary>
        private void UpdateMemoryDeviceConfig()
        {
            try
            {
                if (_memoryDeviceConfig != null && MemoryOptions != null)
                {
                    // Both lists are cleared and rebuilt, so the saved devices match
                    // `MemoryOptions` exactly, in its order.
                    _memoryDeviceConfig.Devices.Clear();
                    _memoryDeviceConfig.CurrentSelectedDeviceIds.Clear();
                    
                    foreach (var memoryItem in MemoryOptions)
                    {
                        _memoryDeviceConfig.Devices.Add(new MemoryDeviceItem
                        {
                            Name = memoryItem.Name,
                            DeviceId = memoryItem.DeviceId,
                            IsChecked = memoryItem.IsChecked
                        });
                        
                        if (memoryItem.IsChecked)
                        {
                            // Selected ids follow UI order. For example, items with ids 2, 5 and
                            // 7, where 2 and 7 are checked, give `CurrentSelectedDeviceIds` = [2,
                            // 7].
                            _memoryDeviceConfig.CurrentSelectedDeviceIds.Add(memoryItem.DeviceId);
                        }
                    }
                    
                    // The select-all flag is copied as is and is not derived from the individual
                    // checked states.
                    _memoryDeviceConfig.IsMemorySelectAll = IsMemorySelectAll;
                    
                    LogService.Debug($"内存设备配置已更新: 设备数={_memoryDeviceConfig.Devices.Count}, 选中数={_memoryDeviceConfig.CurrentSelectedDeviceIds.Count}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error($"更新内存设备配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取内存设备模式配置
        /// </summary>
        public MemoryModeConfig GetMemoryModeConfig(int deviceId)
        {
            // A stored config for the id is returned as the same object, so callers that change it
            // also change what the next save writes.
            if (_memoryDeviceConfig?.DeviceModeConfigs.ContainsKey(deviceId) == true)
            {
                return _memoryDeviceConfig.DeviceModeConfigs[deviceId];
            }
            
            // A missing id gets a default config. It is stored so that later calls return the same
            // instance, unless no device config exists, in which case each call returns a new
            // detached object.
            var newConfig = new MemoryModeConfig();
            if (_memoryDeviceConfig != null)
            {
                // This entry lives in memory only until `SaveMemoryConfig` writes the file.
                _memoryDeviceConfig.DeviceModeConfigs[deviceId] = newConfig;
            }
            
            return newConfig;
        }

        /// <summary>
        /// 保存内存设备模式配置
        /// 保存软件记忆设置
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        /// <param name="modeConfig">模式配置</param>
        public void SaveMemoryModeConfig(int deviceId, MemoryModeConfig modeConfig)
        {
            try
            {
                // 更新内存设备配置中的模式配置
                if (_memoryDeviceConfig != null)
                {
                    // Replaces any existing entry for the id in memory; the device config file
                    // itself is not written by this method.
                    _memoryDeviceConfig.DeviceModeConfigs[deviceId] = modeConfig;
                    LogService.Debug($"设备 {deviceId} 的模式配置已更新: 模式={modeConfig.SelectedModeIndex}, 亮度={modeConfig.Brightness}, 速度={modeConfig.Speed}");
                }
                
                // 同时保存到软记忆配置文件
                SaveToSoftMemoryConfig(deviceId, modeConfig);
            }
            catch (Exception ex)
            {
                LogService.Error($"保存内存设备 {deviceId} 模式配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存到软记忆配置
        /// 保存软件记忆设置
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        /// <param name="modeConfig">模式配置</param>
        private void SaveToSoftMemoryConfig(int deviceId, MemoryModeConfig modeConfig)
        {
            try
            {
                // Without a loaded soft-memory config there is nothing to update, so the call is a
                // no-op.
                if (_memorySoftMemoryConfig == null)
                {
                    return;
                }

                // Soft memory is keyed by device name, so the id must be resolved through the
                // current UI list first; an id not in `MemoryOptions` is skipped with a warning.
                var deviceName = GetDeviceNameById(deviceId);
                if (string.IsNullOrEmpty(deviceName))
                {
                    LogService.Warning($"无法找到设备ID {deviceId} 对应的设备名称，跳过软记忆保存");
                    return;
                }

                // An existing record for the name is updated in place. Otherwise a new one is
                // built from the name, id and mode and registered under that name.
                var softMemoryConfig = _memorySoftMemoryConfig.GetDeviceConfig(deviceName);
                if (softMemoryConfig != null)
                {
                    // 更新现有配置
                    softMemoryConfig.UpdateFromModeConfig(modeConfig);
                    LogService.Debug($"更新设备 {deviceName} 的软记忆配置");
                }
                else
                {
                    // 创建新配置
                    var newSoftMemoryConfig = MemoryDeviceSoftMemory.FromModeConfig(deviceName, deviceId, modeConfig);
                    _memorySoftMemoryConfig.SetDeviceConfig(deviceName, newSoftMemoryConfig);
                    LogService.Debug($"创建设备 {deviceName} 的软记忆配置");
                }

                // 保存到文件
                _memorySoftMemoryConfig.Save(_memorySoftMemoryConfigFilePath);
                LogService.Debug($"软记忆配置已保存到文件: {_memorySoftMemoryConfigFilePath}");
            }
            catch (Exception ex)
            {
                LogService.Error($"保存软记忆配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 根据设备ID获取设备名称
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        /// <returns>设备名称</returns>
        private string GetDeviceNameById(int deviceId)
        {
            try
            {
                // The first item with a matching id wins, so if ids repeat, the later items are
                // never found.
                var memoryItem = MemoryOptions?.FirstOrDefault(item => item.DeviceId == deviceId);
                if (memoryItem != null)
                {
                    return memoryItem.Name;
                }

                LogService.Warning($"未找到设备ID {deviceId} 对应的内存设备");
                // Null is returned both when no item matches and when `MemoryOptions` is null.
                return null;
            }
            catch (Exception ex)
            {
                LogService.Error($"获取设备名称失败: {ex.Message}");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// 初始化灯光模式视图配置
        /// 用于在多设备模式下重新加载配置
        /// </summary>
        private void InitializeLightingModeViewConfiguration()
        {
            try
            {
                // 配置页已加载，跳过多设备配置初始化
                if (_currentPageData != null && !string.IsNullOrEmpty(_currentConfigurationName))
                {
                    LogService.Debug("配置页数据已加载，跳过多设备配置初始化");
                    return;
                }

                // 获取多设备配置文件路径
                string multiDeviceConfigPath = GetMultiDeviceConfigPath();

                // 加载配置文件
                var config = DeviceLightingConfig.Load(multiDeviceConfigPath);

                // 临时禁用Item_PropertyChanged事件处理
                _isLoadingConfiguration = true;

                // 同步加载配置到lightingModeView界面
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadConfigurationToViewModel(config);
                    LogService.Debug("重新初始化lightingModeView配置完成（使用多设备配置）");
                });

                // 重新启用Item_PropertyChanged事件处理
                _isLoadingConfiguration = false;
            }
            catch (Exception ex)
            {
                LogService.Error($"初始化lightingModeView配置失败: {ex.Message}");
                // Cleared on failure so that later edits are not treated as load-driven.
                _isLoadingConfiguration = false;
            }
        }

        /// <summary>
        /// 将配置加载到ViewModel
        /// </summary>
        /// <param name="config">配置对象</param>
        private void LoadConfigurationToViewModel(DeviceLightingConfig config)
        {
            // 设置LEDEffects选中状态（如果集合已有数据）
            if (LEDEffects != null && config.LightingItem < LEDEffects.Count)
            {
                for (int i = 0; i < LEDEffects.Count; i++)
                {
                    LEDEffects[i].IsSelected = (i == config.LightingItem);
                }
            }

            // 加载基础配置（用于UI绑定）
            SelectedBrightness = config.SelectedBrightness;
            SelectedSpeed = config.SelectedSpeed;
            // The colour is rebuilt from its three stored channel values; alpha is fully opaque.
            SelectedColor = Color.FromRgb(config.SelectedColorR, config.SelectedColorG, config.SelectedColorB);

            // 加载基础配置
            lightingModeConfig.LightingItem = config.LightingItem;
            lightingModeConfig.SelectedBrightness = config.SelectedBrightness;
            lightingModeConfig.SelectedSpeed = config.SelectedSpeed;
            lightingModeConfig.SelectedColorR = config.SelectedColorR;
            lightingModeConfig.SelectedColorG = config.SelectedColorG;
            lightingModeConfig.SelectedColorB = config.SelectedColorB;

            // 同步详细配置
            SyncDetailedConfiguration(config);
        }
        
        /// <summary>
        /// 同步详细配置
        /// </summary>
        /// <param name="config">设备灯光配置</param>
        private void SyncDetailedConfiguration(DeviceLightingConfig config)
        {
            // 同步所有模式的详细配置
            lightingModeConfig.SingleColorBrightness = config.SingleColorBrightness;
            lightingModeConfig.RainbowBrightness = config.RainbowBrightness;
            lightingModeConfig.SerialBrightness = config.SerialBrightness;
            lightingModeConfig.BreathBrightness = config.BreathBrightness;
            lightingModeConfig.Music1Brightness = config.Music1Brightness;
            lightingModeConfig.TwinkBrightness = config.TwinkBrightness;
            lightingModeConfig.ShootingStarBrightness = config.ShootingStarBrightness;
            lightingModeConfig.PulsationBrightness = config.PulsationBrightness;
            lightingModeConfig.AuroraBrightness = config.AuroraBrightness;

            // Speed is copied for eight modes; SingleColor has no speed value here.
            lightingModeConfig.RainbowSpeed = config.RainbowSpeed;
            lightingModeConfig.SerialSpeed = config.SerialSpeed;
            lightingModeConfig.BreathSpeed = config.BreathSpeed;
            lightingModeConfig.Music1Speed = config.Music1Speed;
            lightingModeConfig.TwinkSpeed = config.TwinkSpeed;
            lightingModeConfig.ShootingStarSpeed = config.ShootingStarSpeed;
            lightingModeConfig.PulsationSpeed = config.PulsationSpeed;
            lightingModeConfig.AuroraSpeed = config.AuroraSpeed;

            // Colour channels are copied for only five modes: SingleColor, Breath, Twink,
            // Pulsation and Aurora.
            lightingModeConfig.SingleColorR = config.SingleColorR;
            lightingModeConfig.SingleColorG = config.SingleColorG;
            lightingModeConfig.SingleColorB = config.SingleColorB;
            lightingModeConfig.BreathR = config.BreathR;
            lightingModeConfig.BreathG = config.BreathG;
            lightingModeConfig.BreathB = config.BreathB;
            lightingModeConfig.TwinkR = config.TwinkR;
            lightingModeConfig.TwinkG = config.TwinkG;
            lightingModeConfig.TwinkB = config.TwinkB;
            lightingModeConfig.PulsationR = config.PulsationR;
            lightingModeConfig.PulsationG = config.PulsationG;
            lightingModeConfig.PulsationB = config.PulsationB;
            lightingModeConfig.AuroraR = config.AuroraR;
            lightingModeConfig.AuroraG = config.AuroraG;
            lightingModeConfig.AuroraB = config.AuroraB;

            // The HSV brightness and the wheel thumb position are restored too, so the colour
            // wheel shows the same point as the stored colour.
            lightingModeConfig.HSVBrightness = config.HSVBrightness;
            lightingModeConfig.CirThumbPointX = config.CirThumbPointX;
            lightingModeConfig.CirThumbPointY = config.CirThumbPointY;
        }

        /// <summary>
        /// 保存当前配置到指定设备（用于X870E单选时保存当前配置）
        /// </summary>
        private void SaveCurrentConfigurationToDevice(string deviceName)
        {
            try
            {
                var deviceConfigPaths = GetDeviceConfigPaths();

                // An empty or unknown port name is ignored without logging, which makes the call
                // safe to use after the tracker has been cleared.
                if (string.IsNullOrEmpty(deviceName) || !deviceConfigPaths.ContainsKey(deviceName))
                {
                    return;
                }

                // The snapshot is taken from the view model's current values, so it must run
                // before another port's settings are loaded over them.
                var deviceConfig = CreateDeviceConfigFromCurrent();
                // The cache is updated before the file is written. If the write throws, the cache
                // still holds the new values, which `LoadDeviceConfiguration` will use.
                _deviceConfigurations[deviceName] = deviceConfig;

                string configPath = deviceConfigPaths[deviceName];
                // The port's file is overwritten with the snapshot. A failure is only logged, so
                // the caller proceeds as if the save succeeded.
                deviceConfig.Save(configPath);
                LogService.Debug($"保存设备 {deviceName} 配置到文件: {configPath}");
            }
            catch (Exception ex)
            {
                LogService.Error($"保存设备配置失败: {ex.Message}");
            }
        }
    }
}
