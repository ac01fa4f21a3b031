using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Setup's engine and silent update, run under Mono against installs in a temporary folder. The
/// per-user install record these tests write is put back as it was afterwards.
/// </summary>
public sealed class InstallEngineTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    private readonly object savedRecord = Registry.GetValue(@"HKEY_CURRENT_USER\" + InstallEngine.RecordKey, InstallEngine.RecordValue, null);

    public InstallEngineTests()
    {
        Directory.CreateDirectory(root);
    }

    private string Destination { get { return Path.Combine(root, "Torvilin Tweaks"); } }

    private string Exe { get { return Path.Combine(Destination, InstallEngine.ExeName); } }

    private int Install()
    {
        InstallChoices choices = new InstallChoices { Destination = Destination };
        return InstallEngine.RunInstall(choices, delegate { }).Code;
    }

    private static int SilentUpdate(params string[] args)
    {
        MethodInfo method = typeof(SetupEntry).GetMethod("SilentUpdate", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)method.Invoke(null, new object[] { args });
    }

    [Fact]
    public void SilentUpdate_WithoutAnInstall_Gives1()
    {
        Assert.Equal(0, Install());
        File.Delete(Exe);

        Assert.Null(InstallEngine.GetExistingInstallPath());
        Assert.Equal(1, SilentUpdate("/S"));
    }

    [Fact]
    public void SilentUpdate_ReplacesTheFilesInPlace_AndRestartsTheAppUnlessNoRestart()
    {
        Assert.Equal(0, Install());
        Assert.Equal(Destination, InstallEngine.GetExistingInstallPath());
        File.WriteAllText(Exe, "stale");
        string log = Path.Combine(Destination, "torvilin-tweaks.log");

        Assert.Equal(0, SilentUpdate("/S", "/NORESTART"));
        Assert.NotEqual("stale", File.ReadAllText(Exe));
        Thread.Sleep(1000);
        Assert.False(File.Exists(log));

        Assert.Equal(0, SilentUpdate("/S"));
        Stopwatch clock = Stopwatch.StartNew();
        while (!File.Exists(log) && clock.ElapsedMilliseconds < 20000)
            Thread.Sleep(100);
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void RunInstall_Failing_ReturnsItsCodeAndKeepsTheEarlierInstall()
    {
        Assert.Equal(0, Install());
        File.WriteAllText(Path.Combine(Destination, "settings.ini"), "kept");
        // A file where the staging folder goes makes the extract step fail.
        File.WriteAllText(Destination + ".partial", "");

        int code = Install();

        Assert.NotEqual(0, code);
        Assert.NotEqual(1, code);
        Assert.NotEqual(2, code);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(Destination, "settings.ini")));
        Assert.Equal(Destination, InstallEngine.GetExistingInstallPath());
    }

    [Fact]
    public void ValidDestination_RefusesWhatTheLocationPageMustNotAccept()
    {
        string file = Path.Combine(root, "file.txt");
        File.WriteAllText(file, "");
        string busy = Path.Combine(root, "busy");
        Directory.CreateDirectory(busy);
        File.WriteAllText(Path.Combine(busy, "other.txt"), "");

        Assert.Throws<ArgumentException>(delegate { InstallEngine.ValidDestination("   "); });
        Assert.Throws<ArgumentException>(delegate { InstallEngine.ValidDestination("Apps/Torvilin Tweaks"); });
        Assert.Throws<ArgumentException>(delegate { InstallEngine.ValidDestination(root + "/bad\0name"); });
        Assert.Throws<ArgumentException>(delegate { InstallEngine.ValidDestination(file); });
        Assert.Throws<ArgumentException>(delegate { InstallEngine.ValidDestination(busy); });

        Assert.Equal(0, Install());
        Assert.Equal(Destination, InstallEngine.ValidDestination(" " + Destination + "/ "));
    }

    public void Dispose()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InstallEngine.RecordKey))
        {
            if (savedRecord == null)
                key.DeleteValue(InstallEngine.RecordValue, false);
            else
                key.SetValue(InstallEngine.RecordValue, savedRecord);
        }
        Directory.Delete(root, true);
    }
}
