/*
 * Copies six fan speed readings from a FanMonitorService into bindable properties for a view. The
 * constructor subscribes to the service's FanDataUpdated event and takes one snapshot at once, so
 * the view has values before the first event arrives. Each later event queues a fresh snapshot on
 * the UI dispatcher. Dispose removes the handler; until it is called, the service's event keeps
 * this view model reachable and updating.
 */
using System;
using System.Windows;
using Prism.Mvvm;
using JALRELIX.V2.Services;

namespace JALRELIX.V2.ViewModels
{
    public class FanControlViewModel : BindableBase
    {
        private readonly FanMonitorService _fanMonitorService;
        private int? _cpuFanRpm;
        private int? _sysFan1Rpm;
        private int? _sysFan2Rpm;
        private int? _sysFan3Rpm;
        private int? _pumpFanRpm;
        private int? _gpuFanRpm;

        public int? CpuFanRpm
        {
            get => _cpuFanRpm;
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one, so repeated equal readings cause no UI refresh.
            set => SetProperty(ref _cpuFanRpm, value);
        }

        public int? SysFan1Rpm
        {
            get => _sysFan1Rpm;
            set => SetProperty(ref _sysFan1Rpm, value);
        }

        public int? SysFan2Rpm
        {
            get => _sysFan2Rpm;
            set => SetProperty(ref _sysFan2Rpm, value);
        }

        public int? SysFan3Rpm
        {
            get => _sysFan3Rpm;
            set => SetProperty(ref _sysFan3Rpm, value);
        }

        public int? PumpFanRpm
        {
            get => _pumpFanRpm;
            set => SetProperty(ref _pumpFanRpm, value);
        }

        public int? GpuFanRpm
        {
            get => _gpuFanRpm;
            set => SetProperty(ref _gpuFanRpm, value);
        }

        public FanControlViewModel(FanMonitorService fanMonitorService)
        {
            // The argument must not be null, because the next statement dereferences it to
            // subscribe.
            _fanMonitorService = fanMonitorService;
            
            // 订阅风扇数据更新事件
            _fanMonitorService.FanDataUpdated += OnFanDataUpdated;
            
            // 初始化数据
            UpdateFanRpm();
        }

        /// <summary>
        /// BeginInvoke queues UpdateFanRpm and returns at once, so the raising thread does not wait
        /// and the setters run on the UI thread.
        /// </summary>
        private void OnFanDataUpdated(object sender, System.EventArgs e)
        {
            // 在UI线程上更新数据
            Application.Current.Dispatcher.BeginInvoke(new Action(UpdateFanRpm));
        }

        private void UpdateFanRpm()
        {
            CpuFanRpm = _fanMonitorService.CpuFanRpm;
            SysFan1Rpm = _fanMonitorService.SysFan1Rpm;
            SysFan2Rpm = _fanMonitorService.SysFan2Rpm;
            SysFan3Rpm = _fanMonitorService.SysFan3Rpm;
            PumpFanRpm = _fanMonitorService.PumpFanRpm;
            GpuFanRpm = _fanMonitorService.GpuFanRpm;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_fanMonitorService != null)
                {
                    // Removing a handler that is not attached does nothing, so calling Dispose
                    // twice is harmless.
                    _fanMonitorService.FanDataUpdated -= OnFanDataUpdated;
                }
            }
            catch (Exception)
            {
                // 忽略释放资源时的异常
            }
        }
    }
}
