using System;
using System.Runtime.InteropServices;

namespace GUI_App.Core.Shell;

/// <summary>Shell item declarations shared by the shell services.</summary>
internal static class ShellNative
{
    public const uint SigdnDesktopAbsoluteParsing = 0x8002_8000, SigdnFileSysPath = 0x8005_8000;

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItem
    {
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public static extern object SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid);

    [DllImport("shell32.dll")]
    private static extern int SHGetNameFromIDList(nint pidl, uint sigdn, out nint name);

    /// <summary>The name of an ID list, or null when it has none of that kind.</summary>
    public static string? GetName(nint pidl, uint sigdn)
    {
        if (SHGetNameFromIDList(pidl, sigdn, out var name) < 0)
            return null;
        try { return Marshal.PtrToStringUni(name); }
        finally { Marshal.FreeCoTaskMem(name); }
    }
}
