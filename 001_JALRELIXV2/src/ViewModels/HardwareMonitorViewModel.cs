/*
 * Defines the shell's navigation. MainWindowViewModel builds a fixed list of five ModuleButtonItem
 * entries, each with a caption looked up in application resources, an icon URI and a command that
 * passes its view name to Navigate. Navigate consults the shared UpdateStateService singleton:
 * while module switching is blocked it only shows a warning, and otherwise it moves the selection
 * highlight to the matching button and requests navigation in MainContentRegion. Each button
 * exposes the same singleton flag as IsEnabled and re-raises its change notification.
 * HardwareMonitorViewModel carries no state. The main constructor also starts background view
 * preloading.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using JALRELIX.V2.Common;
using JALRELIX.V2.Services;
using JALRELIX.V2.Views;
using JALRELIX.V2.Views.LightAdjustment;

namespace JALRELIX.V2.ViewModels
{
    public class HardwareMonitorViewModel : BindableBase
    {
        public HardwareMonitorViewModel()
        {
        }
    }

    public class ModuleButtonItem : BindableBase
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string DisplayName { get; set; }
        public ICommand Command { get; set; }
        public string ViewName { get; set; }

        public string IconPath { get; set; }

        /// <summary>
        /// This property has no backing field and reads the singleton on every access, so bindings
        /// learn of a change only through the notification raised by the constructor's handler.
        /// </summary>
        public bool IsEnabled => UpdateStateService.Instance.CanSwitchModules;

        public ModuleButtonItem()
        {
            // The singleton's event holds this lambda, and so the button, for the singleton's
            // lifetime. Only a change of CanSwitchModules is forwarded, and it is re-raised as
            // IsEnabled.
            UpdateStateService.Instance.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(UpdateStateService.CanSwitchModules))
                {
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            };
        }
    }


    public class MainWindowViewModel : BindableBase
    {
        private readonly IRegionManager _regionManager;
        private readonly ViewPreloadService _viewPreloadService;

        public ObservableCollection<ModuleButtonItem> LeftButtons { get; } = new ObservableCollection<ModuleButtonItem>();

        public MainWindowViewModel(IRegionManager regionManager, ViewPreloadService viewPreloadService)
        {
            _regionManager = regionManager;
            _viewPreloadService = viewPreloadService;
            // FindResource throws when a key such as HwMonitor is missing from the application's
            // resources, so construction fails before preloading starts.
            InitializeNavigationButtons();
            
            // 启动后台视图预加载服务
            System.Threading.Tasks.Task.Run(async () =>
            {
                await _viewPreloadService.PreloadAllViewsAsync();
            });
        }

        private void InitializeNavigationButtons()
        {
            LeftButtons.Add(new ModuleButtonItem
            {
                DisplayName = (string)System.Windows.Application.Current.FindResource("HwMonitor"),
                IconPath = "pack://application:,,,/JALRELIX.V2;component/Images/hardwareMonitorIcon.svg",//硬件监控
                Command = new DelegateCommand(() => Navigate(nameof(HardwareMonitorView))),
                ViewName = nameof(HardwareMonitorView)
            });

            // Setting IsSelected here only marks the lighting button as highlighted at start; it
            // does not call Navigate.
            LeftButtons.Add(new ModuleButtonItem
            {
                DisplayName = (string)System.Windows.Application.Current.FindResource("ArgbSetting"),
                IconPath = "pack://application:,,,/JALRELIX.V2;component/Images/lightingIcon.svg",//灯光照明
                Command = new DelegateCommand(() => Navigate(nameof(LightAdjustmentView))),
                ViewName = nameof(LightAdjustmentView),
                IsSelected = true
            });
            LeftButtons.Add(new ModuleButtonItem
            {
                DisplayName = (string)System.Windows.Application.Current.FindResource("SysDiagnostics"),//系统诊断
                IconPath = "pack://application:,,,/JALRELIX.V2;component/Images/systemDiagnosisIcon.svg",
                Command = new DelegateCommand(() => Navigate(nameof(SystemDiagnosisView))),
                ViewName = nameof(SystemDiagnosisView)
            });
            LeftButtons.Add(new ModuleButtonItem
            {
                DisplayName = (string)System.Windows.Application.Current.FindResource("FanCtrl"),
                IconPath = "pack://application:,,,/JALRELIX.V2;component/Images/fanControlIcon.svg",//风扇控制
                Command = new DelegateCommand(() => Navigate(nameof(FanControlView))),
                ViewName = nameof(FanControlView)
            });
            LeftButtons.Add(new ModuleButtonItem
            {
                DisplayName = (string)System.Windows.Application.Current.FindResource("SysSetting"),
                IconPath = "pack://application:,,,/JALRELIX.V2;component/Images/systemSetIcon.svg",//系统设置
                Command = new DelegateCommand(() => Navigate(nameof(SystemSettingView))),
                ViewName = nameof(SystemSettingView)
            });

        }

        private void Navigate(string viewName)
        {
            // 检查是否可以切换模块
            if (!UpdateStateService.Instance.CanSwitchModules)
            {
                // 显示提示信息
                CustomMessageBox.ShowNoButton(
                    AppResources.GetString("UpdateInProgressMessage"),
                    AppResources.GetString("UpdateInProgress"),
                    System.Windows.MessageBoxImage.Warning);
                // Returning here leaves the current highlight and region content unchanged.
                return;
            }

            // 设置当前按钮为选中状态
            foreach (var button in LeftButtons)
            {
                // Clearing every button first ensures that at most one is selected after this
                // method.
                button.IsSelected = false;
            }

            // Matching uses the exact ViewName string; for example, Navigate("FanControlView")
            // selects the fourth button. With no match, all buttons stay cleared and nothing is
            // navigated.
            var selectedButton = LeftButtons.FirstOrDefault(b => b.ViewName == viewName);
            if (selectedButton != null)
            {
                selectedButton.IsSelected = true;

                // 导航到指定视图
                _regionManager.RequestNavigate("MainContentRegion", viewName);
            }
        }
    }
}
