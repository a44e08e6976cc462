/*
 * Builds and shows a native Windows shell context menu for a set of file paths or for a folder
 * background, restyles it to the application's WPF theme, and runs whatever the user picks. Show
 * gathers one or two IContextMenu sources, lets each fill the same popup within its own command-ID
 * range, prunes hidden entries, duplicates and stray separators, then adds host extras and paste
 * fallbacks and converts entries to owner-draw. While TrackPopupMenuEx runs, a window subclass
 * sends measure, draw, menu-char and submenu-init messages either to the owner-draw painter or to
 * the source menu that owns the entry. After a selection, host verbs and extras are dispatched
 * directly. Native commands are found again on a freshly built menu by label, ID and ordinal, with
 * several fallbacks. The static fields hold the tracked menu, its themed-item records and GDI
 * objects for the length of one Show call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfApplication = System.Windows.Application;

namespace GUI_App.Core.Shell;

public static class ShellContextMenu
{
    // Reserve a wide ID range per source menu: each IContextMenu hands out contiguous command
    // IDs starting at its own idCmdFirst, and the per-source base is recovered from the id the
    // user picked. Giving every source a distinct base keeps the two menus' command-ID spaces
    // from colliding, so an item from the second menu can never be mistaken for one from the
    // first.
    private const uint IdFirst = 1;
    /// <summary>
    /// Host extras take IDs from here upward, so extra i gets 36864 + i. The two fallback paste IDs
    /// sit just below it. With IdFirst 1 and 8192 IDs per source, the source ranges run 1–8192,
    /// 8193–16384 and so on, so four ranges end below the fallback IDs.
    /// </summary>
    private const uint IdExtraFirst = 36864;
    /// <summary>
    /// Chosen when the host allows Paste and the popup has no native Paste entry; Show maps it to
    /// the host verb "paste".
    /// </summary>
    private const uint IdFallbackPaste = 36863;
    /// <summary>
    /// Chosen when the host allows Paste shortcut and no native entry exists; Show maps it to the
    /// host verb "pasteshortcut".
    /// </summary>
    private const uint IdFallbackPasteShortcut = 36862;
    private const uint IdRangeSize = 8192;

    /// <summary>
    /// These fields describe the one menu being tracked. Show sets them just before tracking and
    /// clears them after tracking and again in its finally block. ForwardMenuMessages reads them to
    /// route messages. Entry i of _activeMenus owns the command IDs that start at IdFirst + i *
    /// IdRangeSize.
    /// </summary>
    private static List<IContextMenu>? _activeMenus;
    private static nint _activeMenuHandle;

    private enum MenuKind
    {
        Items = 0,
        Folder = 1,
        View = 2
    }

    /// <summary>
    /// Snapshot of an entry, taken by ThemeMenu before the entry becomes owner-draw. RawText keeps
    /// the full label, tab and shortcut included. DisplayText is the part before the first tab and
    /// ShortcutText the part after it. Bitmap is the image the painter draws itself, or zero.
    /// </summary>
    private sealed record ThemedMenuItem(string RawText, string DisplayText, string ShortcutText, bool IsSeparator,
        bool HasSubMenu, bool IsChecked, nint Bitmap);

    /// <summary>
    /// Owner-draw records for the current popup, and each entry's index here is stored in its item
    /// data. CleanupTheme empties the list, so GetItemText can read labels of themed entries only
    /// until Show's finally block runs.
    /// </summary>
    private static readonly List<ThemedMenuItem> _themedItems = [];
    /// <summary>
    /// Ratio of the owner window's DPI to 96, set by PrepareTheme; for example 144 DPI gives 1.5,
    /// so a 26-pixel row becomes 39 pixels.
    /// </summary>
    private static double _dpiScale = 1;

    // MENUITEMINFO masks.
    private const uint MiimState = 0x1, MiimId = 0x2, MiimSubMenu = 0x4, MiimCheckMarks = 0x8,
        MiimData = 0x20, MiimString = 0x40, MiimBitmap = 0x80, MiimFtype = 0x0000_0100;

    // QueryContextMenu flags.
    private const uint CmfNormal = 0x0000_0000, CmfCanRename = 0x0000_0010;

    // IShellView.GetItemObject selector for the view background.
    private const uint SvgioBackground = 0;

    // Static (hand-built) item flags.
    private const uint MfString = 0x0000_0000, MfGrayed = 0x0000_0001, MfOwnerDraw = 0x0000_0100,
        MfSeparator = 0x0000_0800, MfByPosition = 0x0000_0400;

    // Item states.
    private const uint MfsChecked = 0x0000_0008, MfsGrayed = 0x0000_0001;

    // Menu-level option (SetMenuInfo).
    private const uint MimBackground = 0x2;

    // Owner-draw messages.
    private const uint OdtMenu = 1;
    private const uint OdsSelected = 0x0001, OdsGrayed = 0x0002, OdsDisabled = 0x0004;
    private const uint DtLeft = 0x0000, DtRight = 0x0002, DtVCenter = 0x0004, DtSingleLine = 0x0020,
        DtHidePrefix = 0x0010_0000; // hides the access-key underline

    // GDI.
    private const int BkTransparent = 1;
    private const uint Srccopy = 0x00CC_0020;
    private const int Halftone = 4;

    // High-word tag that marks item data as one of our owner-draw entries.
    private const ulong OwnerDrawTagMask = 0xFFFF_FFFF_FFFF_0000;
    /// <summary>
    /// Fixed value for the upper 32 bits of the item data. Together with the mask it also requires
    /// bits 16–31 to be zero, which leaves the low 16 bits for the themed-item index.
    /// </summary>
    private const ulong OwnerDrawTag = 0x5A46_4D4E_0000_0000;

    private const uint TpmReturnCmd = 0x0100, TpmRightButton = 0x0002;

    // Window messages forwarded to a shell menu. The menu draws its entries through
    // interfaces that only receive these on behalf of the window that owns it.
    private const uint WmInitMenuPopup = 0x0117, WmDrawItem = 0x002B, WmMeasureItem = 0x002C,
        WmMenuChar = 0x0120;

    private const int SwShowNormal = 1;

    private const uint CmicMaskUnicode = 0x0000_4000;
    /// <summary>
    /// Raised when the shell returns a failure HRESULT for a Start pin or unpin command, so callers
    /// can report the refusal instead of a generic COM error. IsUnpin is true when the verb
    /// contains "unpin" in any case; for example "startunpin" gives true and "startpin" gives
    /// false.
    /// </summary>
    public sealed class StartPinRefusedException : Exception
    {
        public StartPinRefusedException(string verb, int hr)
            : base($"The shell refused '{verb}' (0x{hr:X8}).")
        {
            IsUnpin = verb.Contains("unpin", StringComparison.OrdinalIgnoreCase);
        }
        public bool IsUnpin { get; }
    }

    // GCS_VERB (wide).
    private const uint GcsVerbW = 4;

    /// <summary>
    /// Failure codes that InvokeMenuCommand returns instead of throwing. Fail covers any caught
    /// exception. ElementNotFound means the menu could not be rebuilt or the chosen entry was not
    /// found in it. Both values are negative, so callers treat them as failures.
    /// </summary>
    private static class HResult
    {
        public const int Fail = unchecked((int)0x8000_4005);
        public const int ElementNotFound = unchecked((int)0x8007_0490);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Field order and sizes must match the native structure, since cbSize comes from
    /// Marshal.SizeOf and the shell reads fields by offset. lpVerb carries either a string pointer
    /// or, when its value is below 0x10000, a command offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        public nint lpParameters;
        public nint lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        public nint lpTitle;
        public nint lpVerbW;
        public nint lpParametersW;
        public nint lpDirectoryW;
        public nint lpTitleW;
        public POINT ptInvoke;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DRAWITEMSTRUCT
    {
        public uint CtlType;
        public uint CtlID;
        public uint itemID;
        public uint itemAction;
        public uint itemState;
        public nint hwndItem;
        public nint hDC;
        public RECT rcItem;
        public nint itemData;
    }

    /// <summary>
    /// Each interface declared here repeats its base's full method list in vtable order, because
    /// ComImport interfaces map methods to vtable slots by declaration order rather than by
    /// inheritance.
    /// </summary>
    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(nint menu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, uint cchMax);
    }

    /// <summary>
    /// Reached by a type test on an IContextMenu object, which queries the object for this
    /// interface. Only through it, or through IContextMenu3, can menu messages be handed to the
    /// handler.
    /// </summary>
    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig]
        int QueryContextMenu(nint menu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, uint cchMax);
        [PreserveSig]
        int HandleMenuMsg(uint msg, nint wParam, nint lParam);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig]
        int QueryContextMenu(nint menu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, uint cchMax);
        [PreserveSig]
        int HandleMenuMsg(uint msg, nint wParam, nint lParam);
        [PreserveSig]
        int HandleMenuMsg2(uint msg, nint wParam, nint lParam, out nint result);
    }

    /// <summary>
    /// Only the slots used here have real signatures. The _Slot members keep BindToObject,
    /// CreateViewObject and GetUIObjectOf at their vtable positions and are never called.
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        [PreserveSig]
        int ParseDisplayName_Slot();
        [PreserveSig]
        int EnumObjects_Slot();
        [PreserveSig]
        int BindToObject(nint pidl, nint bindContext, ref Guid riid, out IShellFolder ppv);
        [PreserveSig]
        int BindToStorage_Slot();
        [PreserveSig]
        int CompareIDs_Slot();
        [PreserveSig]
        int CreateViewObject(nint hwnd, ref Guid riid, out nint ppv);
        [PreserveSig]
        int GetAttributesOf_Slot();
        [PreserveSig]
        int GetUIObjectOf(nint hwnd, uint count, nint children, ref Guid riid, nint reserved, out nint ppv);
    }

    /// <summary>
    /// IShellView's vtable begins with the two IOleWindow methods it derives from. Only
    /// GetItemObject is called; the methods before it keep it at its position.
    /// </summary>
    [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        // IOleWindow
        [PreserveSig]
        int GetWindow(out nint hwnd);
        [PreserveSig]
        int ContextSensitiveHelp(bool enterMode);
        // IShellView
        [PreserveSig]
        int TranslateAccelerator(nint message);
        [PreserveSig]
        int EnableModeless(bool enable);
        [PreserveSig]
        int UIActivate(uint state);
        [PreserveSig]
        int Refresh();
        [PreserveSig]
        int CreateViewWindow(nint previousView, nint settings, nint browser, nint viewRect, out nint hwnd);
        [PreserveSig]
        int DestroyViewWindow();
        [PreserveSig]
        int GetCurrentInfo(nint settings);
        [PreserveSig]
        int AddPropertySheetPages(uint reserved, nint callback, nint lParam);
        [PreserveSig]
        int SaveViewState();
        [PreserveSig]
        int SelectItem(nint pidlItem, uint flags);
        [PreserveSig]
        int GetItemObject(uint item, ref Guid riid, out nint ppv);
    }

    [DllImport("user32.dll", EntryPoint = "GetMenuItemInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMenuItemInfoW(nint menu, uint item, bool byPosition, ref MENUITEMINFO info);

    /// <summary>
    /// Layout of the native MENUITEMINFOW; dwTypeData points to a UTF-16 buffer when MiimString is
    /// requested. Every instance built in this class sets cbSize from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MENUITEMINFO
    {
        public uint cbSize, fMask, fType, fState, wID;
        public nint hSubMenu, hbmpChecked, hbmpUnchecked, dwItemData, dwTypeData;
        public uint cch;
        public nint hbmpItem;
    }

    [DllImport("user32.dll", EntryPoint = "SetMenuItemInfoW", CharSet = CharSet.Unicode)]
    private static extern bool SetMenuItemInfoW(nint menu, uint item, bool byPosition, ref MENUITEMINFO info);

    [DllImport("shell32.dll", EntryPoint = "SHGetDesktopFolder")]
    private static extern int SHGetDesktopFolder(out IShellFolder folder);

    [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl,
        uint attributesIn, out uint attributesOut);

    [DllImport("shell32.dll", EntryPoint = "SHBindToParent")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid, out IShellFolder parent, out nint child);

    [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, int outputLength, nint reserved);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll", EntryPoint = "GetMenuItemCount")]
    private static extern int GetMenuItemCount(nint menu);

    [DllImport("user32.dll", EntryPoint = "GetMenuStringW", CharSet = CharSet.Unicode)]
    private static extern int GetMenuStringW(nint menu, uint item, StringBuilder text, int maxCount, uint flags);

    [DllImport("user32.dll", EntryPoint = "RemoveMenu")]
    private static extern bool RemoveMenu(nint menu, uint item, uint flags);

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll", EntryPoint = "InsertMenuW", CharSet = CharSet.Unicode)]
    private static extern bool InsertMenuW(nint menu, uint position, uint flags, nuint id, string? text);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint owner, nint parameters);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Signature of a comctl32 subclass procedure. The delegate given to SetWindowSubclass must
    /// stay referenced while the subclass is installed, and Show does this by holding it in a local
    /// until RemoveWindowSubclass runs.
    /// </summary>
    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint subclassId, nuint refData);

    [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetMenuInfo")]
    private static extern bool SetMenuInfo(nint menu, ref MENUINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct MENUINFO
    {
        public uint cbSize, fMask, dwStyle, cyMax;
        public nint hbrBack;
        public uint dwContextHelpID;
        public nuint dwMenuData;
    }

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("user32.dll", EntryPoint = "FillRect")]
    private static extern int FillRect(nint hdc, ref RECT rect, nint brush);

    [DllImport("user32.dll", EntryPoint = "DrawTextW", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint hdc, string text, int count, ref RECT rect, uint format);

    [DllImport("gdi32.dll", EntryPoint = "CreateSolidBrush")]
    private static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll", EntryPoint = "CreatePen")]
    private static extern nint CreatePen(int style, int width, uint color);

    [DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    internal static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll", EntryPoint = "SetBkMode")]
    private static extern int SetBkMode(nint hdc, int mode);

    [DllImport("gdi32.dll", EntryPoint = "SetTextColor")]
    private static extern uint SetTextColor(nint hdc, uint color);

    [DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W", CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(nint hdc, string text, int length, out SIZE size);

    [StructLayout(LayoutKind.Sequential)]
    internal struct SIZE
    {
        public int cx;
        public int cy;
    }

    [DllImport("gdi32.dll", EntryPoint = "MoveToEx")]
    private static extern bool MoveToEx(nint hdc, int x, int y, nint previous);

    [DllImport("gdi32.dll", EntryPoint = "LineTo")]
    private static extern bool LineTo(nint hdc, int x, int y);

    [DllImport("gdi32.dll", EntryPoint = "ExcludeClipRect")]
    private static extern int ExcludeClipRect(nint hdc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObjectW(nint handle, int size, out BITMAP bitmap);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", EntryPoint = "SetStretchBltMode")]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll", EntryPoint = "StretchBlt")]
    private static extern bool StretchBlt(nint destDc, int destX, int destY, int destWidth, int destHeight,
        nint srcDc, int srcX, int srcY, int srcWidth, int srcHeight, uint rop);

    [DllImport("gdi32.dll", EntryPoint = "GdiAlphaBlend")]
    private static extern bool GdiAlphaBlend(nint destDc, int destX, int destY, int destWidth, int destHeight,
        nint srcDc, int srcX, int srcY, int srcWidth, int srcHeight, BLENDFUNCTION blendFunction);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEASUREITEMSTRUCT
    {
        public uint CtlType;
        public uint CtlID;
        public uint itemID;
        public uint itemWidth;
        public uint itemHeight;
        public nint itemData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private static readonly Guid IidShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static readonly Guid IidContextMenu = new("000214E4-0000-0000-C000-000000000046");
    private static readonly Guid IidShellView = new("000214E3-0000-0000-C000-000000000046");

    /// <summary>
    /// Native entries removed from every popup. They are compared with NormalizeLabel output, so
    /// they are listed in lowercase without access-key ampersands, trailing dots or shortcut text;
    /// for example "&amp;Refresh" and "Customize this folder..." both match.
    /// </summary>
    private static readonly HashSet<string> HiddenNativeItems = new(StringComparer.OrdinalIgnoreCase)
    {
        "view",
        "sort by",
        "group by",
        "undo",
        "undo delete",
        "refresh",
        "customize this folder",
        "give access to"
    };
    /// <summary>
    /// Subkeys under HKEY_CLASSES_ROOT whose verbs TryRunStaticVerb searches, background verbs
    /// first.
    /// </summary>
    private static readonly string[] StaticVerbRoots =
    [
        @"Directory\Background\shell",
        @"Directory\shell"
    ];
    /// <summary>
    /// Command-template placeholders replaced by the folder path before a static verb runs. The
    /// replacement ignores case, so each uppercase form also matches its lowercase twin.
    /// </summary>
    private static readonly string[] StaticVerbFolderTokens = ["%V", "%v", "%W", "%w", "%L", "%l", "%1"];

    /// <summary>
    /// Shows the menu at the cursor and blocks until it closes. Returns false only when no native
    /// menu could be built, and true otherwise, including when the user dismisses the menu. With
    /// paths there is one item-menu source; with none, the folder and view background menus of
    /// backgroundFolder are used. handleVerb may take host verbs such as "copy" and returns true
    /// when it handled one. Failures while building the item menu or running a native command
    /// throw.
    /// </summary>
    public static bool Show(nint owner, IReadOnlyList<string> paths, string backgroundFolder,
        Func<string, bool>? handleVerb, Func<bool>? canPaste, Func<bool>? canPasteShortcut,
        IReadOnlyList<ShellMenuExtra> extras, Action<string>? afterNativeCommand,
        IReadOnlyCollection<string>? disabledLabels = null, IReadOnlyCollection<string>? hiddenLabels = null)
    {
        // Absolute PIDLs allocated while binding. They are freed only in the finally block, after
        // every menu that may refer to them has been released.
        var absolute = new List<nint>();
        var menus = new List<IContextMenu>();
        var kinds = new List<MenuKind>();

        nint popup = 0;
        nint trackedOwner = 0;
        SubclassProc? proc = null;
        try
        {
            // A null folder becomes empty, so later checks such as folder.Length need no null
            // test.
            var folder = backgroundFolder ?? string.Empty;
            var hidden = NormalizeLabels(hiddenLabels);

            if (paths.Count > 0)
            {
                // CreateItemMenu throws on a path that cannot be parsed or bound. The exception
                // leaves Show after the finally block releases what was gathered.
                var itemMenu = CreateItemMenu(owner, paths, absolute);
                if (itemMenu is null)
                {
                    return false;
                }

                AddSource(MenuKind.Items, itemMenu);
            }
            else
            {
                var folderMenu = TryCreateFolderMenu(owner, folder, absolute);
                if (folderMenu is not null)
                {
                    AddSource(MenuKind.Folder, folderMenu);
                }

                var viewMenu = TryCreateViewMenu(owner, folder, absolute);
                if (viewMenu is not null)
                {
                    AddSource(MenuKind.View, viewMenu);
                }

                if (menus.Count == 0)
                {
                    return false;
                }
            }

            popup = CreatePopupMenu();
            for (var index = 0; index < menus.Count; index++)
            {
                // Source i gets 8192 IDs from idCmdFirst; for example the second source, index 1,
                // gets 8193 through 16384. CmfCanRename lets handlers include Rename.
                // QueryContextMenu is asked to insert at position 0, and positions 0 through
                // added-1 are then treated as this source's new entries.
                var idCmdFirst = (uint)(IdFirst + index * IdRangeSize);
                var before = GetMenuItemCount(popup);
                Check(menus[index].QueryContextMenu(popup, 0, idCmdFirst, idCmdFirst + IdRangeSize - 1, CmfCanRename));
                var added = GetMenuItemCount(popup) - before;
                // Populate only this menu's newly added submenus. Populating submenus created by
                // an earlier source can call back into that source's IContextMenu3 while we are
                // already building this popup, where its HMENU commands would not be in scope.
                PopulateSubMenus(menus[index], popup, added);
                // For a second or later source, its new entries lead the popup. Any entry below
                // them from an earlier source that has one of their labels is dropped, so the
                // newer source's copy stays.
                if (index > 0)
                {
                    RemoveDuplicateSuffixItems(popup, added);
                }
                // Hiding and separator cleanup run after each source, so the next source's item
                // count and duplicate check see the pruned popup.
                RemoveHiddenItems(popup, hidden);
                RemoveEmptySeparators(popup);
            }
            // Order matters here. Paste fallbacks and extras come after pruning, so they are never
            // hidden or removed as duplicates. DisableLabels then sees the extras too, and
            // ThemeMenu runs last so that every entry, extras and fallbacks included, becomes
            // owner-draw.
            ApplyPasteState(popup, canPaste, canPasteShortcut);
            PlaceExtras(popup, extras);
            DisableLabels(popup, disabledLabels);
            PrepareTheme(owner);
            ThemeMenu(popup);
            // Set only now, right before the subclass is installed, because ForwardMenuMessages
            // maps IDs to sources through these fields.
            _activeMenus = menus;
            _activeMenuHandle = popup;

            // Route the menu's owner-draw and popup-persistence messages to the menu
            // objects that generated those entries rather than the host window.
            proc = ForwardMenuMessages;
            trackedOwner = owner;
            SetWindowSubclass(owner, proc, 1, 0);

            GetCursorPos(out var point);
            // The owner is made the foreground window before tracking. TpmReturnCmd makes
            // TrackPopupMenuEx return the chosen command ID, or 0, instead of posting WM_COMMAND
            // to the owner.
            SetForegroundWindow(owner);
            var selected = (uint)TrackPopupMenuEx(popup, TpmReturnCmd | TpmRightButton, point.X, point.Y, owner, 0);
            // The subclass is removed as soon as tracking ends. Clearing trackedOwner keeps the
            // finally block from removing it a second time.
            RemoveWindowSubclass(owner, proc, 1);
            trackedOwner = 0;

            _activeMenus = null;
            _activeMenuHandle = 0;
            if (selected == 0)
            {
                return true;
            }

            if (selected == IdFallbackPaste)
            {
                handleVerb?.Invoke("paste");
                return true;
            }

            if (selected == IdFallbackPasteShortcut)
            {
                handleVerb?.Invoke("pasteshortcut");
                return true;
            }

            // Checked after the two fallback IDs, which lie just below IdExtraFirst. For example,
            // selected 36866 gives extra index 2. An index past the end of the list is ignored but
            // still counts as handled.
            if (selected >= IdExtraFirst)
            {
                var extraIndex = (int)selected - (int)IdExtraFirst;
                if (extraIndex < extras.Count)
                {
                    extras[extraIndex].Invoke();
                }
                return true;
            }

            // The popup still exists here, and themed entries keep their text in _themedItems
            // until the finally block. So the chosen entry's label can be read back, even from a
            // submenu. An ID that is not found gives an empty label and an empty verb.
            FindMenuItem(popup, selected, out var foundMenu, out var position);
            var selectedLabel = position >= 0 ? GetItemText(foundMenu, position) : string.Empty;
            var selectedVerb = VerbFromLabel(selectedLabel);
            // Host verbs come before native commands; if handleVerb returns false, the native
            // command runs instead.
            if (selectedVerb.Length > 0 && handleVerb is not null && handleVerb(selectedVerb))
            {
                return true;
            }

            // Recover the source menu from the command ID range alone. Labels remain presentation
            // only and may describe the same verb in both menus; they can never select the menu.
            var firstId = SourceBaseId(menus.Count, selected);
            // firstId is clamped to an existing source, so sourceIndex is always a valid index
            // here; for example selected 8200 gives base 8193 and index 1.
            var sourceIndex = (int)((firstId - IdFirst) / IdRangeSize);
            var kind = sourceIndex >= 0 && sourceIndex < menus.Count ? kinds[sourceIndex] : MenuKind.Items;
            // The ordinal counts earlier entries at the same menu level that share the label, so
            // duplicate labels can be told apart when the menu is rebuilt. If InvokeNative throws,
            // including StartPinRefusedException, Show exits without calling afterNativeCommand.
            InvokeNative(owner, kind, paths, folder, firstId, selectedLabel, selected,
                CountMatchingItems(foundMenu, selectedLabel, position),
                sourceIndex >= 0 && sourceIndex < menus.Count ? menus[sourceIndex] : null);
            afterNativeCommand?.Invoke(selectedLabel);
            return true;
        }
        finally
        {
            // Removes the subclass only when an exception escaped between installing it and the
            // normal removal.
            if (trackedOwner != 0 && proc is not null)
            {
                RemoveWindowSubclass(trackedOwner, proc, 1);
            }
            _activeMenus = null;
            _activeMenuHandle = 0;
            if (popup != 0)
            {
                DestroyMenu(popup);
            }
            // The popup is destroyed before the themed records are cleared. The COM menus are
            // released and the PIDLs freed after that.
            CleanupTheme();
            foreach (var menu in menus)
            {
                Marshal.ReleaseComObject(menu);
            }
            foreach (var pointer in absolute)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }

        // Keeps menus and kinds in step, so index i of each describes the same source.
        void AddSource(MenuKind kind, IContextMenu menu)
        {
            menus.Add(menu);
            kinds.Add(kind);
        }
    }

    /// <summary>
    /// Maps a command ID to the first ID of the source range that holds it, clamped to the last
    /// source when the ID lies beyond all ranges. With two sources, ID 5 gives (5-1)/8192 = 0 and
    /// base 1, ID 9000 gives index 1 and base 8193, and ID 20000 gives index 2, clamped to 1. With
    /// no sources the base is IdFirst.
    /// </summary>
    private static uint SourceBaseId(int sourceCount, uint id)
    {
        if (sourceCount <= 0)
        {
            return IdFirst;
        }

        var index = (int)((id - IdFirst) / IdRangeSize);
        if (index < 0)
        {
            index = 0;
        }

        if (index > sourceCount - 1)
        {
            index = sourceCount - 1;
        }

        return (uint)(IdFirst + index * IdRangeSize);
    }

    // Folder background menu: lets Windows bind the folder and resolve its installed context handlers.
    private static IContextMenu? TryCreateFolderMenu(nint owner, string folder, List<nint> absolute)
    {
        try
        {
            var shellFolder = BindFolder(folder, absolute);
            var riid = IidContextMenu;
            // CreateViewObject, asked for IContextMenu, returns the folder's background menu. Any
            // failure, from parsing the path to an unsupported interface, is caught and reported
            // as null, so Show can still use the view source.
            Check(shellFolder.CreateViewObject(owner, ref riid, out var raw));
            return TakeContextMenu(raw);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Background menu taken from the folder's view object.
    private static IContextMenu? TryCreateViewMenu(nint owner, string folder, List<nint> absolute)
    {
        IShellView? view = null;
        try
        {
            var shellFolder = BindFolder(folder, absolute);
            var riid = IidShellView;
            Check(shellFolder.CreateViewObject(owner, ref riid, out var raw));
            if (raw == 0)
            {
                return null;
            }
            // GetObjectForIUnknown adds its own reference, so the raw reference from
            // CreateViewObject is released at once. The wrapper is released in the finally block,
            // whether or not a menu is obtained.
            view = (IShellView)Marshal.GetObjectForIUnknown(raw);
            Marshal.Release(raw);

            var menuIid = IidContextMenu;
            // SvgioBackground asks the view for the menu of its background rather than of a
            // selected item.
            Check(view.GetItemObject(SvgioBackground, ref menuIid, out var menuRaw));
            return TakeContextMenu(menuRaw);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (view is not null)
            {
                Marshal.ReleaseComObject(view);
            }
        }
    }

    private static IShellFolder BindFolder(string folder, List<nint> absolute)
    {
        // Parses the folder into an absolute PIDL and binds it from the desktop. The PIDL is added
        // to absolute before binding, so the caller frees it even when BindToObject fails.
        // Failures throw through Check.
        Check(SHGetDesktopFolder(out var desktop));
        try
        {
            var pidl = ParseDisplayName(folder);
            absolute.Add(pidl);
            var riid = IidShellFolder;
            Check(desktop.BindToObject(pidl, 0, ref riid, out var shellFolder));
            return shellFolder;
        }
        finally
        {
            Marshal.ReleaseComObject(desktop);
        }
    }

    // Native item menu; drives shell cut/copy/paste, which share a transfer model with Explorer.
    private static IContextMenu? CreateItemMenu(nint owner, IReadOnlyList<string> paths, List<nint> absolute)
    {
        // Every path must parse and bind, or Check throws. SHBindToParent returns the last ID of
        // each PIDL as a pointer into that PIDL, so the child entries stay valid only while the
        // PIDLs in absolute live. Only the first item's parent folder is kept, and the menu for
        // all the children is built from it.
        var children = new nint[paths.Count];
        IShellFolder? parent = null;
        for (var index = 0; index < paths.Count; index++)
        {
            var pidl = ParseDisplayName(paths[index]);
            absolute.Add(pidl);
            var riid = IidShellFolder;
            Check(SHBindToParent(pidl, ref riid, out var itemParent, out var child));
            if (parent is null)
            {
                parent = itemParent;
            }
            else
            {
                Marshal.ReleaseComObject(itemParent);
            }
            children[index] = child;
        }

        if (parent is null)
        {
            return null;
        }

        var riidMenu = IidContextMenu;
        // GetUIObjectOf takes the children as a native array of pointers. They are copied into
        // task memory, which is freed, along with the parent, once the call returns.
        var array = Marshal.AllocCoTaskMem(IntPtr.Size * children.Length);
        try
        {
            Marshal.Copy(children, 0, array, children.Length);
            Check(parent.GetUIObjectOf(owner, (uint)children.Length, array, ref riidMenu, 0, out var raw));
            return TakeContextMenu(raw);
        }
        finally
        {
            Marshal.FreeCoTaskMem(array);
            Marshal.ReleaseComObject(parent);
        }
    }

    /// <summary>
    /// Appends timestamped lines to a log file in a folder under the temp directory, only when the
    /// environment variable ZFM_MENU_LOG is exactly "1".
    /// </summary>
    private static void DebugLog(string text)
    {
        if (Environment.GetEnvironmentVariable("ZFM_MENU_LOG") != "1")
        {
            return;
        }
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "opencode");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "zfm-menu.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never change menu behaviour.
        }
    }

    /// <summary>
    /// Wraps a raw interface pointer and drops the raw reference, since the wrapper holds its own.
    /// The cast queries for IContextMenu and gives null when the object lacks it.
    /// </summary>
    private static IContextMenu? TakeContextMenu(nint raw)
    {
        if (raw == 0)
        {
            return null;
        }
        var unknown = Marshal.GetObjectForIUnknown(raw);
        Marshal.Release(raw);
        return unknown as IContextMenu;
    }

    /// <summary>
    /// Returns a PIDL that the caller must free with Marshal.FreeCoTaskMem; a path the shell cannot
    /// parse throws.
    /// </summary>
    internal static nint ParseDisplayName(string path)
    {
        Check(SHParseDisplayName(path, 0, out var pidl, 0, out _));
        return pidl;
    }

    /// <summary>
    /// Walks from the end, so removing an entry does not shift the positions still to be visited.
    /// Only top-level entries are checked.
    /// </summary>
    private static void RemoveHiddenItems(nint menu, HashSet<string>? extraHidden = null)
    {
        for (var index = GetMenuItemCount(menu) - 1; index >= 0; index--)
        {
            var label = NormalizeLabel(GetItemText(menu, index));
            if (HiddenNativeItems.Contains(label)
                || extraHidden is not null && extraHidden.Contains(label))
            {
                RemoveMenu(menu, (uint)index, MfByPosition);
            }
        }
    }

    // Host-owned entries; the command ID is IdExtraFirst plus the entry's index.
    private static void PlaceExtras(nint menu, IReadOnlyList<ShellMenuExtra> extras)
    {
        if (extras.Count == 0)
        {
            return;
        }

        // Top entries go at positions 0, 1 and so on in list order, followed by one separator when
        // at least one was placed.
        var position = 0u;
        var anyTop = false;
        for (var index = 0; index < extras.Count; index++)
        {
            var extra = extras[index];
            if (extra.Placement != ShellMenuPlacement.Top)
            {
                continue;
            }
            InsertMenuW(menu, position, MfByPosition | ExtraFlags(extra), IdExtraFirst + (uint)index, extra.Text);
            position++;
            anyTop = true;
        }
        if (anyTop)
        {
            InsertMenuW(menu, position, MfByPosition | MfSeparator, 0, null);
        }

        // Place AfterOpen entries beneath a native "Open" item and only if a native item does not
        // already represent that command.
        var afterOpen = FindVerbPosition(menu, "open") + 1;
        // afterOpen starts at 0 when no entry maps to "open", because FindVerbPosition then
        // returns -1. If Open is at position 2, the first AfterOpen entry goes to 3 and the next
        // to 4. The search runs after the Top entries were inserted, so their positions are
        // counted.
        for (var index = 0; index < extras.Count; index++)
        {
            var extra = extras[index];
            if (extra.Placement != ShellMenuPlacement.AfterOpen
                || FindLabelPosition(menu, extra.Text) >= 0)
            {
                continue;
            }
            var at = afterOpen < 0 ? 0 : (uint)afterOpen;
            InsertMenuW(menu, at, MfByPosition | ExtraFlags(extra), IdExtraFirst + (uint)index, extra.Text);
            afterOpen++;
        }

        // Append and Bottom entries are treated alike: each goes at the end, with a separator
        // before it when SeparatorBefore is set. Every extra's command ID is IdExtraFirst plus its
        // index in the full list, whatever its placement, which Show relies on to find it.
        for (var index = 0; index < extras.Count; index++)
        {
            var extra = extras[index];
            if (extra.Placement is not (ShellMenuPlacement.Append or ShellMenuPlacement.Bottom))
            {
                continue;
            }
            if (extra.SeparatorBefore)
            {
                AppendMenuW(menu, MfSeparator, 0, null);
            }
            AppendMenuW(menu, ExtraFlags(extra), IdExtraFirst + (uint)index, extra.Text);
        }
    }

    private static uint ExtraFlags(ShellMenuExtra extra)
        => MfString | (extra.Enabled ? 0 : MfGrayed);

    /// <summary>
    /// Grays top-level entries whose normalized label is in labels, replacing their whole state
    /// with MfsGrayed. Entries inside submenus are not touched.
    /// </summary>
    private static void DisableLabels(nint menu, IReadOnlyCollection<string>? labels)
    {
        var normalized = NormalizeLabels(labels);
        if (normalized is null)
        {
            return;
        }

        var count = GetMenuItemCount(menu);
        for (var position = 0; position < count; position++)
        {
            if (!normalized.Contains(NormalizeLabel(GetItemText(menu, position))))
            {
                continue;
            }

            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimState,
                fState = MfsGrayed
            };
            SetMenuItemInfoW(menu, (uint)position, true, ref info);
        }
    }

    /// <summary>
    /// Returns null for a null or empty collection so callers can skip the work. Otherwise the
    /// labels are stored normalized in a case-insensitive set.
    /// </summary>
    private static HashSet<string>? NormalizeLabels(IReadOnlyCollection<string>? labels)
    {
        if (labels is null || labels.Count == 0)
        {
            return null;
        }

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels)
        {
            result.Add(NormalizeLabel(label));
        }

        return result;
    }

    /// <summary>
    /// Position of the first top-level entry whose label maps to verb through VerbFromLabel, or -1.
    /// </summary>
    private static int FindVerbPosition(nint menu, string verb)
    {
        var count = GetMenuItemCount(menu);
        for (var position = 0; position < count; position++)
        {
            if (VerbFromLabel(GetItemText(menu, position)) == verb)
            {
                return position;
            }
        }
        return -1;
    }

    private static int FindLabelPosition(nint menu, string text)
    {
        var normalized = NormalizeLabel(text);
        var count = GetMenuItemCount(menu);
        for (var position = 0; position < count; position++)
        {
            if (NormalizeLabel(GetItemText(menu, position)) == normalized)
            {
                return position;
            }
        }
        return -1;
    }
    /// <summary>
    /// Reads the entry text by position into a 260-character buffer. Entries with no string, such
    /// as separators, give an empty string unless they are themed.
    /// </summary>
    private static string GetItemText(nint menu, int position)
    {
        var builder = new StringBuilder(260);
        if (GetMenuStringW(menu, (uint)position, builder, builder.Capacity, MfByPosition) > 0)
        {
            return builder.ToString();
        }

        // Owner-drawn entries have no menu string; their raw text is kept in the themed item
        // named by dwItemData.
        var info = new MENUITEMINFO
        {
            cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
            fMask = MiimData
        };
        if (GetMenuItemInfoW(menu, (uint)position, true, ref info)
            && IsThemedItemData(info.dwItemData, out var themedIndex))
        {
            return _themedItems[themedIndex].RawText;
        }
        return string.Empty;
    }

    /// <summary>
    /// Depth-first search: each entry is compared before its submenu is searched. The first match
    /// reports the menu that directly holds it and its position there. When nothing matches,
    /// foundMenu is the top menu and position is -1.
    /// </summary>
    private static bool FindMenuItem(nint menu, uint id, out nint foundMenu, out int position)
    {
        var count = GetMenuItemCount(menu);
        for (var index = 0; index < count; index++)
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimId | MiimSubMenu
            };
            GetMenuItemInfoW(menu, (uint)index, true, ref info);
            if (info.wID == id)
            {
                foundMenu = menu;
                position = index;
                return true;
            }

            if (info.hSubMenu != 0 && FindMenuItem(info.hSubMenu, id, out foundMenu, out position))
            {
                return true;
            }
        }

        foundMenu = menu;
        position = -1;
        return false;
    }

    // Populate sub-menus so cascading verbs can build their children (WM_INITMENUPOPUP).
    private static void PopulateSubMenus(IContextMenu source, nint menu, int count)
    {
        // Looks only at positions 0 through count-1. For each entry with a submenu it sends
        // WM_INITMENUPOPUP with the submenu handle and the entry's position, preferring
        // IContextMenu3 over IContextMenu2. A source with neither interface leaves its submenus as
        // they are.
        for (var index = 0; index < count; index++)
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimSubMenu
            };
            if (GetMenuItemInfoW(menu, (uint)index, true, ref info) && info.hSubMenu != 0)
            {
                try
                {
                    if (source is IContextMenu3 menu3)
                    {
                        menu3.HandleMenuMsg2(WmInitMenuPopup, info.hSubMenu, index, out _);
                    }
                    else if (source is IContextMenu2 menu2)
                    {
                        menu2.HandleMenuMsg(WmInitMenuPopup, info.hSubMenu, index);
                    }
                }
                catch
                {
                    // A failing handler only leaves that submenu empty.
                }
            }
        }
    }

    /// <summary>
    /// Counts earlier entries at the same level with the same normalized label. For labels Open,
    /// Copy, Cut, Copy with position 3 and label Copy, the result is 1. A negative position gives
    /// 0.
    /// </summary>
    private static int CountMatchingItems(nint menu, string label, int position)
    {
        if (position < 0)
        {
            return 0;
        }

        var normalizedLabel = NormalizeLabel(label);
        var matches = 0;
        for (var current = 0; current < position; current++)
        {
            if (NormalizeLabel(GetItemText(menu, current)) == normalizedLabel)
            {
                matches++;
            }
        }

        return matches;
    }

    /// <summary>
    /// Strips every ampersand, trims, cuts at the first tab, drops trailing dots and spaces and
    /// lowercases. For example "&amp;Properties\tAlt+Enter" becomes "properties" and "Customize
    /// this folder..." becomes "customize this folder".
    /// </summary>
    private static string NormalizeLabel(string label)
    {
        var text = label.Replace("&", string.Empty).Trim();
        var tab = text.IndexOf('\t');
        if (tab >= 0)
        {
            text = text[..tab];
        }
        return text.TrimEnd('.', ' ').ToLowerInvariant();
    }

    /// <summary>
    /// Maps a normalized label to the host verb name passed to handleVerb. Any other label, an
    /// empty one included, gives an empty string.
    /// </summary>
    private static string VerbFromLabel(string label)
        => NormalizeLabel(label) switch
        {
            "open" => "open",
            "open in new tab" => "opennewtab",
            "open in new window" => "opennewwindow",
            "copy" => "copy",
            "cut" => "cut",
            "paste" => "paste",
            "paste shortcut" => "pasteshortcut",
            "delete" => "delete",
            "rename" => "rename",
            "properties" => "properties",
            _ => string.Empty
        };
    /// <summary>
    /// Runs a native command with up to three attempts: the source's own menu rebuilt, then for
    /// background sources the folder's own item menu, then a registry static verb. If every attempt
    /// fails, Check throws the last HRESULT as a COM exception.
    /// </summary>
    private static void InvokeNative(nint owner, MenuKind kind, IReadOnlyList<string> paths,
        string folder, uint idCmdFirst, string label, uint selectedId, int selectedOrdinal,
        IContextMenu? liveMenu)
    {
        var result = InvokeMenuCommand(owner, kind, paths, folder, idCmdFirst, label,
            selectedId, selectedOrdinal, liveMenu);
        var pinVerb = PinVerbFromLabel(label);
        // A failed Start pin or unpin command reports the refusal at once, before any background
        // fallback runs.
        if (result < 0 && pinVerb.Length > 0)
        {
            throw new StartPinRefusedException(pinVerb, result);
        }

        // Folder-background verbs are a superset of the file-items menu. When a background
        // command's specific handler refuses it, Explorer can still use the directory-item handler.
        if (result < 0 && kind != MenuKind.Items && folder.Length > 0)
        {
            // The folder's own item menu is built from scratch. liveMenu is null, so this attempt
            // invokes only through the rebuilt menu.
            result = InvokeMenuCommand(owner, MenuKind.Items, [folder], folder, idCmdFirst,
                label, selectedId, selectedOrdinal, liveMenu: null);
            if (result >= 0)
            {
                DebugLog("  recovered through the folder item menu");
            }
        }

        // Some folder commands are exposed by the user's installed shell extensions, but are also
        // documented as stable registry verbs. Use the original Explorer command template as the
        // final recovery path only after the owning handlers have had their chance to refuse it.
        if (result < 0 && kind != MenuKind.Items && folder.Length > 0 && TryRunStaticVerb(folder, label))
        {
            DebugLog("  recovered through the registry static verb");
            return;
        }

        // A negative result here throws; success codes return normally.
        Check(result);
    }

    /// <summary>
    /// Rebuilds a menu of the given kind into a private popup with the same base ID the live popup
    /// used, so offsets line up. It then finds the chosen entry by label, ID and ordinal and
    /// invokes it. Returns the invoke HRESULT, or ElementNotFound when the menu or entry is not
    /// found, or Fail on any exception. StartPinRefusedException is the one exception that passes
    /// out.
    /// </summary>
    private static int InvokeMenuCommand(nint owner, MenuKind kind, IReadOnlyList<string> paths,
        string folder, uint idCmdFirst, string label, uint selectedId, int selectedOrdinal,
        IContextMenu? liveMenu)
    {
        var absolute = new List<nint>();
        nint popup = 0;
        IContextMenu? generated = null;
        try
        {
            generated = kind switch
            {
                MenuKind.Folder => TryCreateFolderMenu(owner, folder, absolute),
                MenuKind.View => TryCreateViewMenu(owner, folder, absolute),
                _ => CreateItemMenu(owner, paths, absolute)
            };
            if (generated is null)
            {
                return HResult.ElementNotFound;
            }

            // Bind by QueryContextMenu's returned offsets. Do not send idCmdFirst plus display
            // position: separators and disabled items do not consume IDs, and different handlers
            // rely on the real offset count while also receiving direct verb strings.
            popup = CreatePopupMenu();
            Check(generated.QueryContextMenu(popup, 0, idCmdFirst, idCmdFirst + IdRangeSize - 1,
                CmfCanRename));
            // Submenus of the rebuilt popup are filled, so entries inside cascading menus can be
            // found as well.
            PopulateSubMenus(generated, popup, GetMenuItemCount(popup));

            if (!TryFindCommandOffset(popup, label, selectedId, selectedOrdinal, idCmdFirst,
                out var offset))
            {
                return HResult.ElementNotFound;
            }

            // Offset of the selected entry within the live source menu; for example selected 8200
            // with base 8193 gives 7. An ID below the base is used unchanged.
            var liveOffset = selectedId >= idCmdFirst ? selectedId - idCmdFirst : selectedId;
            // The verb is taken from the rebuilt menu first, then from the live menu, then from a
            // Start-pin label. It is used for the log line, the pin check and the last attempt,
            // which invokes by verb.
            var verb = GetCommandVerb(generated, offset);
            if (verb.Length == 0 && liveMenu is not null)
            {
                verb = GetCommandVerb(liveMenu, liveOffset);
            }
            if (verb.Length == 0)
            {
                verb = PinVerbFromLabel(label);
            }
            DebugLog($"invoke kind={kind} label='{label}' verb='{verb}' liveId={selectedId} baseId={idCmdFirst} offset={offset} folder='{folder}' paths={paths.Count}");
            // A pin command is invoked once: through the live menu when its offset is usable,
            // otherwise through the rebuilt menu. A failure raises StartPinRefusedException
            // instead of trying the other paths.
            if (IsPinVerb(verb))
            {
                var pinResult = liveMenu is not null && selectedId >= idCmdFirst
                    ? InvokeByOffset(liveMenu, owner, liveOffset)
                    : InvokeByOffset(generated, owner, offset);
                if (pinResult < 0)
                {
                    throw new StartPinRefusedException(verb, pinResult);
                }
                return pinResult;
            }

            // Other commands are tried in this order: the rebuilt menu by offset, then the live
            // menu by offset, then the rebuilt menu by verb string.
            var result = InvokeByOffset(generated, owner, offset);
            if (result < 0 && liveMenu is not null)
            {
                result = InvokeByOffset(liveMenu, owner, liveOffset);
            }
            if (result < 0 && verb.Length > 0)
            {
                // Last resort: let the shell resolve the verb itself.
                result = InvokeByVerb(generated, owner, verb);
            }
            return result;
        }
        catch (StartPinRefusedException)
        {
            throw;
        }
        catch (Exception error)
        {
            DebugLog("  failed: " + error.GetType().Name + ": " + error.Message);
            return HResult.Fail;
        }
        finally
        {
            if (popup != 0)
            {
                DestroyMenu(popup);
            }
            if (generated is not null)
            {
                Marshal.ReleaseComObject(generated);
            }
            foreach (var pointer in absolute)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }
    }

    /// <summary>
    /// Passes the command offset in lpVerb as an integer, which InvokeCommand reads as an ID offset
    /// rather than a string pointer. No Unicode mask is set, since no strings are given.
    /// </summary>
    private static int InvokeByOffset(IContextMenu menu, nint owner, uint offset)
    {
        var info = new CMINVOKECOMMANDINFOEX
        {
            cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
            hwnd = owner,
            lpVerb = (nint)offset,
            nShow = SwShowNormal
        };
        var hr = menu.InvokeCommand(ref info);
        DebugLog($"  InvokeCommand(offset) offset={offset} hr=0x{hr:X8}");
        return hr;
    }

    /// <summary>
    /// Gives the verb both as ANSI in lpVerb and as UTF-16 in lpVerbW, with CmicMaskUnicode telling
    /// the handler the wide fields are filled. Both buffers are freed after the call returns.
    /// </summary>
    private static int InvokeByVerb(IContextMenu menu, nint owner, string verb)
    {
        var ansi = Marshal.StringToHGlobalAnsi(verb);
        var unicode = Marshal.StringToHGlobalUni(verb);
        try
        {
            var info = new CMINVOKECOMMANDINFOEX
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                fMask = CmicMaskUnicode,
                hwnd = owner,
                lpVerb = ansi,
                lpVerbW = unicode,
                nShow = SwShowNormal
            };
            var hr = menu.InvokeCommand(ref info);
            DebugLog($"  InvokeCommand(verb) verb='{verb}' hr=0x{hr:X8}");
            return hr;
        }
        finally
        {
            Marshal.FreeHGlobal(ansi);
            Marshal.FreeHGlobal(unicode);
        }
    }

    /// <summary>
    /// Asks for the wide canonical verb of the entry at offset, using a 260-character buffer. A
    /// failure HRESULT or a thrown exception gives an empty string.
    /// </summary>
    private static string GetCommandVerb(IContextMenu menu, uint offset)
    {
        try
        {
            var builder = new StringBuilder(260);
            var hr = menu.GetCommandString(offset, GcsVerbW, 0, builder, (uint)builder.Capacity);
            return hr >= 0 ? builder.ToString().Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Recognizes the Start pin and unpin verb names, ignoring case.
    /// </summary>
    private static bool IsPinVerb(string verb)
        => verb.ToLowerInvariant() switch
        {
            "startpin" or "startunpin" => true,
            "pintostart" or "unpinfromstart" => true,
            "pintostartscreen" or "unpinfromstartscreen" => true,
            _ => false
        };

    /// <summary>
    /// Maps Start pin and unpin labels to startpin and startunpin. Used when neither menu reports a
    /// verb, and by InvokeNative to decide whether a failure is a pin refusal.
    /// </summary>
    private static string PinVerbFromLabel(string label)
        => NormalizeLabel(label) switch
        {
            "pin to start" or "pin to start menu" => "startpin",
            "unpin from start" or "unpin from start menu" => "startunpin",
            _ => string.Empty
        };

    /// <summary>
    /// Looks under each root for a verb whose label normalizes to the same text as the chosen
    /// entry, and runs its command. Verbs with a LegacyDisable value or without a command default
    /// value are skipped, as are verbs whose start fails, and the search goes on. Returns true at
    /// the first verb that starts.
    /// </summary>
    private static bool TryRunStaticVerb(string folder, string label)
    {
        var normalized = NormalizeLabel(label);
        foreach (var root in StaticVerbRoots)
        {
            using var shell = Registry.ClassesRoot.OpenSubKey(root);
            if (shell is null)
            {
                continue;
            }
            foreach (var verbName in shell.GetSubKeyNames())
            {
                using var verbKey = shell.OpenSubKey(verbName);
                if (verbKey is null || verbKey.GetValue("LegacyDisable") is not null)
                {
                    continue;
                }
                if (NormalizeLabel(GetVerbLabel(verbKey)) != normalized)
                {
                    continue;
                }
                using var commandKey = verbKey.OpenSubKey("command");
                var command = commandKey?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(command) && TryStartStaticVerb(folder, command))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The label comes from MUIVerb, or else from the key's default value. A value beginning with
    /// '@' is an indirect resource reference, resolved through SHLoadIndirectString, and gives an
    /// empty string when that fails.
    /// </summary>
    private static string GetVerbLabel(RegistryKey verbKey)
    {
        var value = verbKey.GetValue("MUIVerb") as string
            ?? verbKey.GetValue(null) as string
            ?? string.Empty;
        if (!value.StartsWith('@'))
        {
            return value;
        }

        return LoadIndirectString(value);
    }

    private static string LoadIndirectString(string value)
    {
        var builder = new StringBuilder(512);
        return SHLoadIndirectString(value, builder, builder.Capacity, 0) >= 0
            ? builder.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Expands environment variables, puts the folder in place of each placeholder, splits the
    /// result into program and arguments, and starts it through the shell with the folder as
    /// working directory. For example, tool.exe "%V" with folder D:\Work gives program tool.exe and
    /// arguments "D:\Work". Start failures are logged and return false.
    /// </summary>
    private static bool TryStartStaticVerb(string folder, string command)
    {
        var expanded = Environment.ExpandEnvironmentVariables(command);
        foreach (var token in StaticVerbFolderTokens)
        {
            expanded = expanded.Replace(token, folder, StringComparison.OrdinalIgnoreCase);
        }

        if (!TrySplitCommand(expanded, out var fileName, out var arguments))
        {
            return false;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = folder,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception error)
        {
            DebugLog($"  static verb '{fileName}' failed: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// A leading quote makes the program the text up to the next quote, and an unclosed quote
    /// fails. Otherwise the program runs to the first space. For example "a b.exe" -x gives a b.exe
    /// and -x, and tool.exe /s gives tool.exe and /s. Blank input fails.
    /// </summary>
    private static bool TrySplitCommand(string command, out string fileName, out string arguments)
    {
        var trimmed = command.Trim();
        fileName = string.Empty;
        arguments = string.Empty;
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed[0] == '"')
        {
            var end = trimmed.IndexOf('"', 1);
            if (end < 0)
            {
                return false;
            }
            fileName = trimmed.Substring(1, end - 1);
            arguments = trimmed[(end + 1)..].Trim();
        }
        else
        {
            var space = trimmed.IndexOf(' ');
            fileName = space < 0 ? trimmed : trimmed[..space];
            arguments = space < 0 ? string.Empty : trimmed[(space + 1)..].Trim();
        }
        return fileName.Length > 0;
    }

    /// <summary>
    /// Turns the ID found in the rebuilt popup into an offset from baseId; for example found ID
    /// 8200 with base 8193 gives 7. The 520-byte buffer holds 260 UTF-16 characters and is shared
    /// by the whole recursive search.
    /// </summary>
    private static bool TryFindCommandOffset(nint menu, string label, uint liveId, int liveOrdinal, uint baseId, out uint offset)
    {
        var normalizedLabel = NormalizeLabel(label);
        var textBuffer = Marshal.AllocHGlobal(520);
        try
        {
            if (TryFindCommandId(menu, normalizedLabel, liveId, liveOrdinal, textBuffer, out var foundId))
            {
                offset = foundId >= baseId ? foundId - baseId : foundId;
                return true;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(textBuffer);
        }

        offset = 0;
        return false;
    }

    /// <summary>
    /// Searches one level and its submenus for entries whose normalized label equals wanted,
    /// ignoring ID 0 entries. An entry whose ID equals liveId wins at once. Otherwise the
    /// liveOrdinal-th match at this level is remembered and returned after the level is scanned.
    /// With liveOrdinal 1 and two Copy entries with IDs 5 and 9, neither equal to liveId, ID 9 is
    /// returned. A submenu search that succeeds either way ends the search.
    /// </summary>
    private static bool TryFindCommandId(nint menu, string wanted, uint liveId, int liveOrdinal, nint textBuffer,
        out uint foundId)
    {
        var count = GetMenuItemCount(menu);
        var ordinalMatchId = 0u;
        var matchingOrdinal = 0;
        var hasMatchingOrdinal = false;
        for (var index = 0; index < count; index++)
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimString | MiimId | MiimSubMenu,
                dwTypeData = textBuffer,
                cch = 260
            };
            // Clears the first character, so a failed read or an entry without text gives an empty
            // string rather than the previous entry's label.
            Marshal.WriteInt16(textBuffer, 0, 0);
            var gotInfo = GetMenuItemInfoW(menu, (uint)index, true, ref info);
            var text = gotInfo ? Marshal.PtrToStringUni(textBuffer) ?? string.Empty : string.Empty;

            if (gotInfo && NormalizeLabel(text) == wanted && info.wID >= IdFirst)
            {
                if (info.wID == liveId)
                {
                    foundId = info.wID;
                    return true;
                }

                if (!hasMatchingOrdinal && matchingOrdinal == liveOrdinal)
                {
                    ordinalMatchId = info.wID;
                    hasMatchingOrdinal = true;
                }
                matchingOrdinal++;
            }

            if (info.hSubMenu != 0
                && TryFindCommandId(info.hSubMenu, wanted, liveId, liveOrdinal, textBuffer, out foundId))
            {
                return true;
            }
        }

        if (hasMatchingOrdinal)
        {
            foundId = ordinalMatchId;
            return true;
        }

        foundId = 0;
        return false;
    }

    /// <summary>
    /// Leaves the menu as it is when there is no prefix or nothing after it. Removal runs from the
    /// end so earlier positions stay valid. Entries with empty labels, such as separators, are
    /// never removed here.
    /// </summary>
    private static void RemoveDuplicateSuffixItems(nint menu, int prefixCount)
    {
        var count = GetMenuItemCount(menu);
        if (prefixCount <= 0 || prefixCount >= count)
        {
            return;
        }

        // Record labels of the leading items; later items repeating one of those exact
        // operations, such as Copy, are dropped.
        var firstMenuLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < prefixCount; index++)
        {
            var label = NormalizeLabel(GetItemText(menu, index));
            if (label.Length > 0)
            {
                firstMenuLabels.Add(label);
            }
        }

        for (var index = count - 1; index >= prefixCount; index--)
        {
            var label = NormalizeLabel(GetItemText(menu, index));
            if (label.Length > 0 && firstMenuLabels.Contains(label))
            {
                RemoveMenu(menu, (uint)index, MfByPosition);
            }
        }
    }

    // Folder background menu and item menu overlap; drop blank or duplicated separators.
    private static void RemoveEmptySeparators(nint menu)
    {
        // Walks from the end, and the end position is worked out again each time because removals
        // shrink the menu. A separator is removed at the top, at the bottom, or directly after
        // another separator, so only the first of a run of separators stays.
        for (var index = GetMenuItemCount(menu) - 1; index >= 0; index--)
        {
            if (!IsSeparator(menu, index))
            {
                continue;
            }

            var atStart = index == 0;
            var atEnd = index == GetMenuItemCount(menu) - 1;
            var previousIsSeparator = !atStart && IsSeparator(menu, index - 1);
            if (atStart || atEnd || previousIsSeparator)
            {
                RemoveMenu(menu, (uint)index, MfByPosition);
            }
        }
    }

    /// <summary>
    /// Reads the type bits. A failed read leaves fType at 0, which counts as not a separator.
    /// </summary>
    private static bool IsSeparator(nint menu, int position)
    {
        var info = new MENUITEMINFO
        {
            cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
            fMask = MiimFtype | MiimId
        };
        GetMenuItemInfoW(menu, (uint)position, true, ref info);
        return (info.fType & MfSeparator) != 0;
    }

    /// <summary>
    /// Only enables or adds entries, never disables them, and changes nothing unless a callback
    /// returns true. When Paste is allowed, every top-level Paste entry is enabled; if there is
    /// none, a separator and a host Paste entry are appended. When Paste shortcut is allowed, the
    /// first such entry is enabled, or a host entry is inserted just after Paste or at the end.
    /// </summary>
    private static void ApplyPasteState(nint menu, Func<bool>? canPaste, Func<bool>? canPasteShortcut)
    {
        var normalPasteAvailable = canPaste?.Invoke() == true;
        var shortcutPasteAvailable = canPasteShortcut?.Invoke() == true;
        if (!normalPasteAvailable && !shortcutPasteAvailable)
        {
            return;
        }

        if (normalPasteAvailable)
        {
            var normalEnabled = false;
            var count = GetMenuItemCount(menu);
            for (var index = 0; index < count; index++)
            {
                if (VerbFromLabel(GetItemText(menu, index)) == "paste")
                {
                    normalEnabled = true;
                    EnableItem(menu, index);
                }
            }

            if (!normalEnabled)
            {
                AppendMenuW(menu, MfSeparator, 0, null);
                AppendMenuW(menu, MfString, IdFallbackPaste, "Paste");
            }
        }

        if (!shortcutPasteAvailable)
        {
            return;
        }

        var itemCount = GetMenuItemCount(menu);
        for (var index = 0; index < itemCount; index++)
        {
            if (VerbFromLabel(GetItemText(menu, index)) == "pasteshortcut")
            {
                EnableItem(menu, index);
                return;
            }
        }

        var pastePosition = FindVerbPosition(menu, "paste");
        var insertPosition = pastePosition >= 0 ? pastePosition + 1 : GetMenuItemCount(menu);
        InsertMenuW(menu, (uint)insertPosition, MfByPosition, IdFallbackPasteShortcut, "Paste shortcut");
    }

    /// <summary>
    /// Sets the whole state to 0, which clears the grayed bit together with any other state bits.
    /// </summary>
    private static void EnableItem(nint menu, int position)
    {
        var info = new MENUITEMINFO
        {
            cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
            fMask = MiimState,
            fState = 0
        };
        SetMenuItemInfoW(menu, (uint)position, true, ref info);
    }

    // The menu's owner-draw entries and its popup initialisation both arrive as window messages
    // to the owner; hand them to the menu object that created those entries.
    private static nint ForwardMenuMessages(nint hwnd, uint msg, nint wParam, nint lParam, nuint subclassId,
        nuint refData)
    {
        try
        {
            // Measure and draw requests for themed entries are answered here and return 1.
            // Requests for any other entry go on to the forwarding below.
            if (msg == WmMeasureItem && MeasureThemedItem(lParam))
            {
                return 1;
            }
            if (msg == WmDrawItem && DrawThemedItem(lParam))
            {
                return 1;
            }

            // WM_INITMENUPOPUP is forwarded only for a submenu other than the top popup that holds
            // at most one entry, which is taken as one its handler has not filled yet. After the
            // handler fills such a submenu, the submenu is themed so its new entries match the
            // rest.
            if ((msg == WmMeasureItem || msg == WmDrawItem || msg == WmMenuChar
                    || msg == WmInitMenuPopup && wParam != _activeMenuHandle
                    && GetMenuItemCount(wParam) <= 1)
                && SourceMenu(msg, wParam, lParam) is { } menu)
            {
                if (menu is IContextMenu3 menu3)
                {
                    var hr = menu3.HandleMenuMsg2(msg, wParam, lParam, out var result);
                    if (msg == WmInitMenuPopup && wParam != _activeMenuHandle && wParam != 0)
                    {
                        ThemeMenu(wParam);
                    }
                    // Only WM_MENUCHAR uses the handler's result as the return value. Every other
                    // forwarded message still goes on to DefSubclassProc.
                    if (hr >= 0 && msg == WmMenuChar)
                    {
                        return result;
                    }
                }
                else if (menu is IContextMenu2 menu2)
                {
                    menu2.HandleMenuMsg(msg, wParam, lParam);
                    if (msg == WmInitMenuPopup && wParam != _activeMenuHandle && wParam != 0)
                    {
                        ThemeMenu(wParam);
                    }
                }
            }
        }
        catch
        {
            // A misbehaving handler must not take the menu down with it.
        }

        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    // Each entry's command ID lies in the range of the source menu that created it; a submenu's
    // messages go by the ID of the entry that opens it, and the top popup's to the first source.
    private static IContextMenu? SourceMenu(uint msg, nint wParam, nint lParam)
    {
        var menus = _activeMenus;
        if (menus is null || menus.Count == 0)
        {
            return null;
        }

        // WM_MEASUREITEM and WM_DRAWITEM carry the entry ID in their structures. WM_INITMENUPOPUP
        // carries the submenu in wParam and WM_MENUCHAR carries the menu in lParam. For those two,
        // the ID is that of the entry opening the menu, and the top popup, which no entry opens,
        // yields 0.
        var id = msg == WmMeasureItem ? Marshal.PtrToStructure<MEASUREITEMSTRUCT>(lParam).itemID
            : msg == WmDrawItem ? Marshal.PtrToStructure<DRAWITEMSTRUCT>(lParam).itemID
            : SubMenuOwnerId(_activeMenuHandle, msg == WmMenuChar ? lParam : wParam);
        return id < IdFirst ? menus[0] : menus[(int)((SourceBaseId(menus.Count, id) - IdFirst) / IdRangeSize)];
    }

    // The command ID of the entry that opens subMenu, searched from menu down; 0 when none does.
    private static uint SubMenuOwnerId(nint menu, nint subMenu)
    {
        var count = GetMenuItemCount(menu);
        for (var index = 0; index < count; index++)
        {
            var info = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimId | MiimSubMenu
            };
            if (!GetMenuItemInfoW(menu, (uint)index, true, ref info) || info.hSubMenu == 0)
            {
                continue;
            }

            // A nested submenu is found through any depth, and the ID returned is that of the
            // entry that opens it directly.
            var id = info.hSubMenu == subMenu ? info.wID : SubMenuOwnerId(info.hSubMenu, subMenu);
            if (id != 0)
            {
                return id;
            }
        }

        return 0;
    }

    /// <summary>
    /// GDI objects and colours created by PrepareTheme for one popup and deleted by CleanupTheme. A
    /// zero _popupBrush makes ThemeMenu and DrawThemedItem do nothing.
    /// </summary>
    private static nint _popupBrush, _hoverBrush, _separatorBrush, _subtlePen, _disabledPen, _menuFont;
    private static uint _textColorRef, _subtleColorRef, _disabledColorRef;

    /// <summary>
    /// Frees any earlier theme first, then builds brushes, pens and the font from the application's
    /// WPF brush resources. When a key is absent or not a SolidColorBrush, fixed dark colours are
    /// used instead. The disabled colour is 45 percent text and 55 percent background; white over
    /// 46 gives round(255×0.45 + 46×0.55) = 140 per channel.
    /// </summary>
    private static void PrepareTheme(nint owner)
    {
        CleanupTheme();
        var popup = GetThemeColor("MenuPopupBrush", Color.FromRgb(46, 46, 46));
        var hover = GetThemeColor("MenuHoverBrush", Color.FromRgb(74, 74, 74));
        var text = GetThemeColor("MenuForegroundBrush", Colors.White);
        var subtle = GetThemeColor("SubtleForegroundBrush", Color.FromRgb(204, 204, 204));
        var separator = GetThemeColor("SeparatorBrush", Color.FromRgb(85, 85, 85));
        var disabled = BlendColor(text, popup, 0.45);

        _popupBrush = CreateSolidBrush(ToColorRef(popup));
        _hoverBrush = CreateSolidBrush(ToColorRef(hover));
        _separatorBrush = CreateSolidBrush(ToColorRef(separator));
        _textColorRef = ToColorRef(text);
        _subtleColorRef = ToColorRef(subtle);
        _disabledColorRef = ToColorRef(disabled);
        _subtlePen = CreatePen(0, 1, _subtleColorRef);
        _disabledPen = CreatePen(0, 1, _disabledColorRef);

        // A zero owner or a zero DPI result falls back to 96, which is scale 1. The font height is
        // negative, so it gives the character height: 12 pixels at 96 DPI and 18 at 144.
        var dpi = owner != 0 ? GetDpiForWindow(owner) : 96u;
        _dpiScale = dpi > 0 ? dpi / 96.0 : 1.0;
        _menuFont = CreateFontW(-(int)Math.Round(12 * _dpiScale), 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
    }

    /// <summary>
    /// Emptying _themedItems makes every themed item-data value still held by a menu
    /// unrecognizable. This runs at the start of PrepareTheme and in Show's finally block.
    /// </summary>
    private static void CleanupTheme()
    {
        _themedItems.Clear();
        DeleteGdiObject(ref _popupBrush);
        DeleteGdiObject(ref _hoverBrush);
        DeleteGdiObject(ref _separatorBrush);
        DeleteGdiObject(ref _subtlePen);
        DeleteGdiObject(ref _disabledPen);
        DeleteGdiObject(ref _menuFont);
    }
    private static void DeleteGdiObject(ref nint handle)
    {
        if (handle != 0)
        {
            DeleteObject(handle);
            handle = 0;
        }
    }

    /// <summary>
    /// Reads from the current WPF application's resources. With no application object, or a
    /// resource that is not a solid brush, the fallback is returned.
    /// </summary>
    private static Color GetThemeColor(string resourceKey, Color fallback)
    {
        return WpfApplication.Current?.Resources[resourceKey] is SolidColorBrush brush ? brush.Color : fallback;
    }

    private static Color BlendColor(Color foreground, Color background, double amount)
    {
        var red = (byte)Math.Clamp(Math.Round(foreground.R * amount + background.R * (1 - amount)), 0, 255);
        var green = (byte)Math.Clamp(Math.Round(foreground.G * amount + background.G * (1 - amount)), 0, 255);
        var blue = (byte)Math.Clamp(Math.Round(foreground.B * amount + background.B * (1 - amount)), 0, 255);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// Packs a colour into a GDI COLORREF with red in the low byte and blue in the third; RGB(46,
    /// 46, 46) becomes 0x002E2E2E and RGB(255, 0, 0) becomes 0x000000FF.
    /// </summary>
    private static uint ToColorRef(Color color)
        => (uint)(color.R | (color.G << 8) | (color.B << 16));

    // Restyle the popup menu. fMask selects which fields SetMenuInfo applies; the shell
    // populates its submenus after this runs, so they are themed as WM_INITMENUPOPUP arrives.
    private static void ThemeMenu(nint menu)
    {
        if (menu == 0 || _popupBrush == 0)
        {
            return;
        }

        var info = new MENUINFO
        {
            cbSize = (uint)Marshal.SizeOf<MENUINFO>(),
            fMask = MimBackground,
            hbrBack = _popupBrush
        };
        SetMenuInfo(menu, ref info);

        var count = GetMenuItemCount(menu);
        for (var position = 0; position < count; position++)
        {
            var item = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimFtype | MiimBitmap | MiimData | MiimCheckMarks | MiimSubMenu | MiimId | MiimState
            };
            // Entries that are already themed, or owner-drawn by a shell handler, are left alone.
            // So calling ThemeMenu again on a submenu after it is filled converts only the new
            // entries.
            if (!GetMenuItemInfoW(menu, (uint)position, true, ref item)
                || IsThemedItemData(item.dwItemData, out _) || (item.fType & MfOwnerDraw) != 0)
            {
                continue;
            }

            var rawText = GetItemText(menu, position);
            var shortcutIndex = rawText.IndexOf('\t');
            var displayText = shortcutIndex >= 0 ? rawText[..shortcutIndex] : rawText;
            var shortcutText = shortcutIndex >= 0 ? rawText[(shortcutIndex + 1)..] : string.Empty;

            // The image is chosen in this order: item bitmap, checked bitmap, unchecked bitmap.
            // System sentinels and handles that are not bitmaps are skipped.
            var bitmap = IsRealBitmap(item.hbmpItem) ? item.hbmpItem
                : IsRealBitmap(item.hbmpChecked) ? item.hbmpChecked
                : IsRealBitmap(item.hbmpUnchecked) ? item.hbmpUnchecked
                : IntPtr.Zero;
            var themedIndex = _themedItems.Count;
            _themedItems.Add(new ThemedMenuItem(rawText, displayText, shortcutText,
                (item.fType & MfSeparator) != 0, item.hSubMenu != 0, (item.fState & MfsChecked) != 0, bitmap));

            // The owner-draw handler paints the bitmap itself, so the native item image is cleared.
            var themed = new MENUITEMINFO
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MiimFtype | MiimBitmap | MiimData,
                fType = item.fType | MfOwnerDraw,
                dwItemData = EncodeThemedItemData(themedIndex),
                hbmpItem = IntPtr.Zero
            };
            SetMenuItemInfoW(menu, (uint)position, true, ref themed);

            // Submenus that exist now are themed recursively. Ones a handler fills later are
            // themed when ForwardMenuMessages sees their WM_INITMENUPOPUP.
            if (item.hSubMenu != 0)
            {
                ThemeMenu(item.hSubMenu);
            }
        }
    }

    // The high bits tag item data as ours; the low 16 bits name the popup-lifetime owner-draw slot.
    private static nint EncodeThemedItemData(int index)
        => (nint)unchecked((long)(OwnerDrawTag | (uint)index));

    /// <summary>
    /// Accepts data only when the tag bits match and the low 16 bits name an existing record, so
    /// item data set by shell handlers, or left over after CleanupTheme, is rejected. Indexes must
    /// stay below 65536 to be encoded and read back correctly.
    /// </summary>
    private static bool IsThemedItemData(nint data, out int index)
    {
        var value = (ulong)data.ToInt64();
        if ((value & OwnerDrawTagMask) == OwnerDrawTag)
        {
            index = (int)(value & ushort.MaxValue);
            if ((uint)index < (uint)_themedItems.Count)
            {
                return true;
            }
        }
        index = -1;
        return false;
    }

    /// <summary>
    /// A handle counts as a bitmap only when GetObjectW can describe it and it has a positive width
    /// and height.
    /// </summary>
    private static bool IsRealBitmap(nint handle)
    {
        var value = handle.ToInt64();
        if (value == 0 || value == -1 || value is >= 1 and <= 11)
        {
            // HBMMENU_* system sentinels are not HBITMAP objects even when read as item images.
            return false;
        }
        return GetObjectW(handle, Marshal.SizeOf<BITMAP>(), out var bitmap) != 0
            && bitmap.bmWidth > 0 && bitmap.bmHeight > 0;
    }

    /// <summary>
    /// Returns false for anything that is not a themed menu entry, so the message is forwarded.
    /// Separators are 140 by 7 pixels at 96 DPI. Other entries are 26 high and at least 180 wide:
    /// 32 for the icon column, plus the text, the shortcut plus 20, and 26 for the arrow. For
    /// example, 60-pixel text without a shortcut gives 118, which is raised to 180. Without a
    /// screen DC the text width counts as 0.
    /// </summary>
    private static bool MeasureThemedItem(nint lParam)
    {
        if (lParam == 0)
        {
            return false;
        }

        var measure = Marshal.PtrToStructure<MEASUREITEMSTRUCT>(lParam);
        if (measure.CtlType != OdtMenu || !IsThemedItemData(measure.itemData, out var index))
        {
            return false;
        }

        var item = _themedItems[index];
        if (item.IsSeparator)
        {
            measure.itemWidth = (uint)Math.Round(140 * _dpiScale);
            measure.itemHeight = (uint)Math.Round(7 * _dpiScale);
        }
        else
        {
            var visibleText = item.DisplayText.Replace("&", string.Empty);
            var screenDc = GetDC(0);
            SIZE textSize = default, shortcutSize = default;
            if (screenDc != 0)
            {
                var oldFont = SelectObject(screenDc, _menuFont);
                GetTextExtentPoint32W(screenDc, visibleText, visibleText.Length, out textSize);
                if (item.ShortcutText.Length > 0)
                {
                    GetTextExtentPoint32W(screenDc, item.ShortcutText, item.ShortcutText.Length, out shortcutSize);
                }
                SelectObject(screenDc, oldFont);
                ReleaseDC(0, screenDc);
            }

            var textOffset = (int)Math.Round(32 * _dpiScale);
            var arrowWidth = (int)Math.Round(26 * _dpiScale);
            var shortcutGap = item.ShortcutText.Length > 0 ? shortcutSize.cx + (int)Math.Round(20 * _dpiScale) : 0;
            var minimumWidth = (int)Math.Round(180 * _dpiScale);
            measure.itemWidth = (uint)Math.Max(minimumWidth, textOffset + textSize.cx + shortcutGap + arrowWidth);
            measure.itemHeight = (uint)Math.Round(26 * _dpiScale);
        }

        // The sizes are written back into the caller's structure, which is how the menu receives
        // them.
        Marshal.StructureToPtr(measure, lParam, false);
        return true;
    }

    /// <summary>
    /// Paints a themed entry completely: the background, a hover fill for a selected enabled entry,
    /// an image or check mark in the left column, the label from 32 pixels, the shortcut
    /// right-aligned, and a chevron for submenus. The DC's pen, font, text colour and background
    /// mode are restored before returning.
    /// </summary>
    private static bool DrawThemedItem(nint lParam)
    {
        if (lParam == 0 || _popupBrush == 0)
        {
            return false;
        }

        var draw = Marshal.PtrToStructure<DRAWITEMSTRUCT>(lParam);
        if (draw.CtlType != OdtMenu || !IsThemedItemData(draw.itemData, out var index))
        {
            return false;
        }

        var item = _themedItems[index];
        var rect = draw.rcItem;

        FillRect(draw.hDC, ref rect, _popupBrush);

        if (item.IsSeparator)
        {
            var centerY = (rect.Top + rect.Bottom) / 2;
            var line = new RECT
            {
                Left = rect.Left + (int)Math.Round(30 * _dpiScale),
                Top = centerY,
                Right = rect.Right - (int)Math.Round(6 * _dpiScale),
                Bottom = centerY + 1
            };
            FillRect(draw.hDC, ref line, _separatorBrush);
            // Excluding the item's rectangle from the DC's clip region keeps any later painting
            // into the same DC from covering what was just drawn.
            ExcludeClipRect(draw.hDC, rect.Left, rect.Top, rect.Right, rect.Bottom);
            return true;
        }

        var selected = (draw.itemState & OdsSelected) != 0;
        var disabled = (draw.itemState & (OdsGrayed | OdsDisabled)) != 0;
        if (selected && !disabled)
        {
            var inset = (int)Math.Round(3 * _dpiScale);
            var topInset = (int)Math.Round(1 * _dpiScale);
            var highlight = new RECT
            {
                Left = rect.Left + inset,
                Top = rect.Top + topInset,
                Right = rect.Right - inset,
                Bottom = rect.Bottom - topInset
            };
            FillRect(draw.hDC, ref highlight, _hoverBrush);
        }

        if (item.Bitmap != 0)
        {
            var size = (int)Math.Round(16 * _dpiScale);
            var iconLeft = rect.Left + (int)Math.Round(8 * _dpiScale);
            var iconTop = rect.Top + (rect.Bottom - rect.Top - size) / 2;
            // Disabled items draw the bitmap with partial alpha.
            DrawMenuBitmap(draw.hDC, item.Bitmap, iconLeft, iconTop, size, size, disabled);
        }
        else if (item.IsChecked)
        {
            // The check mark is two strokes of fixed device-pixel size, not scaled by DPI: down 3
            // over 3 pixels, then up 6 over 5.
            var markLeft = rect.Left + (int)Math.Round(12 * _dpiScale);
            var markCenter = (rect.Top + rect.Bottom) / 2;
            var oldPen = SelectObject(draw.hDC, disabled ? _disabledPen : _subtlePen);
            MoveToEx(draw.hDC, markLeft - 3, markCenter, 0);
            LineTo(draw.hDC, markLeft, markCenter + 3);
            LineTo(draw.hDC, markLeft + 5, markCenter - 3);
            SelectObject(draw.hDC, oldPen);
        }

        var oldFont = SelectObject(draw.hDC, _menuFont);
        var previousBackgroundMode = SetBkMode(draw.hDC, BkTransparent);
        var previousTextColor = SetTextColor(draw.hDC, disabled ? _disabledColorRef : _textColorRef);

        var labelRect = new RECT
        {
            Left = rect.Left + (int)Math.Round(32 * _dpiScale),
            Top = rect.Top,
            Right = rect.Right - (int)Math.Round(24 * _dpiScale),
            Bottom = rect.Bottom
        };
        DrawTextW(draw.hDC, item.DisplayText, item.DisplayText.Length, ref labelRect,
            DtLeft | DtVCenter | DtSingleLine | DtHidePrefix);

        if (item.ShortcutText.Length > 0)
        {
            // The shortcut uses the same labelRect but is right-aligned, so it ends 24 scaled
            // pixels from the right edge, leaving room for the chevron.
            SetTextColor(draw.hDC, disabled ? _disabledColorRef : _subtleColorRef);
            DrawTextW(draw.hDC, item.ShortcutText, item.ShortcutText.Length, ref labelRect,
                DtRight | DtVCenter | DtSingleLine | DtHidePrefix);
        }

        SetTextColor(draw.hDC, previousTextColor);
        SetBkMode(draw.hDC, previousBackgroundMode);
        SelectObject(draw.hDC, oldFont);

        if (item.HasSubMenu)
        {
            var chevronReach = (int)Math.Round(4 * _dpiScale);
            var chevronX = rect.Right - (int)Math.Round(14 * _dpiScale);
            var chevronCenter = (rect.Top + rect.Bottom) / 2;
            var oldPen = SelectObject(draw.hDC, disabled ? _disabledPen : _subtlePen);
            MoveToEx(draw.hDC, chevronX, chevronCenter - chevronReach, 0);
            LineTo(draw.hDC, chevronX + chevronReach, chevronCenter);
            LineTo(draw.hDC, chevronX, chevronCenter + chevronReach);
            SelectObject(draw.hDC, oldPen);
        }

        ExcludeClipRect(draw.hDC, rect.Left, rect.Top, rect.Right, rect.Bottom);
        return true;
    }

    // HBITMAP source only.
    private static void DrawMenuBitmap(nint hdc, nint bitmap, int x, int y, int width, int height, bool disabled)
    {
        // Scales the whole bitmap into the target rectangle, and does nothing when the handle
        // cannot be described or has no area.
        if (GetObjectW(bitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0
            || info.bmWidth <= 0 || info.bmHeight <= 0)
        {
            return;
        }

        var memory = CreateCompatibleDC(hdc);
        if (memory == 0)
        {
            return;
        }
        var oldBitmap = SelectObject(memory, bitmap);
        try
        {
            if (info.bmBitsPixel == 32)
            {
                // AlphaFormat 1 marks per-pixel premultiplied alpha. SourceConstantAlpha 115 of
                // 255, about 45 percent, dims disabled entries.
                var blend = new BLENDFUNCTION
                {
                    BlendOp = 0,
                    BlendFlags = 0,
                    SourceConstantAlpha = disabled ? (byte)115 : (byte)255,
                    AlphaFormat = 1
                };
                // 32-bit bitmaps are blended with their per-pixel alpha.
                GdiAlphaBlend(hdc, x, y, width, height, memory, 0, 0, info.bmWidth, info.bmHeight, blend);
            }
            else
            {
                // Bitmaps of other depths are copied with halftone scaling and are not dimmed when
                // disabled.
                SetStretchBltMode(hdc, Halftone);
                StretchBlt(hdc, x, y, width, height, memory, 0, 0, info.bmWidth, info.bmHeight, Srccopy);
            }
        }
        finally
        {
            // The previous bitmap is selected back before the memory DC is deleted, so the menu's
            // bitmap is no longer selected into any DC.
            SelectObject(memory, oldBitmap);
            DeleteDC(memory);
        }
    }

    /// <summary>
    /// Turns a negative HRESULT into the matching .NET exception; zero and positive success codes
    /// pass through.
    /// </summary>
    private static void Check(int hr)
    {
        if (hr < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
        }
    }
}
