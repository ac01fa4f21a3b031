using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

// Runs the built helper as a child process, with its data folder and the hwmon tree it reads both
// in a temporary folder.
public sealed class SensorHelperTests : IDisposable
{
  private readonly string root = Directory.CreateTempSubdirectory("sensor-helper-").FullName;
  private readonly List<Process> started = new List<Process>();

  public SensorHelperTests() => Directory.CreateDirectory(Path.Combine(root, "data"));

  private string HelperDir => Path.Combine(root, "data", "TorvilinTweaks", "sensor-helper");

  private string SamplePath => Path.Combine(HelperDir, "sample.json");

  private void Chip(string folder, string name, params string[] filesAndTexts)
  {
    var dir = Path.Combine(root, "hwmon", folder);
    Directory.CreateDirectory(dir);
    File.WriteAllText(Path.Combine(dir, "name"), name + "\n");
    for (var i = 0; i < filesAndTexts.Length; i += 2)
    {
      File.WriteAllText(Path.Combine(dir, filesAndTexts[i]), filesAndTexts[i + 1] + "\n");
    }
  }

  private Process Start()
  {
    var psi = new ProcessStartInfo(
      Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
      Path.Combine(AppContext.BaseDirectory, "SensorHelper.dll")
    );
    psi.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
    psi.Environment["HWMON_ROOT"] = Path.Combine(root, "hwmon");
    var process = Process.Start(psi);
    started.Add(process);
    return process;
  }

  private static bool WaitFor(Func<bool> condition)
  {
    var clock = Stopwatch.StartNew();
    while (!condition())
    {
      if (clock.ElapsedMilliseconds > 15000) return false;
      Thread.Sleep(100);
    }
    return true;
  }

  private JsonElement? Sample()
  {
    try
    {
      return JsonDocument.Parse(File.ReadAllText(SamplePath)).RootElement;
    }
    catch (IOException)
    {
      return null;
    }
  }

  [Fact]
  public void Sample_TakesTheBestCpuBucketAndPlausibleFans_AndIsReadAgainEverySecond()
  {
    // Tctl outranks a higher package reading; the Tdie reading above 125 is dropped, or it would win.
    Chip("hwmon0", "k10temp", "temp1_label", "Tctl", "temp1_input", "61500", "temp2_label", "Tdie", "temp2_input", "130000");
    Chip("hwmon1", "coretemp", "temp1_label", "Package id 0", "temp1_input", "80000");
    Chip("hwmon2", "nct6775", "fan1_label", "CPU Fan", "fan1_input", "1200", "fan2_input", "40000");
    Chip("hwmon3", "amdgpu", "fan1_input", "1500");
    Start();

    Assert.True(WaitFor(() => Sample() != null));
    var sample = Sample().Value;
    Assert.Equal(61.5, sample.GetProperty("cpuTempC").GetDouble());
    var fans = sample.GetProperty("fans").EnumerateArray().ToList();
    Assert.Equal(new[] { 1500.0, 1200.0 }, fans.Select(f => f.GetProperty("rpm").GetDouble()));
    Assert.Equal("nct6775 · CPU Fan", fans[1].GetProperty("name").GetString());

    File.WriteAllText(Path.Combine(root, "hwmon", "hwmon0", "temp1_input"), "63000\n");
    Assert.True(WaitFor(() => Sample()?.GetProperty("cpuTempC").GetDouble() == 63.0));
  }

  [Fact]
  public void SecondCopy_LeavesAtOnce_AndStopFlagEndsTheFirstAndRemovesTheSample()
  {
    var first = Start();
    Assert.True(WaitFor(() => File.Exists(SamplePath)));

    var second = Start();
    Assert.True(second.WaitForExit(10000));
    Assert.False(first.HasExited);

    File.WriteAllText(Path.Combine(HelperDir, "stop.flag"), "");
    Assert.True(first.WaitForExit(10000));
    Assert.False(File.Exists(SamplePath));
    Assert.False(File.Exists(Path.Combine(HelperDir, "sample.tmp")));
  }

  [Fact]
  public void DisabledFlag_KeepsItFromStarting()
  {
    Directory.CreateDirectory(HelperDir);
    File.WriteAllText(Path.Combine(HelperDir, "disabled.flag"), "");

    Assert.True(Start().WaitForExit(10000));
    Assert.False(File.Exists(SamplePath));
  }

  public void Dispose()
  {
    foreach (var process in started)
    {
      if (!process.HasExited) process.Kill();
      process.WaitForExit();
      process.Dispose();
    }
    Directory.Delete(root, true);
  }
}
