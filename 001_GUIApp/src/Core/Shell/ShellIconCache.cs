/*
 * Turns shell icons and images into frozen WPF bitmaps and caches them under a string key. Each
 * public getter builds a key from its kind, its path or extension, and the size, then hands Cached
 * a loader. ListIcon goes through the system image list; FactoryImage goes through a shell item's
 * image factory and converts the resulting DIB by hand. Freezing lets a bitmap loaded on a
 * background thread be used on the UI thread. Failures, exceptions included, are cached as null.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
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

    /// <summary>
    /// SiigbfIconOnly asks the factory for an icon rather than a thumbnail.
    /// </summary>
    public static BitmapSource? GetImageFactoryIcon(string path, int size)
        => Cached($"item|{path}|{size}", () => FactoryImage(path, size, SiigbfIconOnly));

    /// <summary>The icon of a shell item named like "shell:::{clsid}".</summary>
    public static BitmapSource? GetShellItemIcon(string shellName, int size)
        => GetImageFactoryIcon(shellName, size);

    /// <summary>
    /// A null result is stored as well, so a failed lookup is not tried again until the cache is
    /// cleared.
    /// </summary>
    internal static BitmapSource? Cached(string key, Func<BitmapSource?> load)
    {
        if (Cache.TryGetValue(key, out var image))
            return image;

        try { image = load(); }
        catch { image = null; }

        // Once 2048 entries are held, the whole cache is dropped rather than trimmed, so the next
        // calls load afresh.
        if (Cache.Count >= MaxEntries)
            Cache.Clear();
        return Cache[key] = image;
    }

    /// <summary>An image of the shell item's image factory (icon or thumbnail, by flags).</summary>
    internal static BitmapSource? FactoryImage(string name, int size, int flags)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        // An exception from creating the item reaches Cached, which stores null.
        var factory = (IShellItemImageFactory)ShellNative.SHCreateItemFromParsingName(name, 0, ref iid);
        if (factory.GetImage(new ShellContextMenu.SIZE { cx = size, cy = size }, flags, out var bitmap) < 0)
            return null;

        try
        {
            return Freeze(FromDibSection(bitmap));
        }
        finally
        {
            // The bitmap handle belongs to this method and is deleted once its pixels have been
            // copied into the BitmapSource.
            ShellContextMenu.DeleteObject(bitmap);
        }
    }

    // The factory's bitmap is a 32-bit DIB with premultiplied alpha, which CreateBitmapSourceFromHBitmap
    // drops; its pixels are read as they are, turned upright when the DIB is bottom-up.
    private static BitmapSource FromDibSection(nint bitmap)
    {
        var dib = new DIBSECTION();
        // Falls back to the plain conversion when the handle is not a readable 32-bit DIB section.
        if (GetObject(bitmap, Marshal.SizeOf<DIBSECTION>(), ref dib) == 0 || dib.bmBitsPixel != 32 || dib.bmBits == 0)
            return Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

        // Stride times height covers every row; a 16×16 image with a stride of 64 gives 1024
        // bytes.
        var pixels = new byte[dib.bmWidthBytes * dib.bmHeight];
        Marshal.Copy(dib.bmBits, pixels, 0, pixels.Length);
        bool hasAlpha = false;
        // Every fourth byte is alpha. If all of them are zero, the image is read as Bgr32 so it is
        // not drawn fully transparent.
        for (int i = 3; i < pixels.Length && !hasAlpha; i += 4)
            hasAlpha = pixels[i] != 0;

        BitmapSource image = BitmapSource.Create(dib.bmWidth, dib.bmHeight, 96, 96,
            hasAlpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32, null, pixels, dib.bmWidthBytes);
        // A positive DIB height means the rows are stored bottom-up, so the image is flipped
        // vertically.
        return dib.biHeight > 0 ? new TransformedBitmap(image, new ScaleTransform(1, -1)) : image;
    }

    private static BitmapSource? ListIcon(string name, uint attributes, uint flags, int size)
    {
        var info = new SHFILEINFO();
        // A return of zero means the shell found no entry for the name.
        if (SHGetFileInfo(name, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), ShgfiSysIconIndex | flags) == 0)
            return null;

        var iid = typeof(IImageList).GUID;
        // For example, size 24 takes list 0, size 40 takes list 2, and any size above 48 takes
        // list 4.
        int list = size <= 16 ? 1 : size <= 32 ? 0 : size <= 48 ? 2 : 4; // small, large, extra large, jumbo
        if (SHGetImageList(list, ref iid, out var images) < 0 || images.GetIcon(info.iIcon, IldTransparent, out var icon) < 0)
            return null;

        try
        {
            return Freeze(Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
        }
        finally
        {
            // The icon handle from GetIcon is owned here and is destroyed once the bitmap has been
            // made from it.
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
        /// <summary>
        /// These placeholder slots keep GetIcon at its native vtable position; they are never
        /// called.
        /// </summary>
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

    [StructLayout(LayoutKind.Sequential)]
    private struct DIBSECTION
    {
        /// <summary>
        /// The layout follows GDI's DIBSECTION: a BITMAP header, then a BITMAPINFOHEADER, the three
        /// bit-field masks, the section handle and the offset.
        /// </summary>
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
        public int biSize, biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        public int dsBitfield0, dsBitfield1, dsBitfield2;
        public nint dshSection;
        public int dsOffset;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint bitmap, int size, ref DIBSECTION dib);
}
