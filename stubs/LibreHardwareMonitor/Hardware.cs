// Stand-in for LibreHardwareMonitorLib (not served by this machine's NuGet registry): only the members
// this project calls, with real values read from what the OS exposes (an unreadable source gives no value).
// One hardware class for every kind: each sensor has a reader that Update() calls.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType)
        {
            Name = name;
            SensorType = sensorType;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
    }

    internal sealed class Hardware : IHardware
    {
        private readonly List<(Sensor Sensor, Func<float?> Read)> _readers = new List<(Sensor, Func<float?>)>();
        private readonly object _lock = new object();

        public Hardware(string name, HardwareType hardwareType)
        {
            Name = name;
            HardwareType = hardwareType;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get; private set; } = Array.Empty<ISensor>();
        public IHardware[] SubHardware { get; set; } = Array.Empty<IHardware>();

        // Runs once at the start of each Update(), before the sensor readers (e.g. to read /proc/stat once).
        public Action BeforeUpdate { get; set; }

        public void Add(string name, SensorType sensorType, Func<float?> read)
        {
            var sensor = new Sensor(name, sensorType);
            _readers.Add((sensor, read));
            Sensors = _readers.ConvertAll(r => (ISensor)r.Sensor).ToArray();
        }

        // Like LHM, this updates this hardware's own sensors only; sub-hardware is updated on its own.
        public void Update()
        {
            lock (_lock)
            {
                try
                {
                    BeforeUpdate?.Invoke();
                }
                catch (Exception)
                {
                }

                foreach (var (sensor, read) in _readers)
                {
                    try
                    {
                        sensor.Value = read();
                    }
                    catch (Exception)
                    {
                        sensor.Value = null;
                    }
                }
            }
        }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    // Small file readers; any I/O error gives null.
    internal static class SysFs
    {
        public static string Text(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static double? Number(string path)
        {
            var text = Text(path);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        // A reader that returns the file's number times a factor, or null when unreadable.
        public static Func<float?> Reader(string path, double factor) => () => (float?)(Number(path) * factor);

        public static string[] Dirs(string path, string pattern)
        {
            try
            {
                return Directory.GetDirectories(path, pattern).OrderBy(d => d, StringComparer.Ordinal).ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        // The N of every "{prefix}N{suffix}" file in a directory, e.g. fan1_input -> 1, in order.
        public static List<int> Indexes(string dir, string prefix, string suffix)
        {
            try
            {
                return Directory.GetFiles(dir, prefix + "*" + suffix).Select(Path.GetFileName)
                    .Select(n => int.TryParse(n.Substring(prefix.Length, n.Length - prefix.Length - suffix.Length), out var i) ? i : -1)
                    .Where(i => i >= 0).OrderBy(i => i).ToList();
            }
            catch (Exception)
            {
                return new List<int>();
            }
        }
    }
}
