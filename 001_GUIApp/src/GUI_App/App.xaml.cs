/*
 * Keeps one running instance through a named mutex, loads settings, relaunches as administrator
 * when the settings ask for it, creates the tray icon and opens one MainWindow per startup plan.
 * WindowLaunchPlanner builds those plans either from the last saved session, which
 * WindowSessionStore keeps as capped JSON in AppSettings with a per-tab fallback, or from the
 * startup-location setting. WindowManager tracks the open windows and the last active one, and it
 * keeps the process running through the tray after the last window closes. It saves the session at
 * most once per set of windows, from Shutdown or from OnExit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using GUI_App.UI;
using Newtonsoft.Json;

namespace GUI_App
{
    /// <summary>
    /// <para>The start: one running instance, the saved settings, elevation when asked for, the tray,
    /// and one window per startup plan.</para>
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Held by this process only while it is the first instance. It is null after a losing
        /// launch and after ReleaseInstanceMutex.
        /// </summary>
        static System.Threading.Mutex? _instanceMutex;

        /// <summary>Lets a restarted process take the single-instance mutex before this one exits.</summary>
        public static void ReleaseInstanceMutex()
        {
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
            // Setting the field to null makes later calls, such as the one in OnExit, do nothing.
            _instanceMutex = null;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool firstInstance;
            try
            {
                // With initiallyOwned set to true, this process owns the mutex only if it created
                // it, and firstInstance reports that. A second launch gets false.
                _instanceMutex = new System.Threading.Mutex(true, AppConfig.APP_NAME + " instance", out firstInstance);
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex belongs to an elevated instance: another instance is running.
                firstInstance = false;
            }
            // A later launch exits here, before it loads settings or creates a tray icon, so it
            // writes nothing shared.
            if (!firstInstance)
            {
                _instanceMutex?.Dispose();
                _instanceMutex = null;
                Shutdown(0);
                return;
            }

            AppSettings.Load();
            // Elevation is tried only when the setting asks for it and the process is not already
            // an administrator. If the user declines, RelaunchElevated returns false and startup
            // goes on unelevated.
            if (AppSettings.RunAsAdmin && !IsElevated() && RelaunchElevated())
            {
                Shutdown(0);
                return;
            }

            // Set before the tray and any window are created below.
            AppStartupState.StartHiddenToTray = AppSettings.RunMinimized;
            // Creates the tray before the first window is shown. The tray's menu items start
            // disabled.
            WindowManager.Initialize();
            // A restored session can yield up to WindowSessionStore.MaxWindows plans, and each
            // plan becomes its own window.
            foreach (var plan in WindowLaunchPlanner.ResolveStartupPlans())
                new MainWindow(plan).Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Saves the session unless Shutdown already did, then removes the tray icon.
            WindowManager.Dispose();
            ReleaseInstanceMutex();
            base.OnExit(e);
        }

        static bool IsElevated()
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>Starts this program again as administrator; false when the user declines.</summary>
        static bool RelaunchElevated()
        {
            // The mutex is released first so the elevated copy can create it and pass its own
            // first-instance check.
            ReleaseInstanceMutex();
            try
            {
                // UseShellExecute with the "runas" verb makes the shell show the elevation prompt.
                // Declining it raises Win32Exception.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Takes the lock again so this process stays the single instance while it
                // continues unelevated.
                _instanceMutex = new System.Threading.Mutex(true, AppConfig.APP_NAME + " instance", out _);
                return false;
            }
        }
    }

    /// <summary>
    /// <para>One persisted explorer tab. JSON-serializable for direct save.</para>
    /// </summary>
    public sealed class SavedTabSession
    {
        /// <summary>
        /// Save drops tabs whose path is blank.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        public bool IsPinned { get; set; }
    }

    /// <summary>Persisted tabs owned by one MainWindow.</summary>
    public sealed class SavedWindowSession
    {
        public List<SavedTabSession> Tabs { get; set; } = new();
        /// <summary>
        /// An index into Tabs. Save and both loaders clamp it to the tab list they keep.
        /// </summary>
        public int ActiveTab { get; set; }
    }

    /// <summary><para>One startup tab.</para></summary>
    public readonly record struct StartupTab(string? Path, bool IsPinned);

    /// <summary><para>The tabs and active tab for one MainWindow instance.</para></summary>
    public sealed record WindowLaunchPlan(
        IReadOnlyList<StartupTab> Tabs,
        int ActiveTab,
        bool RunStartupValidation,
        int CascadeIndex = 0);

    /// <summary><para>Bounded JSON persistence for browser windows and their tab groups.</para></summary>
    public static class WindowSessionStore
    {
        /// <summary>
        /// These caps apply both when saving and when restoring.
        /// </summary>
        public const int MaxWindows = 20;
        public const int MaxTabsPerWindow = 20;

        /// <summary>
        /// Prefers the JSON list. A missing value, a JSON error or an empty list falls back to the
        /// per-tab settings.
        /// </summary>
        public static List<SavedWindowSession> Load()
        {
            if (!string.IsNullOrWhiteSpace(AppSettings.SavedWindowSessions))
            {
                try
                {
                    var windows = JsonConvert.DeserializeObject<List<SavedWindowSession>>(AppSettings.SavedWindowSessions);
                    if (windows is { Count: > 0 })
                        return windows;
                }
                catch (JsonException) { }
            }
            return LoadLegacySession();
        }

        static List<SavedWindowSession> LoadLegacySession()
        {
            var tabs = new List<SavedTabSession>();
            // Reads only the first MaxTabsPerWindow entries of SavedTabs.
            int count = Math.Min(AppSettings.SavedTabs.Length, MaxTabsPerWindow);
            for (int i = 0; i < count; i++)
            {
                string path = AppSettings.SavedTabs[i];
                // SavedTabPins holds one '1' or '0' per tab index. A tab beyond the end of that
                // string counts as unpinned.
                bool isPinned = i < AppSettings.SavedTabPins.Length && AppSettings.SavedTabPins[i] == '1';
                // Blank paths are skipped unless IsThisPcPath accepts them.
                if (string.IsNullOrWhiteSpace(path) && !FileBrowserViewModel.IsThisPcPath(path)) continue;
                tabs.Add(new SavedTabSession { Path = path, IsPinned = isPinned });
            }
            if (tabs.Count == 0)
                return new List<SavedWindowSession>();
            return new List<SavedWindowSession>
            {
                new()
                {
                    // The clamp uses the kept tabs. With 3 tabs kept and SavedActiveTab 7, the
                    // window opens on index 2. Skipped entries shift the later indices down.
                    Tabs = tabs,
                    ActiveTab = Math.Clamp(AppSettings.SavedActiveTab, 0, tabs.Count - 1)
                }
            };
        }

        /// <summary>
        /// Filters and caps every window, writes the list as JSON and mirrors the first window into
        /// the per-tab settings.
        /// </summary>
        public static void Save(IReadOnlyList<SavedWindowSession> windows)
        {
            var result = new List<SavedWindowSession>();
            foreach (var window in windows)
            {
                // Blank tabs are removed before the cap. Out of 25 tabs with 2 blank, 23 remain
                // and the first 20 are kept.
                var tabs = window.Tabs
                                 .Where(tab => !string.IsNullOrWhiteSpace(tab.Path))
                                 .Take(MaxTabsPerWindow)
                                 .ToList();
                if (tabs.Count == 0) continue;
                result.Add(new SavedWindowSession
                {
                    Tabs = tabs,
                    ActiveTab = Math.Clamp(window.ActiveTab, 0, tabs.Count - 1)
                });
                // Stops at MaxWindows kept windows. Windows that kept no tabs don't count.
                if (result.Count >= MaxWindows) break;
            }
            // When nothing is left, the stored settings stay as they were and are not saved.
            if (result.Count == 0) return;

            AppSettings.SavedWindowSessions = JsonConvert.SerializeObject(result, Formatting.None);
            var first = result[0];
            // These are the settings LoadLegacySession reads when the JSON value is absent,
            // unreadable or empty.
            AppSettings.SavedTabs = first.Tabs.Select(tab => tab.Path).ToArray();
            AppSettings.SavedTabPins = new string(first.Tabs.Select(tab => tab.IsPinned ? '1' : '0').ToArray());
            AppSettings.SavedActiveTab = first.ActiveTab;
            AppSettings.Save();
        }
    }

    /// <summary><para>Decision point for startup windows and tray activation.</para></summary>
    public static class WindowLaunchPlanner
    {
        /// <summary>
        /// In LastSession mode, restored windows win when there is at least one. Every other case
        /// gives a single window with one unpinned tab.
        /// </summary>
        public static List<WindowLaunchPlan> ResolveStartupPlans()
        {
            if (AppSettings.StartupMode == StartupLocation.LastSession)
            {
                var restored = BuildRestoredPlans();
                if (restored.Count > 0)
                {
                    // Only the first restored window runs startup validation.
                    restored[0] = restored[0] with { RunStartupValidation = true };
                    return restored;
                }
            }

            // In LastSession mode with nothing to restore, ResolveStartupPath reaches its default
            // branch, so this tab's path is null.
            var startupTabs = new List<StartupTab> { new StartupTab(ResolveStartupPath(), false) };
            return new List<WindowLaunchPlan>
            {
                new WindowLaunchPlan(startupTabs, ActiveTab: 0, RunStartupValidation: true)
            };
        }

        public static WindowLaunchPlan CreateSingleWindowPlan(string? path, int cascadeIndex = 0)
            => new(new[] { new StartupTab(string.IsNullOrEmpty(path) ? null : path, false) }, 0, false, cascadeIndex);

        static List<WindowLaunchPlan> BuildRestoredPlans()
        {
            var plans = new List<WindowLaunchPlan>();
            foreach (var session in WindowSessionStore.Load())
            {
                // JSON can hold null entries or a null Tabs list, so both are guarded here.
                if (session == null) continue;
                var savedTabs = session.Tabs ?? new List<SavedTabSession>();
                if (savedTabs.Count == 0) continue;

                var tabs = new List<StartupTab>();
                int activeTab = 0;
                int count = Math.Min(savedTabs.Count, WindowSessionStore.MaxTabsPerWindow);
                for (int i = 0; i < count; i++)
                {
                    var savedTab = savedTabs[i];
                    if (savedTab == null) continue;
                    string path = savedTab.Path ?? string.Empty;
                    // Drops tabs whose folder no longer exists. Blank paths and paths accepted by
                    // IsThisPcPath skip the disk check.
                    if (!string.IsNullOrWhiteSpace(path) && !FileBrowserViewModel.IsThisPcPath(path) && !Directory.Exists(path))
                        continue;
                    // Maps the saved active index past any dropped tabs. With tabs [A, B missing,
                    // C] and ActiveTab 2, A is added, B is dropped, and C gets activeTab 1. If the
                    // active tab itself is dropped, activeTab stays 0.
                    if (i == session.ActiveTab)
                        activeTab = tabs.Count;
                    tabs.Add(new StartupTab(string.IsNullOrWhiteSpace(path) ? null : path, savedTab.IsPinned));
                }
                if (tabs.Count == 0) continue;
                // Each window's CascadeIndex is its position in the restored list: 0, 1, 2 and so
                // on.
                plans.Add(new WindowLaunchPlan(
                    tabs,
                    Math.Clamp(activeTab, 0, tabs.Count - 1),
                    RunStartupValidation: false,
                    CascadeIndex: plans.Count));
                if (plans.Count >= WindowSessionStore.MaxWindows)
                    break;
            }

            return plans;
        }

        /// <summary>
        /// Returns null when the chosen folder doesn't exist or the mode has no case here.
        /// </summary>
        public static string? ResolveStartupPath()
        {
            switch (AppSettings.StartupMode)
            {
                case StartupLocation.ThisPc:
                    // A literal rather than a disk path, so no existence check is made.
                    return "This PC";
                case StartupLocation.Desktop:
                    return ExistingFolder(Environment.SpecialFolder.DesktopDirectory);
                case StartupLocation.Documents:
                    return ExistingFolder(Environment.SpecialFolder.MyDocuments);
                case StartupLocation.Downloads:
                    return ExistingDownloadsFolder();
                case StartupLocation.Pictures:
                    return ExistingFolder(Environment.SpecialFolder.MyPictures);
                case StartupLocation.Music:
                    return ExistingFolder(Environment.SpecialFolder.MyMusic);
                case StartupLocation.Videos:
                    return ExistingFolder(Environment.SpecialFolder.MyVideos);
                case StartupLocation.SpecificFolder:
                    return Directory.Exists(AppSettings.StartupFolderPath)
                        ? AppSettings.StartupFolderPath
                        : null;
                default:
                    return null;
            }
        }

        static string? ExistingFolder(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return !string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : null;
        }

        static string? ExistingDownloadsFolder()
        {
            // Built from the user profile because Environment.SpecialFolder has no Downloads
            // entry.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(profile)) return null;
            string downloads = System.IO.Path.Combine(profile, "Downloads");
            return Directory.Exists(downloads) ? downloads : null;
        }
    }

    /// <summary>
    /// <para><b>Owns the process-wide window lifetime.</b></para>
    /// <para>The app does not shut down when the last window closes; it stays resident so the
    /// tray keeps working.</para>
    /// </summary>
    public static class WindowManager
    {
        /// <summary>
        /// Holds the windows in registration order. A window leaves the list when it closes.
        /// </summary>
        static readonly List<MainWindow> Windows = new();
        static MainWindow? _lastActiveWindow;
        static TrayIconManager? _tray;
        /// <summary>
        /// Makes Shutdown run only once.
        /// </summary>
        static bool _isShuttingDown;
        /// <summary>
        /// True after a save until another window registers, so Shutdown followed by OnExit writes
        /// only once.
        /// </summary>
        static bool _sessionSaved;

        public static bool IsShuttingDown => _isShuttingDown;
        public static int Count => Windows.Count;

        public static void Initialize()
        {
            if (_tray == null)
                _tray = new TrayIconManager();
        }

        public static void Register(MainWindow window)
        {
            // Registering the same window twice adds no second set of handlers.
            if (Windows.Contains(window)) return;
            Windows.Add(window);
            _sessionSaved = false;   // a new window makes a new session to save
            // Lets SaveSession pick the window whose placement gets stored.
            window.Activated += (_, _) => _lastActiveWindow = window;
            window.Closed += (_, _) =>
            {
                Windows.Remove(window);
                if (_lastActiveWindow == window) _lastActiveWindow = null;
                // No last-window shutdown: the tray keeps us alive.
            };
        }

        public static void OpenNewWindow(string? path)
        {
            // The cascade index is the current window count, so each new window gets the next
            // offset.
            var window = new MainWindow(WindowLaunchPlanner.CreateSingleWindowPlan(path, Windows.Count));
            window.Show();
            window.Activate();
            // The tray's Open and Exit items start disabled and are enabled here.
            EnableTrayMenuItems();
        }

        public static void ShowFromTray()
        {
            if (Windows.Count == 0)
            {
                // No windows (shouldn't happen, but be safe), open a fresh one.
                OpenNewWindow(null);
                return;
            }
            // Restores every window, then focuses the first visible one, or the last registered
            // one if none is visible.
            foreach (var existing in Windows.ToList())
                existing.RestoreFromTray();
            var window = Windows.FirstOrDefault(w => w.IsVisible) ?? Windows[^1];
            window.Activate();
        }

        public static void EnableTrayMenuItems()
            => _tray?.SetMenuEnabled(true);

        public static void SetTrayVisible(bool visible)
            => _tray?.SetVisible(visible);

        public static void SaveSession()
        {
            // Does nothing when it has already saved or when no windows are open.
            if (_sessionSaved || Windows.Count == 0)
                return;

            var sessions = new List<SavedWindowSession>();
            foreach (var window in Windows)
                sessions.Add(window.CaptureSession());
            WindowSessionStore.Save(sessions);

            if (AppSettings.SaveWindowPlacement)
            {
                // Stores the placement of the last active window if it is still open, otherwise of
                // the first registered window.
                var owner = _lastActiveWindow is not null && Windows.Contains(_lastActiveWindow)
                    ? _lastActiveWindow
                    : Windows[0];
                owner.CaptureWindowPlacement();
                AppSettings.Save();
            }
            _sessionSaved = true;
        }

        public static void Shutdown(int exitCode)
        {
            if (_isShuttingDown)
                return;

            _isShuttingDown = true;
            // Saves while the windows still exist. Application.Shutdown then runs OnExit, where
            // Dispose finds the session already saved.
            SaveSession();
            _tray?.Dispose();
            _tray = null;
            AppValidateManager.StopAppValidate();
            // The app keeps running after the last window closes, so this is one of the two ways
            // the process ends.
            System.Windows.Application.Current?.Shutdown(exitCode);
        }

        public static void Dispose()
        {
            // Covers exits that don't go through Shutdown.
            if (!_sessionSaved && !_isShuttingDown && Windows.Count > 0)
                SaveSession();
            _tray?.Dispose();
            _tray = null;
            Windows.Clear();
        }
    }

    /// <summary>
    /// The notification-area icon. Built on WinForms <see cref="NotifyIcon"/> because WPF has no
    /// tray icon.
    /// </summary>
    sealed class TrayIconManager : IDisposable
    {
        readonly NotifyIcon _icon;
        readonly ToolStripMenuItem _open;
        readonly ToolStripMenuItem _exit;

        public TrayIconManager()
        {
            _icon = new NotifyIcon
            {
                Text = "Pelnetia File Manager",
                Icon = LoadAppIcon(),
                Visible = true,
            };

            var menu = new ContextMenuStrip();
            // Open and Exit stay disabled until EnableTrayMenuItems runs.
            _open = new ToolStripMenuItem("Open", null, (_, _) => WindowManager.ShowFromTray())
            {
                Enabled = false,   // enabled once the app shows a window
            };
            menu.Items.Add(_open);
            menu.Items.Add(new ToolStripSeparator());
            _exit = new ToolStripMenuItem("Exit", null, (_, _) => WindowManager.Shutdown(0))
            {
                Enabled = false,
            };
            menu.Items.Add(_exit);
            _icon.ContextMenuStrip = menu;

            // Double-click the icon to open/restore it.
            _icon.DoubleClick += (_, _) => WindowManager.ShowFromTray();
        }

        /// <summary>
        /// Uses the icon of the running executable. It falls back to the stock application icon on
        /// any error or when no icon is found.
        /// </summary>
        static System.Drawing.Icon LoadAppIcon()
        {
            // Reuse the app's own executable icon rather than a bare placeholder.
            try
            {
                // Falls back to the entry assembly's location when ProcessPath is null.
                string? path = Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(path))
                {
                    var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                    if (icon != null) return icon;
                }
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>Enables or disables the Open and Exit menu items.</summary>
        public void SetMenuEnabled(bool enabled)
        {
            _open.Enabled = enabled;
            _exit.Enabled = enabled;
        }

        public void SetVisible(bool visible) => _icon.Visible = visible;

        public void Dispose()
        {
            // Hides the icon before disposing it so it leaves the notification area.
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
