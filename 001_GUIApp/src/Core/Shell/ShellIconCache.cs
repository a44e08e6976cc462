using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace GUI_App.Core.Shell;

/// <summary>
/// Shell icons by icon key, by path and by shell item, cached and frozen; safe to call from
/// background threads. A call that finds no icon returns null.
/// </summary>
public static class ShellIconCache
{
    private const uint ShgfiSysIconIndex = 0x4000, ShgfiUseFileAttributes = 0x10;
    private const uint FileAttributeDirectory = 0x10, FileAttributeNormal = 0x80;
    private const int IldTransparent = 1, SiigbfIconOnly = 4, MaxEntries = 2048;

    private static readonly ConcurrentDictionary<string, BitmapSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The icon of a file type (iconKey is its extension) or of a folder.</summary>
    public static BitmapSource? GetIcon(string iconKey, bool isDirectory, int size)
        => Cached($"key|{isDirectory}|{iconKey}|{size}", () => ListIcon("file" + iconKey,
            isDirectory ? FileAttributeDirectory : FileAttributeNormal, ShgfiUseFileAttributes, size));

    /// <summary>The icon of this very file, folder or drive (programs, shortcuts, drives).</summary>
    public static BitmapSource? GetPathIcon(string path, int size)
        => Cached($"path|{path}|{size}", () => ListIcon(path, 0, 0, size));

    public static BitmapSource? GetImageFactoryIcon(string path, int size)
        => Cached($"item|{path}|{size}", () => FactoryImage(path, size, SiigbfIconOnly));

    /// <summary>The icon of a shell item named like "shell:::{clsid}".</summary>
    public static BitmapSource? GetShellItemIcon(string shellName, int size)
        => GetImageFactoryIcon(shellName, size);

    internal static BitmapSource? Cached(string key, Func<BitmapSource?> load)
    {
        if (Cache.TryGetValue(key, out var image))
            return image;

        try { image = load(); }
        catch { image = null; }

        if (Cache.Count >= MaxEntries)
            Cache.Clear();
        return Cache[key] = image;
    }

    /// <summary>An image of the shell item's image factory (icon or thumbnail, by flags).</summary>
    internal static BitmapSource? FactoryImage(string name, int size, int flags)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        var factory = (IShellItemImageFactory)ShellNative.SHCreateItemFromParsingName(name, 0, ref iid);
        if (factory.GetImage(new ShellContextMenu.SIZE { cx = size, cy = size }, flags, out var bitmap) < 0)
            return null;

        try
        {
            return Freeze(Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
        }
        finally
        {
            ShellContextMenu.DeleteObject(bitmap);
        }
    }

    private static BitmapSource? ListIcon(string name, uint attributes, uint flags, int size)
    {
        var info = new SHFILEINFO();
        if (SHGetFileInfo(name, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), ShgfiSysIconIndex | flags) == 0)
            return null;

        var iid = typeof(IImageList).GUID;
        int list = size <= 16 ? 1 : size <= 32 ? 0 : size <= 48 ? 2 : 4; // small, large, extra large, jumbo
        if (SHGetImageList(list, ref iid, out var images) < 0 || images.GetIcon(info.iIcon, IldTransparent, out var icon) < 0)
            return null;

        try
        {
            return Freeze(Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
        }
        finally
        {
            DestroyIcon(icon);
        }
    }

    private static BitmapSource Freeze(BitmapSource image)
    {
        image.Freeze();
        return image;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        void Add_Slot();
        void ReplaceIcon_Slot();
        void SetOverlayImage_Slot();
        void Replace_Slot();
        void AddMasked_Slot();
        void Draw_Slot();
        void Remove_Slot();
        [PreserveSig]
        int GetIcon(int index, int flags, out nint icon);
    }

    [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(ShellContextMenu.SIZE size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int list, ref Guid riid, out IImageList images);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
