// Stand-in for LibreHardwareMonitorLib, which the NuGet registry here does not serve: only the
// members HWServer calls. It reads this Linux machine for real (processor and memory from /proc,
// network interfaces from /proc/net/dev, fixed drives through DriveInfo); GPU, motherboard and
// controllers are not read, so their flags find no devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, Memory, Network, Storage }

    public enum SensorType { Load, Data }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter { }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IList<ISensor> Sensors { get; }
        IList<IHardware> SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    internal class Sensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
    }

    // A device whose sensors are read afresh by its reader at each Update.
    internal class Hardware : IHardware
    {
        private readonly Action<Hardware> reader;

        public Hardware(string name, HardwareType type, Action<Hardware> reader)
        {
            Name = name;
            HardwareType = type;
            this.reader = reader;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IList<ISensor> Sensors { get; } = new List<ISensor>();
        public IList<IHardware> SubHardware { get; } = new List<IHardware>();

        public void Update() => reader(this);

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        // Sensors appear on their first reading, so a device lists only what its source gives.
        internal void Set(string name, SensorType type, float? value)
        {
            Sensor sensor = Sensors.Cast<Sensor>().FirstOrDefault(s => s.Name == name);
            if (sensor == null)
            {
                sensor = new Sensor { Name = name, SensorType = type };
                Sensors.Add(sensor);
            }
            sensor.Value = value;
        }
    }

    public class Computer : IComputer
    {
        private const float BytesPerGB = 1024f * 1024f * 1024f;

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            if (IsCpuEnabled)
            {
                string model = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
                Hardware.Add(new Hardware(model == null ? "CPU" : model.Split(':', 2)[1].Trim(), HardwareType.Cpu, ReadCpu()));
            }
            if (IsMemoryEnabled)
            {
                Hardware.Add(new Hardware("Memory", HardwareType.Memory, ReadMemory));
            }
            if (IsNetworkEnabled)
            {
                foreach (string name in NetworkCounters().Keys.Where(n => n != "lo"))
                {
                    Hardware.Add(new Hardware(name, HardwareType.Network, h =>
                    {
                        NetworkCounters().TryGetValue(name, out long[] bytes);
                        h.Set("Data Received", SensorType.Data, bytes?[0] / BytesPerGB);
                        h.Set("Data Sent", SensorType.Data, bytes?[1] / BytesPerGB);
                    }));
                }
            }
            if (IsStorageEnabled)
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                {
                    Hardware.Add(new Hardware(drive.Name, HardwareType.Storage, h =>
                    {
                        DriveInfo now = new DriveInfo(drive.Name);
                        h.Set("Used Space", SensorType.Load, 100f * (now.TotalSize - now.TotalFreeSpace) / now.TotalSize);
                    }));
                }
            }
        }

        // Drops the devices that Open found; nothing of them is held open between readings.
        public void Close() => Hardware.Clear();

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in Hardware)
            {
                hardware.Accept(visitor);
            }
        }

        // Load is the busy share of the /proc/stat ticks since the last reading that saw any; the
        // first reading covers the time since boot.
        private static Action<Hardware> ReadCpu()
        {
            var last = new Dictionary<string, long[]>();
            return h =>
            {
                foreach (string[] f in File.ReadLines("/proc/stat").Where(l => l.StartsWith("cpu")).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                {
                    // idle and iowait are the fourth and fifth counters; guest time, after the eighth,
                    // is already counted in user time.
                    long total = f.Skip(1).Take(8).Sum(long.Parse), idle = long.Parse(f[4]) + long.Parse(f[5]);
                    long[] before = last.GetValueOrDefault(f[0], new long[2]);
                    if (total == before[0])
                    {
                        continue;
                    }
                    last[f[0]] = new[] { total, idle };
                    float load = 100f * (1f - (float)(idle - before[1]) / (total - before[0]));
                    h.Set(f[0] == "cpu" ? "CPU Total" : "CPU Core #" + (int.Parse(f[0].Substring(3)) + 1), SensorType.Load, load);
                }
            };
        }

        private static void ReadMemory(Hardware h)
        {
            Dictionary<string, long> kB = File.ReadLines("/proc/meminfo").Select(l => l.Split(':'))
                .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
            long total = kB["MemTotal"], available = kB["MemAvailable"];
            h.Set("Memory Used", SensorType.Data, (total - available) * 1024 / BytesPerGB);
            h.Set("Memory Available", SensorType.Data, available * 1024 / BytesPerGB);
            h.Set("Memory", SensorType.Load, 100f * (total - available) / total);
        }

        // Bytes received and sent by each interface, the first and ninth counters of /proc/net/dev.
        private static Dictionary<string, long[]> NetworkCounters()
        {
            return File.ReadLines("/proc/net/dev").Skip(2).Select(l => l.Split(':'))
                .ToDictionary(p => p[0].Trim(), p =>
                {
                    string[] c = p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return new[] { long.Parse(c[0]), long.Parse(c[8]) };
                });
        }
    }
}
