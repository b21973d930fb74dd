// Stand-in for LibreHardwareMonitorLib (not served by this machine's NuGet registry): only the members
// this project calls, with real values read from what the OS exposes (an unreadable source gives no value).
// The public types: the enum values and members the callers use, and the visitor shape.

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Storage
    }

    public enum SensorType
    {
        Clock,
        Temperature,
        Load,
        Fan,
        Power,
        Data
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    // No sensor of this stand-in has parameters; the type exists for IVisitor.
    public interface IParameter
    {
    }
}
