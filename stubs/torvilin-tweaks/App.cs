// Stand-in for the Torvilin Tweaks app, which is not part of this project. Setup installs it as
// torvilin-tweaks.exe and starts it; each start appends a line to torvilin-tweaks.log beside the
// exe, then it exits.
using System;
using System.IO;

internal static class App
{
    private static void Main()
    {
        File.AppendAllText(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "torvilin-tweaks.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " started" + Environment.NewLine);
    }
}
