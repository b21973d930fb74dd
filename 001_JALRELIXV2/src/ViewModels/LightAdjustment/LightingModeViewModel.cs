/*
 * Keeps a color in step with brightness and saturation values in percent, and applies preset
 * colors through a command. Setting SelectedColor recomputes brightness and saturation via
 * HSBColor. Setting Brightness or Saturation rebuilds the color from the stored hue and the new
 * values. The _isUpdating flag stops each direction from setting off the other. The hue is kept
 * apart so that gray or black colors do not lose it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using JALRELIX.V2.Common;

namespace JALRELIX.V2.ViewModels.LightAdjustment;

/// <summary>
/// 光照模式视图模型
/// </summary>
public class LightingModeViewModel : INotifyPropertyChanged
{
    private Color _selectedColor = Colors.White;
    private double _brightness = 100;
    private double _saturation = 100;
    private double _hue; // 颜色无色相（灰、黑）时保留原色相

    /// <summary>
    /// 当前选中的颜色
    /// </summary>
    public Color SelectedColor
    {
        get => _selectedColor;
        set
        {
            // Equal colors return early, so no change event and no recompute happen.
            if (_selectedColor == value) return;
            _selectedColor = value;
            OnPropertyChanged();
            UpdateDependentProperties();
        }
    }

    /// <summary>
    /// 亮度 (0-100)
    /// </summary>
    public double Brightness
    {
        get => _brightness;
        set
        {
            // Changes under 0.01 are ignored, so rounding from a color-to-HSB round trip does not
            // trigger another rebuild.
            if (Math.Abs(_brightness - value) < 0.01) return;
            _brightness = value;
            OnPropertyChanged();
            UpdateColorFromHSB();
        }
    }

    /// <summary>
    /// 饱和度 (0-100)
    /// </summary>
    public double Saturation
    {
        get => _saturation;
        set
        {
            if (Math.Abs(_saturation - value) < 0.01) return;
            _saturation = value;
            OnPropertyChanged();
            UpdateColorFromHSB();
        }
    }

    /// <summary>
    /// 预设颜色命令
    /// </summary>
    public ICommand PresetColorCommand { get; }

    /// <summary>
    /// 构造函数
    /// </summary>
    public LightingModeViewModel()
    {
        PresetColorCommand = new RelayCommand<Color>(ApplyPresetColor);
    }

    /// <summary>
    /// 属性变更通知
    /// </summary>
    /// <param name="propertyName">属性名称</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 属性变更事件
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isUpdating;

    /// <summary>
    /// 当颜色变化时，更新B和S属性
    /// </summary>
    private void UpdateDependentProperties()
    {
        // When this runs inside UpdateColorFromHSB the flag is already set. It returns at once,
        // which ends the color-to-slider-to-color loop.
        if (_isUpdating) return;
        _isUpdating = true;

        var hsb = new HSBColor(SelectedColor);
        // Hue is kept only for colors with both saturation and brightness. Setting black (B=0)
        // keeps the earlier hue, so raising brightness brings that color back instead of hue 0.
        if (hsb.S > 0 && hsb.B > 0) _hue = hsb.H;
        // HSB values are scaled by 100 to percent, so B = 0.5 gives Brightness 50. These setters
        // call UpdateColorFromHSB, which returns early because of the flag.
        Brightness = hsb.B * 100;
        Saturation = hsb.S * 100;

        _isUpdating = false;
    }

    /// <summary>
    /// 当B或S变化时，更新颜色
    /// </summary>
    private void UpdateColorFromHSB()
    {
        // The flag makes the SelectedColor assignment below skip UpdateDependentProperties.
        // Brightness and Saturation therefore stay exactly as the user set them.
        if (_isUpdating) return;
        _isUpdating = true;

        // 创建新的HSBColor，保留当前H，更新S和B
        var newHsb = new HSBColor(SelectedColor)
        {
            H = _hue,
            S = Saturation / 100,
            B = Brightness / 100
        };

        // 从HSBColor转换为Color并更新
        SelectedColor = newHsb.SolidColorBrush.Color;

        _isUpdating = false;
    }

    /// <summary>
    /// 应用预设颜色
    /// </summary>
    /// <param name="color">预设颜色</param>
    private void ApplyPresetColor(Color color)
    {
        SelectedColor = color;
    }
}
