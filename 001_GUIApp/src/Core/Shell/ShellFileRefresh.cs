/*
 * Registers a message-only window for shell change notifications across the whole desktop
 * namespace. Each notification is turned into the folder it affects, and those folders are
 * collected in Pending. A DispatcherTimer, started by each notification that adds a folder,
 * empties Pending into a single FolderChanged call. The static constructor does the registration
 * on the UI dispatcher the first time the class is used, so the window, the timer and Pending are
 * all handled on that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GUI_App.Core.Shell;

/// <summary>
/// Listens to the shell's change notifications and reports, on the UI thread, the folders whose
/// contents changed; notifications that come in a burst are reported together.
/// </summary>
public static class ShellFileRefresh
{
    private const int NotifyMessage = 0x0401; // WM_USER + 1
    private const int ShcnrfSources = 0x0001 | 0x0002 | 0x1000 | 0x8000; // interrupt, shell, recursive interrupt, new delivery
    private const int ShcneUpdateDir = 0x1000;
    private const int ShcneEvents = 0x1 | 0x2 | 0x4 | 0x8 | 0x10 | 0x800 | ShcneUpdateDir | 0x2000 | 0x2_0000; // renames, creates, deletes, attributes, updates

    private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static HwndSource? _window;
    private static DispatcherTimer? _timer;

    /// <summary>Raised on the UI thread with the folders whose contents changed.</summary>
    public static event Action<IReadOnlyList<string>>? FolderChanged;

    /// <summary>
    /// Invoke blocks until Register has run on the UI thread, whose dispatcher then owns the window
    /// and the timer.
    /// </summary>
    static ShellFileRefresh() => Application.Current.Dispatcher.Invoke(Register);

    private static void Register()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _timer.Tick += (_, _) =>
        {
            // Stopping first lets the next notification start a new batch. The list is copied
            // before Clear, so handlers get a list that does not change afterwards.
            _timer.Stop();
            var folders = Pending.ToList();
            Pending.Clear();
            FolderChanged?.Invoke(folders);
        };

        _window = new HwndSource(new HwndSourceParameters("ShellFileRefresh") { ParentWindow = -3 }); // message-only
        _window.AddHook(Hook);
        SHGetSpecialFolderLocation(0, 0, out var desktop);
        var entry = new SHChangeNotifyEntry { Pidl = desktop, Recursive = true };
        // Notifications arrive at this window as NotifyMessage and cover the desktop and
        // everything beneath it.
        SHChangeNotifyRegister(_window.Handle, ShcnrfSources, ShcneEvents, NotifyMessage, 1, ref entry);
    }

    private static nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != NotifyMessage)
            return 0;

        // The lock yields two ID lists, such as the old and new names of a rename, together with
        // the event mask.
        var notification = SHChangeNotification_Lock(wParam, (uint)lParam, out var pidls, out var changeEvent);
        if (notification != 0)
        {
            try
            {
                for (int index = 0; index < 2; index++)
                {
                    var pidl = Marshal.ReadIntPtr(pidls, index * IntPtr.Size);
                    // A folder-update event reports the folder itself, and any other event reports
                    // the parent, so C:\a\b.txt adds C:\a. The set drops duplicates
                    // case-insensitively.
                    if (pidl != 0 && ShellNative.GetName(pidl, ShellNative.SigdnFileSysPath) is { } path)
                        Pending.Add((changeEvent & ShcneUpdateDir) != 0 ? path : Path.GetDirectoryName(path) ?? path);
                }
            }
            finally
            {
                SHChangeNotification_Unlock(notification);
            }

            // A notification with no file-system path leaves the timer alone.
            if (Pending.Count > 0)
                _timer!.Start();
        }

        handled = true;
        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHChangeNotifyEntry
    {
        public nint Pidl;
        public bool Recursive;
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetSpecialFolderLocation(nint owner, int folder, out nint pidl);

    [DllImport("shell32.dll")]
    private static extern uint SHChangeNotifyRegister(nint window, int sources, int events, uint message, int count, ref SHChangeNotifyEntry entry);

    [DllImport("shell32.dll")]
    private static extern nint SHChangeNotification_Lock(nint change, uint processId, out nint pidls, out int changeEvent);

    [DllImport("shell32.dll")]
    private static extern bool SHChangeNotification_Unlock(nint notification);
}
