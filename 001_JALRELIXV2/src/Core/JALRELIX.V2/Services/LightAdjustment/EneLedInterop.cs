using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace JALRELIX.V2.Services.LightAdjustment;

public static class EneLedInterop
{
    // ENE 设备接口 GUID
    public static readonly Guid CLSID_EneRgbCategory = new("84D8717B-4E1F-4607-9C1A-14E1BDB7B675");

    // 注册表路径
    public const string InstanceRegistryPath = @"CLSID\{84D8717B-4E1F-4607-9C1A-14E1BDB7B675}\Instance";

}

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
