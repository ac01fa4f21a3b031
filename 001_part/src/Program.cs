using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using LibreHardwareMonitor.Hardware;

// Reads CPU temperature and fan speeds with LibreHardwareMonitorLib and writes
// them to a JSON file the app's sensor poller picks up.
//
// Exits when a `stop.flag` or `disabled.flag` file appears in its folder.
internal static class SensorHelper
{
  private const int IntervalMs = 1000;

  private static string Dir() =>
    Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "TorvilinTweaks",
      "sensor-helper"
    );

  private static void Log(string message)
  {
    // Logging failures are swallowed so that logging can never stop the helper.
    try
    {
      File.AppendAllText(
        Path.Combine(Dir(), "helper.log"),
        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
          + " "
          + message
          + Environment.NewLine
      );
    }
    catch
    {
    }
  }

  private static void Main()
  {
    try
    {
      Directory.CreateDirectory(Dir());
      // FileShare.None on a stream held open for the whole of Run makes this a single-instance
      // lock: a second copy fails to open it and leaves through the IOException catch.
      using (
        new FileStream(
          Path.Combine(Dir(), "helper.lock"),
          FileMode.OpenOrCreate,
          FileAccess.ReadWrite,
          FileShare.None
        )
      )
      {
        Run();
      }
    }
    catch (IOException)
    {
      // Another instance already holds the lock — nothing to do.
    }
    catch (Exception e)
    {
      Log("helper failed: " + e.Message);
    }
  }

  private static void Run()
  {
    var dir = Dir();
    var samplePath = Path.Combine(dir, "sample.json");
    var tmpPath = Path.Combine(dir, "sample.tmp");
    var stopFlag = Path.Combine(dir, "stop.flag");
    var disabledFlag = Path.Combine(dir, "disabled.flag");

    try
    {
      Directory.CreateDirectory(dir);
    }
    catch (Exception e)
    {
      Log("create dir failed: " + e.Message);
      return;
    }

    if (File.Exists(stopFlag) || File.Exists(disabledFlag))
    {
      return;
    }

    Computer computer;
    try
    {
      // Motherboard and GPU are enabled for their fan sensors; temperature is read only from CPU
      // hardware.
      computer = new Computer { IsCpuEnabled = true, IsMotherboardEnabled = true, IsGpuEnabled = true };
      computer.Open();
    }
    catch (Exception e)
    {
      Log("hardware open failed: " + e);
      return;
    }

    var failures = 0;
    while (!File.Exists(stopFlag) && !File.Exists(disabledFlag))
    {
      var temp = ReadCpuTemperature(computer);
      var fans = ReadFans(computer);
      var wrote =
        WriteSample(
          samplePath,
          tmpPath,
          temp,
          fans
        );

      if (!wrote)
      {
        failures++;
        // This logs once, at exactly three failures in a row, rather than every second; a
        // successful write resets the count.
        if (failures == 3)
        {
          Log("sample writes are failing — is the folder writable?");
        }
      }
      else
      {
        failures = 0;
      }

      Thread.Sleep(IntervalMs);
    }

    try
    {
      computer.Close();
    }
    catch
    {
    }
    try
    {
      // The sample is removed on exit so the app is not left polling a stale reading.
      File.Delete(samplePath);
      File.Delete(tmpPath);
    }
    catch
    {
    }
  }

  private static bool WriteSample(string samplePath, string tmpPath, double? temp, string fans)
  {
    var json =
      "{\"cpuTempC\":"
      + (temp.HasValue ? temp.Value.ToString("F1", CultureInfo.InvariantCulture) : "null")
      + ",\"ts\":"
      + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
      + ",\"fans\":"
      + fans
      + "}";
    try
    {
      // The sample is written to the temp file and then swapped in, so the poller never reads a
      // half-written sample.json. File.Replace needs an existing target, so the first write uses
      // Move instead.
      File.WriteAllText(tmpPath, json);
      if (File.Exists(samplePath))
      {
        File.Replace(tmpPath, samplePath, null);
      }
      else
      {
        File.Move(tmpPath, samplePath);
      }
      return true;
    }
    catch (Exception e)
    {
      Log("write sample failed: " + e.Message);
      return false;
    }
  }

  private static string JsonString(string value)
  {
    var sb = new StringBuilder("\"");
    foreach (char c in value)
    {
      if (c == '"' || c == '\\')
      {
        sb.Append('\\').Append(c);
      }
      else if (c < 0x20)
      {
        sb.Append("\\u").Append(((int)c).ToString("x4"));
      }
      else
      {
        sb.Append(c);
      }
    }
    return sb.Append('"').ToString();
  }

  // Every fan sensor LHM can see: {id, name, rpm}.
  private static string ReadFans(Computer computer)
  {
    var fans = new List<string>();
    foreach (var hardware in computer.Hardware)
    {
      CollectFans(hardware, fans);
    }
    return "[" + string.Join(",", fans) + "]";
  }

  private static void CollectFans(IHardware hardware, List<string> fans)
  {
    try
    {
      hardware.Update();
      foreach (var s in hardware.Sensors)
      {
        if (s.SensorType != SensorType.Fan || s.Value == null)
        {
          continue;
        }
        double rpm = s.Value.Value;
        // Readings that are not finite or fall outside 0–30000 RPM are skipped.
        if (double.IsNaN(rpm) || double.IsInfinity(rpm) || rpm < 0.0 || rpm > 30000.0)
        {
          continue;
        }
        fans.Add(
          "{\"id\":"
          + JsonString(s.Identifier.ToString())
          + ",\"name\":"
          + JsonString(hardware.Name + " · " + s.Name)
          + ",\"rpm\":"
          + rpm.ToString("F0", CultureInfo.InvariantCulture)
          + "}"
        );
      }
    }
    catch
    {
    }

    // Sub-hardware is still walked when the parent's update or sensor read throws.
    foreach (var sub in hardware.SubHardware)
    {
      CollectFans(sub, fans);
    }
  }

  private static double? ReadCpuTemperature(Computer computer)
  {
    double package = double.NaN;
    double core = double.NaN;
    double other = double.NaN;
    double tctl = double.NaN;

    foreach (var hardware in computer.Hardware)
    {
      if (hardware.HardwareType != HardwareType.Cpu)
      {
        continue;
      }

      try
      {
        hardware.Update();
      }
      catch (Exception e)
      {
        Log("update failed for " + hardware.Name + ": " + e.Message);
        continue;
      }

      foreach (var sensor in hardware.Sensors)
      {
        if (sensor.SensorType != SensorType.Temperature || sensor.Value == null)
        {
          continue;
        }
        double value = sensor.Value.Value;
        // Readings at or below 0.5 or above 125 °C are dropped as implausible.
        if (double.IsNaN(value) || value <= 0.5 || value > 125.0)
        {
          continue;
        }
        var name = sensor.Name.ToLowerInvariant();
        if (name.Contains("tctl") || name.Contains("tdie"))
        {
          if (double.IsNaN(tctl) || value > tctl) tctl = value;
        }
        else if (name.Contains("package"))
        {
          if (double.IsNaN(package) || value > package) package = value;
        }
        else if (name.Contains("core average") || name.Contains("core max"))
        {
          if (double.IsNaN(core) || value > core) core = value;
        }
        else if (double.IsNaN(other) || value > other)
        {
          other = value;
        }
      }
    }

    // Priority is Tctl/Tdie, then package, then core average/max, then any other CPU sensor. Each
    // bucket holds the highest reading across all CPUs.
    if (!double.IsNaN(tctl)) return tctl;
    if (!double.IsNaN(package)) return package;
    if (!double.IsNaN(core)) return core;
    if (!double.IsNaN(other)) return other;
    return null;
  }
}
