/*
 * Maps a lighting effect key to a mode configuration index, and turns off lighting on the selected
 * graphics devices. LoadModeParametersForEffect converts nine known string keys to indexes 0
 * through 8 and passes them to LoadModeConfiguration. TurnOffGraphicsAsync takes the checked
 * GraphicsOptions entries, opens one GraphicsI2cService, and, if it initializes, issues the same
 * 0x10/0x07 write once per entry. Errors are logged rather than thrown.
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
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.Services;
using JALRELIX.V2.Services.LightAdjustment;
using static JALRELIX.V2.Services.LightAdjustment.EneLedService;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    /// <summary>
    /// 灯光调节视图模型
    /// </summary>
    public partial class LightAdjustmentViewModel : BindableBase
    {
        #region 灯光效果与模式参数自动加载
        /// <summary>
        /// 根据选中的灯光效果加载对应的模式参数
        /// </summary>
        /// <param name="effectKey">效果键名</param>
        private void LoadModeParametersForEffect(object effectKey)
        {
            // A non-string value, including null, fails this pattern and nothing is loaded.
            if (effectKey is string key)
            {
                // A key with no matching case leaves the current mode parameters unchanged; for
                // example, "Breath" loads configuration 3.
                switch (key)
                {
                    case "SingleColor": LoadModeConfiguration(0); break;
                    case "Rainbow": LoadModeConfiguration(1); break;
                    case "Serial": LoadModeConfiguration(2); break;
                    case "Breath": LoadModeConfiguration(3); break;
                    case "Twink": LoadModeConfiguration(4); break;
                    case "ShootingStar": LoadModeConfiguration(5); break;
                    case "Pulsation": LoadModeConfiguration(6); break;
                    case "Aurora": LoadModeConfiguration(7); break;
                    case "OffArgb": LoadModeConfiguration(8); break;
                }
            }
        }
        #endregion

        #region 显卡设备灯光控制
        /// <summary>
        /// 关闭显卡设备灯光
        /// </summary>
        private async Task TurnOffGraphicsAsync()
        {
            try
            {
                LogService.Debug("关闭显卡设备灯光");
                // When GraphicsOptions is null the null-conditional yields null, and the next
                // check catches it.
                var checkedGraphics = GraphicsOptions?.Where(g => g.IsChecked).ToList();
                // With no checked entries the I2C service is never created.
                if (checkedGraphics != null && checkedGraphics.Count > 0)
                {
                    // The using block disposes the shared service when the loop ends, even after
                    // an exception.
                    using (var gpuService = new GraphicsI2cService())
                    {
                        // If initialization returns false, nothing is written and nothing is
                        // logged.
                        if (gpuService.Initialize())
                        {
                            foreach (var graphics in checkedGraphics)
                            {
                                // Catching per entry lets one failed write be logged while the
                                // remaining entries are still processed.
                                try
                                {
                                    // 关闭灯光
                                    gpuService.WriteByte(0x10, 0x07);
                                    LogService.Debug($"显卡设备 {graphics.Name} 灯光已关闭");
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error($"显卡设备 {graphics.Name} 关闭失败: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in filtering, service creation or initialization end here, so callers
                // never see an exception from this method.
                LogService.Error($"关闭显卡设备失败: {ex.Message}");
            }
        }
        #endregion


    }
}
