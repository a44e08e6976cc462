using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace GUI_App.Core.Shell;

/// <summary>Shell commands of the file list: delete, shortcuts, file location and Properties.</summary>
public static class ShellActions
{
    private const uint ShopFilePath = 2;

    /// <summary>Writes a .lnk at linkPath that points to targetPath.</summary>
    public static void CreateShortcut(string targetPath, string linkPath)
    {
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(targetPath);
        ((IPersistFile)link).Save(linkPath, true);
    }

    /// <summary>Deletes for good; call on an STA thread. Throws on failure, OperationCanceledException on cancel.</summary>
    public static void DeletePermanently(IReadOnlyList<string> paths, nint owner)
        => RecycleBinShell.Delete(paths, owner, recycle: false);

    /// <summary>Moves to the Recycle Bin and remembers it for undo; call on an STA thread. Throws like DeletePermanently.</summary>
    public static void DeleteToRecycleBin(IReadOnlyList<string> paths, nint owner)
        => RecycleBinShell.Delete(paths, owner, recycle: true);

    /// <summary>Opens the folder that holds path in Explorer, with the item selected.</summary>
    public static void OpenFileLocation(string path)
    {
        var pidl = ShellContextMenu.ParseDisplayName(path);
        try
        {
            Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl, 0, 0, 0));
        }
        finally
        {
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>Opens the shell's Properties sheet of path.</summary>
    public static void ShowProperties(nint owner, string path)
    {
        if (!SHObjectProperties(owner, ShopFilePath, path, null))
            throw new Win32Exception();
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath_Slot();
        void GetIDList_Slot();
        void SetIDList_Slot();
        void GetDescription_Slot();
        void SetDescription_Slot();
        void GetWorkingDirectory_Slot();
        void SetWorkingDirectory_Slot();
        void GetArguments_Slot();
        void SetArguments_Slot();
        void GetHotkey_Slot();
        void SetHotkey_Slot();
        void GetShowCmd_Slot();
        void SetShowCmd_Slot();
        void GetIconLocation_Slot();
        void SetIconLocation_Slot();
        void SetRelativePath_Slot();
        void Resolve_Slot();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint items, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SHObjectProperties(nint owner, uint type, string name, string? page);
}
