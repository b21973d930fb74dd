/*
 * Backs the system settings page. The settings properties save a JSON config file as soon as they
 * change, and the auto-start switch also adds or removes a Task Scheduler entry. The constructor
 * loads that file and pushes its values through the same setters. It then reconciles the scheduler
 * entry with the stored flag and, on first run, picks the language from the OS culture. A single
 * firmware button is driven by FwButtonState: CurrentFwState recomputes the button's text and
 * enabled flag, and FwUpdateCommand dispatches on the state to check or update. Those async
 * methods move the state on and report results in message boxes, while failures in either step
 * reset the state and end in one error box.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using Prism.Mvvm;
using JALRELIX.V2.Common;
using JALRELIX.V2.Config;
using JALRELIX.V2.Services;

namespace JALRELIX.V2.ViewModels
{
    /// <summary>
    /// 系统设置视图模型
    /// </summary>
    public class SystemSettingViewModel : BindableBase
    {
        private readonly FirmwareUpdateService _firmwareUpdateService;
        /// <summary>
        /// Drives the firmware button; change it only through CurrentFwState so the text and
        /// enabled flag follow it.
        /// </summary>
        private SystemSettingViewModel.FwButtonState _currentFwState;
        /// <summary>
        /// Read by UpdateFwButtonText to tell a version check from an update while the state is
        /// Updating.
        /// </summary>
        private bool _isChecking;
        /// <summary>
        /// Matches the default CheckFirmware state by hand, since UpdateFwButtonText only runs when
        /// the state changes.
        /// </summary>
        private string _fwButtonText = AppResources.GetString("CheckingFirmware");
        private bool _isFwButtonEnabled = true;
        #region  私有字段
        private bool _isAutoStartEnabled;
        private bool _isCloseEnabled;
        private bool _isCelsius = true;
        private bool _isFahrenheit;
        /// <summary>
        /// Relative path passed to both Load and Save; each settings setter rewrites this file
        /// right after a real change.
        /// </summary>
        private readonly string _systemSettingFilePath = "systemSetting_config.json";
        /// <summary>
        /// Loaded once in the constructor and mutated in place by the setters, so it must be
        /// assigned before any setter runs.
        /// </summary>
        SystemSettingConfig systemSettingConfig;
        private string _selectedLanguage;
        /// <summary>
        /// Suppresses the language-saved message box while the constructor applies stored values.
        /// </summary>
        private bool _isInitializing = true; // 初始化标志
        
        // Windows 动态照明服务
        private readonly WindowsDynamicLightingService _lightingService;
        #endregion

        #region 属性

        /// <summary>
        /// 开机自启动选项
        /// </summary>
        public bool IsAutoStartEnabled
        {
            get => _isAutoStartEnabled;
            set
            {
                // SetProperty returns false when the value is unchanged, so the scheduler task and
                // the file are only touched on a real change.
                if (SetProperty(ref _isAutoStartEnabled, value))
                {
                    if (value)
                    {
                        // The config stores 1 for enabled and 0 for disabled; the constructor
                        // reads these same values back.
                        systemSettingConfig.IsAutoStart = 1;
                        // 使用任务计划程序设置开机启动
                        JALRELIX.V2.Services.TaskSchedulerAutoStartManager.SetAutoStart(true);
                        JALRELIX.V2.Services.LogService.Debug("用户启用开机自启动（任务计划程序）");
                    }
                    else
                    {
                        systemSettingConfig.IsAutoStart = 0;
                        // 使用任务计划程序移除开机启动
                        JALRELIX.V2.Services.TaskSchedulerAutoStartManager.SetAutoStart(false);
                        JALRELIX.V2.Services.LogService.Debug("用户禁用开机自启动（任务计划程序）");
                    }
                    // 保存设置
                    systemSettingConfig.Save(_systemSettingFilePath);
                }
            }
        }
        /// <summary>
        /// 关闭后NOC控制选项
        /// </summary>
        public bool IsCloseEnabled
        {
            get => _isCloseEnabled;
            set
            {
                // Stored as 1 or 0 in the config and saved on each real change.
                if (SetProperty(ref _isCloseEnabled, value))
                {
                    if (value)
                    {
                        systemSettingConfig.IsClose = 1;
                    }
                    else
                    {
                        systemSettingConfig.IsClose = 0;
                    }
                    // 保存设置
                    systemSettingConfig.Save(_systemSettingFilePath);
                }
            }
        }

        /// <summary>
        /// 温度显示设置 - 摄氏度
        /// </summary>
        public bool IsCelsius
        {
            get => _isCelsius;
            set
            {
                // Only a true assignment acts: it clears IsFahrenheit through that setter, whose
                // own && value guard keeps it from saving or calling back here, then stores 0 and
                // saves.
                if (SetProperty(ref _isCelsius, value) && value)
                {
                    IsFahrenheit = false;
                    systemSettingConfig.IsFahrenheit = 0;
                    systemSettingConfig.Save(_systemSettingFilePath);
                }
            }
        }

        /// <summary>
        /// 温度显示设置 - 华氏度
        /// </summary>
        public bool IsFahrenheit
        {
            get => _isFahrenheit;
            set
            {
                // Mirror of IsCelsius: for example, setting true flips IsCelsius to false, stores
                // IsFahrenheit = 1 and saves once.
                if (SetProperty(ref _isFahrenheit, value) && value)
                {
                    IsCelsius = false;
                    systemSettingConfig.IsFahrenheit = 1;
                    systemSettingConfig.Save(_systemSettingFilePath);
                }
            }
        }

        /// <summary>
        /// 语言设置
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (SetProperty(ref _selectedLanguage, value))
                {
                    systemSettingConfig.Language = value;
                    // Any chosen language also clears IsFirstRun, so the next start reads Language
                    // from the file instead of the OS culture.
                    systemSettingConfig.IsFirstRun = false;
                    systemSettingConfig.Save(_systemSettingFilePath);
                    // 如果不是初始化阶段，显示提示
                    if (!_isInitializing)
                    {
                        // The message key depends on whether the new value is "zh-CN".
                        CustomMessageBox.ShowNoButton(value == "zh-CN" ? AppResources.GetString("LanguageSettingSavedEn") : AppResources.GetString("LanguageSettingSaved"), AppResources.GetString("Success"), MessageBoxImage.Information);
                    }
                }
            }
        }
        #endregion
        #region 属性
        /// <summary>
        /// 固件按钮状态
        /// </summary>
        public FwButtonState CurrentFwState
        {
            get => _currentFwState;
            set
            {
                // Changing the state recomputes the button text first, then the enabled flag,
                // which may in turn refresh the command's can-execute status.
                if (SetProperty(ref _currentFwState, value))
                {
                    UpdateFwButtonText();
                    UpdateFwButtonEnabled();
                }
            }
        }

        /// <summary>
        /// 是否正在检查中
        /// </summary>
        public bool IsChecking
        {
            get => _isChecking;
            set => SetProperty(ref _isChecking, value);
        }

        /// <summary>
        /// 固件按钮文本
        /// </summary>
        public string FwButtonText
        {
            get => _fwButtonText;
            set => SetProperty(ref _fwButtonText, value);
        }

        /// <summary>
        /// 固件按钮启用状态
        /// </summary>
        public bool IsFwButtonEnabled
        {
            get => _isFwButtonEnabled;
            set
            {
                // Raises CanExecuteChanged so controls bound to FwUpdateCommand re-query its
                // canExecute lambda, which returns this flag.
                if (SetProperty(ref _isFwButtonEnabled, value))
                    ((RelayCommand)FwUpdateCommand).NotifyCanExecuteChanged();
            }
        }
        #endregion

        #region 命令
        public ICommand FwUpdateCommand { get; }
        public ICommand SetCelsiusCommand { get; }
        public ICommand SetFahrenheitCommand { get; }
        public ICommand DebugAutoStartCommand { get; }
        #endregion

        #region 构造函数
        public SystemSettingViewModel()
        {
            _firmwareUpdateService = new FirmwareUpdateService();
            _lightingService = new WindowsDynamicLightingService();
            
            // 初始化命令
            FwUpdateCommand = new RelayCommand(() => ExecuteFwUpdateAsync(), () => IsFwButtonEnabled);
            // The temperature commands only assign true; the property setters clear the other unit
            // and save.
            SetCelsiusCommand = new RelayCommand(() => IsCelsius = true);
            SetFahrenheitCommand = new RelayCommand(() => IsFahrenheit = true);
            DebugAutoStartCommand = new RelayCommand(() => DebugTaskSchedulerAutoStart());
            // 加载系统设置
            systemSettingConfig = SystemSettingConfig.Load(_systemSettingFilePath);
            
             // Set before the stored values go through the property setters below, each of which
             // saves the file when it changes a value.
             _isInitializing = true; // 标记为初始化状态
            
            // Values other than 0 or 1 leave the field at its default of false.
            if (systemSettingConfig.IsClose == 0)
            {
                IsCloseEnabled = false;
            }
            else if (systemSettingConfig.IsClose == 1)
            {
                IsCloseEnabled = true;
            }
            // When the stored flag is 1 this also clears IsCelsius; when it is 0 both fields keep
            // their defaults and nothing is saved.
            IsFahrenheit = systemSettingConfig.IsFahrenheit == 1;
            
            // 获取系统当前的开机启动状态
            var systemAutoStart = JALRELIX.V2.Services.TaskSchedulerAutoStartManager.IsAutoStartEnabled();
            
            // systemAutoStart was read before the setters run, so it reflects the scheduler state
            // at load time; values other than 0 or 1 skip the reconciliation entirely.
            if (systemSettingConfig.IsAutoStart == 0)
            {
                // The field already defaults to false, so this assignment changes nothing and the
                // setter doesn't touch the scheduler; the explicit SetAutoStart(false) below is
                // what removes a leftover task.
                IsAutoStartEnabled = false;
                
                // 如果配置文件显示关闭，但系统实际上开启了开机启动，则修正系统状态
                if (systemAutoStart)
                {
                    JALRELIX.V2.Services.TaskSchedulerAutoStartManager.SetAutoStart(false);
                    LogService.Debug("配置文件显示关闭，但任务计划程序显示开启，已同步关闭自启动");
                }
            }
            else if (systemSettingConfig.IsAutoStart == 1)
            {
                // Here the setter does run (false to true), so it calls SetAutoStart(true) and
                // saves; the check below still uses the earlier reading of systemAutoStart.
                IsAutoStartEnabled = true;
                
                // 如果配置文件显示开启，但系统实际上没有开启开机启动，则修正系统状态
                if (!systemAutoStart)
                {
                    JALRELIX.V2.Services.TaskSchedulerAutoStartManager.SetAutoStart(true);
                    LogService.Debug("配置文件显示开启，但任务计划程序显示关闭，已同步开启自启动");
                }
            }
            
            // 检查是否是首次启动
            if (systemSettingConfig.IsFirstRun)
            {
                // 首次启动时使用系统语言
                var systemLanguage = System.Globalization.CultureInfo.CurrentCulture.Name;
                // Examples: "zh-CN" gives "zh-CN"; "zh-TW", "en-GB" or "fr-FR" give "en-US". The
                // field is written directly, so neither the setter's save nor its message box
                // runs.
                _selectedLanguage = systemLanguage.StartsWith("zh-CN") ? "zh-CN" : "en-US";
                
                // 保存到配置
                systemSettingConfig.Language = _selectedLanguage;
                systemSettingConfig.IsFirstRun = false;
                systemSettingConfig.Save(_systemSettingFilePath);
            }
            else
            {
                // 非首次启动使用配置文件中的语言
                _selectedLanguage = systemSettingConfig.Language;
            }
            
            // From here on, language changes made in the UI show the saved message.
            _isInitializing = false; // 初始化完成
        }
        #endregion

        #region  逻辑方法
        private void UpdateFwButtonText()
        {
            // Updating serves both phases, so its text depends on _isChecking, which callers must
            // set before moving the state to Updating.
            switch (_currentFwState)
            {
                case FwButtonState.CheckFirmware:
                    FwButtonText = AppResources.GetString("CheckingFirmware");
                    break;
                case FwButtonState.UpdateAvailable:
                    FwButtonText = AppResources.GetString("UpdateAvailable");
                    break;
                case FwButtonState.LatestVersion:
                    FwButtonText = AppResources.GetString("LatestVersion");
                    break;
                case FwButtonState.Updating:
                    FwButtonText = _isChecking ? AppResources.GetString("Checking") : AppResources.GetString("Updating");
                    break;
            }
        }

        private void UpdateFwButtonEnabled()
        {
            // Only CheckFirmware and UpdateAvailable leave the button clickable; while Updating or
            // at LatestVersion it stays disabled.
            switch (_currentFwState)
            {
                case FwButtonState.CheckFirmware:
                case FwButtonState.UpdateAvailable:
                    IsFwButtonEnabled = true;
                    break;
                case FwButtonState.LatestVersion:
                case FwButtonState.Updating:
                    IsFwButtonEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// 执行固件更新
        /// </summary>
        private async Task ExecuteFwUpdateAsync()
        {
            try
            {
                // Only the two clickable states do anything; the other states fall through without
                // action.
                switch (_currentFwState)
                {
                    case FwButtonState.CheckFirmware:
                        await CheckFirmwareVersionAsync();
                        break;
                    case FwButtonState.UpdateAvailable:
                        await PerformFirmwareUpdateAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Both firmware steps rethrow as a new exception, so their failures end here. The
                // state returns to CheckFirmware, overriding the UpdateAvailable set by the update
                // step's own handler, and one generic error box is shown.
                CurrentFwState = FwButtonState.CheckFirmware;
                CustomMessageBox.ShowNoButton(AppResources.GetString("OperationFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
            }
        }

        private async Task CheckFirmwareVersionAsync()
        {
            try
            {
                // Set before the state changes so the Updating text reads as checking.
                IsChecking = true;
                CurrentFwState = FwButtonState.Updating;
                var firmwareInfo = await _firmwareUpdateService.CheckFirmwareVersionAsync();
                // IsLatest is tested first; a result that is neither latest nor updatable is
                // treated as a failed check and re-enables checking.
                if (firmwareInfo.IsLatest)
                {
                    CurrentFwState = FwButtonState.LatestVersion;
                    CustomMessageBox.ShowNoButton(AppResources.GetString("LatestVersion")??"", AppResources.GetString("Success"), MessageBoxImage.Information);
                }
                else if (firmwareInfo.CanUpdate)
                {
                    CurrentFwState = FwButtonState.UpdateAvailable;
                    CustomMessageBox.ShowNoButton(AppResources.GetString("UpdateAvailable")??"", AppResources.GetString("UpdateAvailable"), MessageBoxImage.Information);
                }
                else
                {
                    CurrentFwState = FwButtonState.CheckFirmware;
                    CustomMessageBox.ShowNoButton(AppResources.GetString("FirmwareVersionCheckFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                CurrentFwState = FwButtonState.CheckFirmware;
                // The caught exception is replaced by one carrying a localized message, which
                // ExecuteFwUpdateAsync catches.
                throw new Exception(AppResources.GetString("FirmwareCheckError"));
            }
            finally
            {
                // Runs on every path; it doesn't refresh the button text, which the final state
                // has already set.
                IsChecking = false;
            }
        }

        private async Task PerformFirmwareUpdateAsync()
        {
            try
            {
                // Cleared before the state change so the Updating text reads as updating, not
                // checking.
                IsChecking = false;
                CurrentFwState = FwButtonState.Updating;
                // 标记开始产线更新
                JALRELIX.V2.Services.UpdateStateService.Instance.StartUpdate();
                // StartUpdate was called just before; the finally block pairs it with EndUpdate on
                // success, on a false result and on an exception alike.
                var success = await _firmwareUpdateService.UpdateFirmwareAsync();
                if (success)
                {
                    // Success goes to LatestVersion, which disables the button; a false result
                    // keeps UpdateAvailable so the user can retry.
                    CurrentFwState = FwButtonState.LatestVersion;
                    CustomMessageBox.ShowNoButton(AppResources.GetString("UpdateSuccess"), AppResources.GetString("Success"), MessageBoxImage.Information);
                }
                else
                {
                    CurrentFwState = FwButtonState.UpdateAvailable;
                    CustomMessageBox.ShowNoButton(AppResources.GetString("UpdateFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                CurrentFwState = FwButtonState.UpdateAvailable;
                throw new Exception(AppResources.GetString("FirmwareUpdateError"));
            }
            finally
            {
                // 标记结束产线更新
                JALRELIX.V2.Services.UpdateStateService.Instance.EndUpdate();
            }
        }

        /// <summary>
        /// 禁用 Windows 动态照明
        /// </summary>
        private void DisableDynamicLighting()
        {
            try
            {
                // Any exception from the lighting service is swallowed, so no message is shown
                // either way.
                _lightingService.DisableDynamicLighting();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 恢复 Windows 动态照明
        /// </summary>
        private void EnableDynamicLighting()
        {
            try
            {
                // Unlike the disable path, both outcomes are reported to the user.
                _lightingService.EnableDynamicLighting();
                CustomMessageBox.ShowNoButton(AppResources.GetString("WindowsDynamicLightingEnabled"), AppResources.GetString("Success"), MessageBoxImage.Information);
            }
            catch (Exception)
            {
                CustomMessageBox.ShowNoButton(AppResources.GetString("WindowsDynamicLightingEnableFailed"), AppResources.GetString("Error"), MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 调试任务计划程序自启动状态
        /// </summary>
        private void DebugTaskSchedulerAutoStart()
        {
            try
            {
                var debugInfo = JALRELIX.V2.Services.TaskSchedulerAutoStartManager.GetAutoStartDebugInfo();
                // The diagnostic text is shown with an OK button; the failure path puts the
                // exception message into its box instead.
                CustomMessageBox.ShowOK(debugInfo,  AppResources.GetString("DebugInfo"), MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowNoButton($"获取任务计划程序调试信息失败: {ex.Message}", AppResources.GetString("Error"), MessageBoxImage.Error);
            }
        }
        
        #endregion

        #region 定义枚举
        /// <summary>
        /// Firmware flow: CheckFirmware goes to Updating (checking), then to LatestVersion,
        /// UpdateAvailable or back to CheckFirmware; UpdateAvailable goes to Updating, then to
        /// LatestVersion or back to UpdateAvailable.
        /// </summary>
        public enum FwButtonState
        {
            CheckFirmware,
            UpdateAvailable,
            LatestVersion,
            Updating,
        }
        #endregion

    }
}
