/*
 * Declares what is needed to reach ENE RGB hardware through its COM HAL: a category GUID and its
 * registry path, COM interfaces whose declared method order sets which vtable slot each call uses,
 * and plain classes holding a device's capability, layout and effect data. The interface methods
 * return raw HRESULTs instead of throwing, so callers must check each int result.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace JALRELIX.V2.Services.LightAdjustment;

/// <summary>
/// The registry path embeds the same GUID text as CLSID_EneRgbCategory, so changing one means
/// changing the other.
/// </summary>
public static class EneLedInterop
{
    // ENE 设备接口 GUID
    public static readonly Guid CLSID_EneRgbCategory = new("84D8717B-4E1F-4607-9C1A-14E1BDB7B675");

    // 注册表路径
    public const string InstanceRegistryPath = @"CLSID\{84D8717B-4E1F-4607-9C1A-14E1BDB7B675}\Instance";

}

/// <summary>
/// Effects and Layout start as an empty list and an empty layout, so a newly built instance never
/// has them null.
/// </summary>
public class EneLedCapability
{
    public string Version { get; set; }
    public uint Type { get; set; }
    public string Name { get; set; }
    public string DevicePath { get; set; }
    public string FirmwareInfo { get; set; }
    public string DeviceColor { get; set; }
    public List<EneLedEffect> Effects { get; set; } = [];
    public EneLedLayout Layout { get; set; } = new EneLedLayout();
    public uint Id { get; set; }
}

public class EneLedLayout
{
    public uint LedCount { get; set; }
    public uint DevWdtpf { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
    public List<string> LedNames { get; set; } = [];
}

public class EneLedEffect
{
    public string Name { get; set; }
    public uint Id { get; set; }
    public bool SynchronizeSupported { get; set; }
    public bool DirectionSupported { get; set; }
    public bool SpeedSupported { get; set; }
    public uint DefaultSpeed { get; set; }
    public uint DefaultDirection { get; set; }
    public uint MaxSpeed { get; set; }
    public uint MaxDirection { get; set; }
    public bool CustomColorSupported { get; set; }
}

// ENE AAC HAL 的 COM 接口（IID 与方法顺序同 ASUS 公开的 AAC HAL 头文件）。
// 头文件中 SetEffectOptSpeed 属于派生接口 IAacLedDeviceOptSpeed : IAacLedDevice，排在 vtable 的
// GetCapability、SetEffect、Synchronize 之后。HAL 枚举出的设备对象实现该派生接口，派生接口与
// IAacLedDevice 共用同一个 vtable，所以这里把它声明为 IAacLedDevice 的第 4 个方法：
// EneLedService 的 SetEffect、Synchronize、SetEffectOptSpeed 都经同一个 IAacLedDevice 引用调用。
[ComImport, Guid("F2C8D5B4-3854-4325-8A4F-FD7C5072E3B9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAacLedDeviceHal
{
    // devices 为 null 时只返回设备数量
    [PreserveSig]
    int Enumerate([Out, MarshalAs(UnmanagedType.LPArray)] IntPtr[] devices, ref uint count);
}

/// <summary>
/// Because the interface derives only from IUnknown, each method's slot follows IUnknown's three
/// methods in declaration order. Reordering or inserting methods would call the wrong native
/// function.
/// </summary>
[ComImport, Guid("61711778-AB59-4026-89E8-7A63422C29C2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAacLedDevice
{
    /// <summary>
    /// The capability comes back as a BSTR, which the marshaller turns into a managed string.
    /// </summary>
    [PreserveSig]
    int GetCapability([MarshalAs(UnmanagedType.BStr)] out string capability);

    // colors: 每颗灯一个 COLORREF (0x00BBGGRR)
    [PreserveSig]
    int SetEffect(uint effect, [MarshalAs(UnmanagedType.LPArray)] uint[] colors, uint count);

    /// <summary>
    /// Takes the effect id and a 64-bit tick count.
    /// </summary>
    [PreserveSig]
    int Synchronize(uint effect, ulong tickCount);

    /// <summary>
    /// As with SetEffect, colors is passed as a pointer to its first element, so count must not
    /// exceed the array length.
    /// </summary>
    [PreserveSig]
    int SetEffectOptSpeed(uint effect, [MarshalAs(UnmanagedType.LPArray)] uint[] colors, uint count, uint speed, uint direction);
}
