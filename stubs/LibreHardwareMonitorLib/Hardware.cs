// Stand-in for LibreHardwareMonitorLib, which no package registry reachable here serves. It holds
// only the members that the sensor helper calls, and reads Linux's hwmon tree: the folder that the
// HWMON_ROOT environment variable names, else /sys/class/hwmon.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
  public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, GpuIntel }

  public enum SensorType { Temperature, Fan }

  public interface ISensor
  {
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    string Identifier { get; }
  }

  public interface IHardware
  {
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
  }

  public class Computer
  {
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    // Each hwmonN folder is one chip. CPU and GPU chips are hardware of their own; every other chip
    // is a Super I/O sub-hardware of one motherboard, as the real library arranges them.
    public void Open()
    {
      var root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
      var boardChips = new List<IHardware>();
      var folders = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
      foreach (var folder in folders.OrderBy(f => f, StringComparer.Ordinal))
      {
        var chip = ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
        var type = TypeOf(chip);
        var enabled = type == HardwareType.Cpu ? IsCpuEnabled
          : type == HardwareType.SuperIO ? IsMotherboardEnabled
          : IsGpuEnabled;
        if (!enabled)
        {
          continue;
        }
        var hardware = new Chip(chip, type, Sensors(folder), new IHardware[0]);
        if (type == HardwareType.SuperIO)
        {
          boardChips.Add(hardware);
        }
        else
        {
          Hardware.Add(hardware);
        }
      }
      if (boardChips.Count > 0)
      {
        Hardware.Add(new Chip("Motherboard", HardwareType.Motherboard, new Sensor[0], boardChips.ToArray()));
      }
    }

    public void Close() => Hardware.Clear();

    private static HardwareType TypeOf(string chip) => chip switch
    {
      "coretemp" or "k10temp" or "zenpower" or "cpu_thermal" => HardwareType.Cpu,
      "amdgpu" or "radeon" => HardwareType.GpuAmd,
      "nouveau" or "nvidia" => HardwareType.GpuNvidia,
      "i915" or "xe" => HardwareType.GpuIntel,
      _ => HardwareType.SuperIO,
    };

    // tempN_input holds millidegrees Celsius and fanN_input RPM; an optional tempN_label or
    // fanN_label names the sensor.
    private static Sensor[] Sensors(string folder) =>
      Directory.GetFiles(folder, "*_input")
        .Select(path => Path.GetFileName(path))
        .Where(file => file.StartsWith("temp") || file.StartsWith("fan"))
        .OrderBy(file => file, StringComparer.Ordinal)
        .Select(file =>
        {
          var channel = file.Substring(0, file.Length - "_input".Length);
          var isFan = channel.StartsWith("fan");
          var number = channel.Substring(isFan ? 3 : 4);
          var name = ReadText(Path.Combine(folder, channel + "_label"))
            ?? (isFan ? "Fan #" : "Temperature #") + number;
          return new Sensor(
            name,
            isFan ? SensorType.Fan : SensorType.Temperature,
            "/" + Path.GetFileName(folder) + "/" + channel,
            Path.Combine(folder, file),
            isFan ? 1f : 1000f
          );
        })
        .ToArray();

    internal static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;
  }

  internal sealed class Chip : IHardware
  {
    public Chip(string name, HardwareType type, Sensor[] sensors, IHardware[] subHardware)
    {
      Name = name;
      HardwareType = type;
      Sensors = sensors;
      SubHardware = subHardware;
    }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; }

    // Like the real library, Update re-reads this hardware's own sensors, not its sub-hardware's.
    public void Update()
    {
      foreach (Sensor sensor in Sensors)
      {
        sensor.Read();
      }
    }
  }

  internal sealed class Sensor : ISensor
  {
    private readonly string path;
    private readonly float divisor;

    public Sensor(string name, SensorType type, string identifier, string path, float divisor)
    {
      Name = name;
      SensorType = type;
      Identifier = identifier;
      this.path = path;
      this.divisor = divisor;
    }

    public string Name { get; }
    public SensorType SensorType { get; }
    public string Identifier { get; }
    public float? Value { get; private set; }

    // A file that is gone or does not hold a number leaves the sensor without a value.
    public void Read()
    {
      try
      {
        Value = float.Parse(Computer.ReadText(path), CultureInfo.InvariantCulture) / divisor;
      }
      catch (Exception)
      {
        Value = null;
      }
    }
  }
}
