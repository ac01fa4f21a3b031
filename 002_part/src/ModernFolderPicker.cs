using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Windows' modern folder dialog: the common item dialog (IFileOpenDialog) with FOS_PICKFOLDERS,
/// through COM interop.
/// </summary>
internal static class ModernFolderPicker
{
    private static readonly Guid FileOpenDialogClass = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
    private const uint PickFolders = 0x20;
    private const uint ForceFileSystem = 0x40;
    private const uint FileSystemPath = 0x80058000;
    private static bool? available;

    /// <summary>
    /// Whether the dialog can be created on this system. The answer is kept after the first try.
    /// </summary>
    internal static bool Available
    {
        get
        {
            if (available == null)
            {
                IFileOpenDialog dialog = Create();
                if (dialog != null) Marshal.ReleaseComObject(dialog);
            }
            return available.Value;
        }
    }

    /// <summary>
    /// Returns the chosen folder, or null when the user cancels or the dialog is unavailable.
    /// </summary>
    internal static string Pick(IntPtr owner, string title, string initial)
    {
        IFileOpenDialog dialog = Create();
        if (dialog == null)
            return null;
        try
        {
            uint options;
            dialog.GetOptions(out options);
            dialog.SetOptions(options | PickFolders | ForceFileSystem);
            dialog.SetTitle(title);
            IShellItem folder;
            if (Directory.Exists(initial) && SHCreateItemFromParsingName(initial, IntPtr.Zero, typeof(IShellItem).GUID, out folder) == 0)
                dialog.SetFolder(folder);
            // Show reports a cancel as a failure HRESULT, not as an exception.
            if (dialog.Show(owner) != 0)
                return null;
            IShellItem result;
            dialog.GetResult(out result);
            string path;
            result.GetDisplayName(FileSystemPath, out path);
            return path;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    // Every try records whether the dialog could be created, so Available after a Pick that
    // returned null does not create a second dialog only to find out.
    private static IFileOpenDialog Create()
    {
        IFileOpenDialog dialog = null;
        try
        {
            dialog = (IFileOpenDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(FileOpenDialogClass, true));
        }
        catch { }
        available = dialog != null;
        return dialog;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId, out IShellItem item);

    // The methods stand in vtable order up to the last one called; the ones after GetResult are
    // left out.
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid interfaceId, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }
}
