// Stand-in for LibreHardwareMonitorLib (not served by this machine's NuGet registry): only the members
// this project calls, with real values read from what the OS exposes (an unreadable source gives no value).
// Hardware is found by LinuxHardware (/proc, /sys) or, elsewhere (Windows: no driver here), PortableHardware.

using System;
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public class Computer : IComputer
    {
        private IHardware[] _hardware = Array.Empty<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        // A fixed array: callers on other threads may enumerate it while Open/Close replace it.
        public IList<IHardware> Hardware => _hardware;

        // Finds the enabled hardware (set the Is*Enabled flags first) and reads each once.
        public void Open()
        {
            var found = new List<IHardware>();
            void Find(bool enabled, Func<IEnumerable<IHardware>> find)
            {
                try
                {
                    if (enabled)
                    {
                        found.AddRange(find());
                    }
                }
                catch (Exception)
                {
                }
            }

            var linux = OperatingSystem.IsLinux();
            Find(IsCpuEnabled, () => new[] { linux ? LinuxHardware.Cpu() : PortableHardware.Cpu() });
            Find(IsMemoryEnabled, () => new[] { linux ? LinuxHardware.Memory() : PortableHardware.Memory() });
            Find(IsMotherboardEnabled, () => new[] { linux ? LinuxHardware.Motherboard() : PortableHardware.Motherboard() });
            Find(IsGpuEnabled, () => linux ? LinuxHardware.Gpus() : new List<IHardware>());
            Find(IsStorageEnabled, () => linux ? LinuxHardware.Storage() : PortableHardware.Storage());

            foreach (var hardware in found)
            {
                hardware.Update();
                foreach (var sub in hardware.SubHardware)
                {
                    sub.Update();
                }
            }

            _hardware = found.ToArray();
        }

        public void Close()
        {
            _hardware = Array.Empty<IHardware>();
        }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in _hardware)
            {
                hardware.Accept(visitor);
            }
        }
    }
}
