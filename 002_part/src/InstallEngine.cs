using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

/// <summary>
/// What one install is asked to do. The silent update fills only the two paths.
/// </summary>
internal sealed class InstallChoices
{
    internal string Destination;
    internal string ExistingPath;
    internal bool DesktopShortcut;
    internal bool StartMenuShortcut;
    internal bool LaunchAfter;
}

/// <summary>
/// Code is 0 for a finished install, otherwise the code of the step that failed.
/// </summary>
internal sealed class InstallResult
{
    internal int Code;
}

internal static class InstallEngine
{
    internal const string ExeName = "torvilin-tweaks.exe";
    // The install location is recorded per user, so neither the record nor the files need
    // administrator rights.
    internal const string RecordKey = @"Software\Torvilin Tweaks";
    internal const string RecordValue = "InstallLocation";
    private const string ShortcutName = "Torvilin Tweaks.lnk";
    private const string InvalidPath = "That folder path isn't valid. Check it for characters such as < > | ? *.";

    // Each failing step has a code of its own. Codes 1 and 2 belong to the silent update, so these
    // start at 10.
    private const int CodePrepare = 10;
    private const int CodePayload = 11;
    private const int CodeExtract = 12;
    private const int CodeReplace = 13;
    private const int CodeRecord = 14;

    /// <summary>
    /// The recorded install folder while the app's exe is still in it, otherwise null.
    /// </summary>
    internal static string GetExistingInstallPath()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RecordKey))
            {
                string path = key == null ? null : key.GetValue(RecordValue) as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, ExeName)))
                    return path;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the cleaned full path of the folder, or throws an exception whose message is the
    /// sentence the location page shows.
    /// </summary>
    internal static string ValidDestination(string text)
    {
        string folder = (text ?? "").Trim();
        if (folder.Length == 0)
            throw new ArgumentException("Choose a folder to install Torvilin Tweaks in.");

        string root;
        try
        {
            root = Path.GetPathRoot(folder) ?? "";
        }
        catch (ArgumentException)
        {
            throw new ArgumentException(InvalidPath);
        }
        // "\Apps" and "C:Apps" have a root but still depend on the current drive or folder. A full
        // path has a root such as "C:\" or "\\server\share", or "/" on Unix.
        if (root.Length < 3 && !(root.Length == 1 && Path.DirectorySeparatorChar == '/'))
            throw new ArgumentException("Enter a full folder path, such as C:\\Apps\\Torvilin Tweaks.");
        foreach (string part in folder.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException(InvalidPath);
        }

        string path;
        try
        {
            path = Path.GetFullPath(folder);
        }
        catch (Exception)
        {
            throw new ArgumentException(InvalidPath);
        }
        if (path.Length > Path.GetPathRoot(path).Length)
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (File.Exists(path))
            throw new ArgumentException("That path is a file. Choose a folder instead.");
        // This is the rule Browse applies: a folder that already holds anything must be an
        // existing install of the app.
        if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length > 0 && !File.Exists(Path.Combine(path, ExeName)))
            throw new ArgumentException("That folder isn't empty. Choose an empty or new folder.");
        return path;
    }

    /// <summary>
    /// Extracts the payload into a staging folder beside Destination and swaps it in, then records
    /// the location. A failure at any step puts the earlier install back as it was.
    /// </summary>
    internal static InstallResult RunInstall(InstallChoices choices, Action<string> progress)
    {
        string destination = choices.Destination;
        string staging = destination + ".partial";
        string previous = destination + ".previous";
        int step = CodePrepare;
        bool movedAside = false;
        bool swapped = false;
        try
        {
            progress(string.Equals(choices.ExistingPath, destination, StringComparison.OrdinalIgnoreCase)
                ? "Updating Torvilin Tweaks…"
                : "Installing Torvilin Tweaks…");
            // Folders left by an interrupted earlier run are cleared first.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(previous)) Directory.Delete(previous, true);

            step = CodePayload;
            progress("Unpacking files…");
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorvilinInstallerPayload"))
            {
                if (payload == null)
                    throw new FileNotFoundException("The payload resource is missing.");
                step = CodeExtract;
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(staging);
                }
            }

            step = CodeReplace;
            progress("Putting the new files in place…");
            if (Directory.Exists(destination))
            {
                Directory.Move(destination, previous);
                movedAside = true;
            }
            Directory.Move(staging, destination);
            swapped = true;

            step = CodeRecord;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RecordKey))
            {
                key.SetValue(RecordValue, destination);
            }

            progress("Cleaning up…");
            // The earlier version is no longer needed. If it cannot be removed now, the next install
            // clears it.
            try { if (movedAside) Directory.Delete(previous, true); } catch { }
            return new InstallResult { Code = 0 };
        }
        catch
        {
            try
            {
                if (swapped) Directory.Delete(destination, true);
                if (movedAside) Directory.Move(previous, destination);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
            catch { }
            return new InstallResult { Code = step };
        }
    }

    /// <summary>
    /// Creates or removes the Desktop and Start menu shortcuts to match the choices. This runs on the
    /// UI thread after the install has succeeded, so a shortcut that cannot be made is skipped
    /// instead of thrown.
    /// </summary>
    internal static void ApplyShortcutChoices(InstallChoices choices)
    {
        string exe = Path.Combine(choices.Destination, ExeName);
        ApplyShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), choices.DesktopShortcut, exe);
        ApplyShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), choices.StartMenuShortcut, exe);
    }

    private static void ApplyShortcut(string folder, bool wanted, string exe)
    {
        // A system without this special folder gets no shortcut there.
        if (string.IsNullOrEmpty(folder))
            return;
        string path = Path.Combine(folder, ShortcutName);
        try
        {
            if (!wanted)
            {
                File.Delete(path);
                return;
            }
            // The Windows shell's WScript.Shell object writes the .lnk file. Elsewhere it does not
            // exist, CreateInstance throws and the shortcut is skipped.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(shellType);
            object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        catch { }
    }
}
