/*
 * Holds the app's user preferences as static properties and persists them under a per-user
 * registry key made of AppConfig.REGISTRY_PATH plus a Settings subkey. Load reads each value back.
 * It falls back to the same defaults the property initializers use when a value is absent or
 * unparsable, and it leaves every property untouched when the key does not exist. Save writes
 * every property and then adds or removes the login Run entry to match RunWithStartup. Booleans
 * are stored as the strings "1" and "0", numbers as DWORDs and enums as their names. Per-folder
 * view modes live in a dictionary plus an order list capped at 512 entries, and they are
 * serialized into one newline-separated value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using GUI_App.UI;

namespace GUI_App;

/// <summary>
/// App settings stored in HKCU (HKEY_CURRENT_USER).
/// HKCU is user-specific and accessible without admin rights.
///
/// Reference: Microsoft HKCU docs:
/// https://learn.microsoft.com/en-us/windows/win32/sysinfo/hkey-current-user
/// RegistryKey API:
/// https://learn.microsoft.com/en-us/dotnet/api/microsoft.win32.registry.currentuser
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; Load opens it read-only and Save creates it if it is absent.
    /// </summary>
    private static readonly string RegPath = AppConfig.REGISTRY_PATH + @"\Settings";

    private const string FolderViewModesValueName = "FolderViewModes";
    /// <summary>
    /// Upper bound on remembered folder view modes; past it, SetFolderViewMode evicts the path
    /// whose mode was set longest ago.
    /// </summary>
    private const int FolderViewModeCapacity = 512;
    /// <summary>
    /// FolderViewModes maps a normalized path to its mode. FolderViewOrder holds the same keys from
    /// least to most recently set, so index 0 is the next to be evicted. Both collections must
    /// always be changed together.
    /// </summary>
    private static readonly Dictionary<string, ViewMode> FolderViewModes = new();
    private static readonly List<string> FolderViewOrder = new();

    // ── Settings ──

    /// <summary>Add a Run registry entry so the app starts on login.</summary>
    public static bool RunWithStartup { get; set; }

    /// <summary>Start minimized to system tray.</summary>
    public static bool RunMinimized { get; set; }

    /// <summary>Minimize to tray instead of taskbar. Clicking tray icon restores.</summary>
    public static bool MinimizeToTray { get; set; }

    /// <summary>Close the main window to the tray instead of exiting.</summary>
    public static bool CloseToTray { get; set; }

    /// <summary>Run the app with administrator rights.</summary>
    public static bool RunAsAdmin { get; set; }

    /// <summary>Auto-save window position/size on close. Restore on next launch.</summary>
    public static bool SaveWindowPlacement { get; set; }

    /// <summary>
    /// Window rectangle restored on launch; Save zeroes all of these when SaveWindowPlacement is
    /// off.
    /// </summary>
    public static int SavedWindowLeft { get; set; }
    public static int SavedWindowTop { get; set; }
    public static int SavedWindowWidth { get; set; }
    public static int SavedWindowHeight { get; set; }
    public static bool SavedWindowMaximized { get; set; }

    /// <summary>
    /// Only width and height are checked, so a window saved at left 0, top 0 still counts; a
    /// zero-sized rectangle means nothing was saved.
    /// </summary>
    public static bool HasSavedWindowPlacement => SavedWindowWidth > 0 && SavedWindowHeight > 0;

    // ── Tab settings ──

    public static NewTabStartLocation NewTabLocation { get; set; } = NewTabStartLocation.CurrentFolder;
    public static string NewTabFolderPath { get; set; } = string.Empty;
    public static StartupLocation StartupMode { get; set; } = StartupLocation.Home;
    public static string StartupFolderPath { get; set; } = string.Empty;
    /// <summary>
    /// Save stores these joined by newlines and Load drops empty entries, so a blank tab path does
    /// not survive a round trip.
    /// </summary>
    public static string[] SavedTabs { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Stored as a DWORD; Load does not check it against the length of SavedTabs.
    /// </summary>
    public static int SavedActiveTab { get; set; }
    /// <summary>
    /// This class stores these two strings verbatim and never parses them.
    /// </summary>
    public static string SavedTabPins { get; set; } = string.Empty;
    public static string SavedWindowSessions { get; set; } = string.Empty;

    // ── File operation settings ──

    public static bool SkipEmptyFolders { get; set; }
    public static bool CloseCopyDialogOnComplete { get; set; }
    public static bool ConfirmPaste { get; set; }
    /// <summary>
    /// True here and in Load's fallback, so a missing registry value keeps the confirmation on.
    /// </summary>
    public static bool ConfirmDragAndDrop { get; set; } = true;
    public static bool RenameOnSlowClick { get; set; } = true;

    /// <summary>Slow-click delay in milliseconds: 200, 300, 500, 1000, or 2000.</summary>
    public static int SlowClickRenameDelayMs { get; set; } = 500;

    /// <summary>
    /// Load uses this to reject any stored delay outside the allowed set; for example, a stored 750
    /// falls back to 500.
    /// </summary>
    public static bool IsValidSlowClickRenameDelay(int milliseconds) =>
        milliseconds is 200 or 300 or 500 or 1000 or 2000;

    /// <summary>How renaming is presented.</summary>
    public static RenameStyle RenameMode { get; set; } = RenameStyle.Inline;

    public static bool RenameNewItemsOnCreate { get; set; } = true;

    // ── Appearance settings ──

    public static bool ShowFileExtensions { get; set; }
    public static bool ShowHiddenItems { get; set; }
    /// <summary>
    /// Defaults to true both here and when Load finds no stored value.
    /// </summary>
    public static bool HideProtectedOperatingSystemFiles { get; set; } = true;
    public static bool AlwaysShowIcons { get; set; }
    public static bool ShowFullPathInAddressBar { get; set; }
    public static bool PinLocksTabToPath { get; set; }
    public static ViewMode DefaultViewMode { get; set; } = ViewMode.Details;

    /// <summary>
    /// A null result means no per-folder mode is stored or the path is blank. The lookup uses the
    /// normalized key, so "c:\data\" and "C:\DATA" find the same entry.
    /// </summary>
    public static ViewMode? FindFolderViewMode(string path)
    {
        string key = NormalizeViewPath(path);
        return key.Length > 0 && FolderViewModes.TryGetValue(key, out var mode)
            ? mode
            : null;
    }

    /// <summary>
    /// Records a mode for a path and treats the path's position in FolderViewOrder as its recency.
    /// </summary>
    public static void SetFolderViewMode(string path, ViewMode mode)
    {
        string key = NormalizeViewPath(path);
        if (key.Length == 0)
            return;

        // For an existing key, remove it from the order list so the Add below moves it to the end;
        // nothing is evicted.
        if (FolderViewModes.ContainsKey(key))
        {
            FolderViewOrder.Remove(key);
        }
        else if (FolderViewOrder.Count >= FolderViewModeCapacity)
        {
            string oldest = FolderViewOrder[0];
            FolderViewOrder.RemoveAt(0);
            FolderViewModes.Remove(oldest);
        }

        FolderViewModes[key] = mode;
        FolderViewOrder.Add(key);
    }

    /// <summary>
    /// Lets variants of one folder share a key: it trims whitespace, strips trailing separators and
    /// upper-cases with the invariant culture. For example, " c:\Users\Me\ " becomes "C:\USERS\ME"
    /// and "C:\" becomes "C:". A single-character path such as "\" is kept because stripping only
    /// happens when the length is over 1.
    /// </summary>
    private static string NormalizeViewPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        string normalized = path.Trim();
        if (normalized.Length > 1)
        {
            normalized = normalized.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }

        // A path made only of separators, such as "\\", ends up empty and yields the empty key,
        // which callers treat as having no path.
        return normalized.Length == 0 ? string.Empty : normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Replaces whatever is in memory with the stored entries.
    /// </summary>
    private static void LoadFolderViewModes(RegistryKey key)
    {
        FolderViewModes.Clear();
        FolderViewOrder.Clear();

        // A missing, non-string or empty value leaves both collections empty.
        if (key.GetValue(FolderViewModesValueName) is not string serialized ||
            serialized.Length == 0)
        {
            return;
        }

        foreach (string entry in serialized.Split(
                     '\n',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the text after the final '|' is taken as the mode. Entries with no '|' (-1),
            // with an empty path (0) or with an empty mode (last character) are skipped.
            int separator = entry.LastIndexOf('|');
            if (separator <= 0 || separator >= entry.Length - 1)
                continue;

            string path = entry[..separator];
            string modeText = entry[(separator + 1)..];
            // Rejects unknown names, and also numeric text such as "99" that parses but is not a
            // defined ViewMode.
            if (!Enum.TryParse(modeText, ignoreCase: true, out ViewMode mode) ||
                !Enum.IsDefined(mode))
            {
                continue;
            }

            // Paths are used as stored, without renormalizing. A duplicate keeps its last mode and
            // moves to the end, the same ordering SetFolderViewMode uses.
            if (FolderViewModes.ContainsKey(path))
                FolderViewOrder.Remove(path);
            FolderViewModes[path] = mode;
            FolderViewOrder.Add(path);
        }
    }

    /// <summary>
    /// An empty order list deletes the value instead of storing an empty string; missing values are
    /// not an error.
    /// </summary>
    private static void SaveFolderViewModes(RegistryKey key)
    {
        if (FolderViewOrder.Count == 0)
        {
            key.DeleteValue(FolderViewModesValueName, throwOnMissingValue: false);
            return;
        }

        // Entries are written oldest first, so Load rebuilds the same order. Modes are written as
        // enum names, which Load parses back.
        IEnumerable<string> entries = FolderViewOrder
            .Where(FolderViewModes.ContainsKey)
            .Select(path => $"{path}|{FolderViewModes[path]}");
        key.SetValue(
            FolderViewModesValueName,
            string.Join('\n', entries),
            RegistryValueKind.String);
    }

    // ── Persistence methods ──

    public static void Load()
    {
        // When the key is absent, for example on first run, every property keeps its current
        // value.
        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        if (key == null) return;

        RunWithStartup = GetBool(key, nameof(RunWithStartup));
        RunMinimized = GetBool(key, nameof(RunMinimized));
        MinimizeToTray = GetBool(key, nameof(MinimizeToTray));
        CloseToTray = GetBool(key, nameof(CloseToTray));
        RunAsAdmin = GetBool(key, nameof(RunAsAdmin));
        SaveWindowPlacement = GetBool(key, nameof(SaveWindowPlacement));
        // A missing or non-DWORD value becomes 0.
        SavedWindowLeft = key.GetValue(nameof(SavedWindowLeft)) is int left ? left : 0;
        SavedWindowTop = key.GetValue(nameof(SavedWindowTop)) is int top ? top : 0;
        SavedWindowWidth = key.GetValue(nameof(SavedWindowWidth)) is int width ? width : 0;
        SavedWindowHeight = key.GetValue(nameof(SavedWindowHeight)) is int height ? height : 0;
        SavedWindowMaximized = GetBool(key, nameof(SavedWindowMaximized));

        // The enum name is parsed case-sensitively; a null, unknown or differently cased name
        // falls back to the initializer's default.
        NewTabLocation = Enum.TryParse(key.GetValue(nameof(NewTabLocation)) as string, out NewTabStartLocation nl)
            ? nl : NewTabStartLocation.CurrentFolder;
        NewTabFolderPath = key.GetValue(nameof(NewTabFolderPath)) as string ?? string.Empty;
        StartupMode = Enum.TryParse(key.GetValue(nameof(StartupMode)) as string, out StartupLocation sl)
            ? sl : StartupLocation.Home;
        StartupFolderPath = key.GetValue(nameof(StartupFolderPath)) as string ?? string.Empty;
        // Splits on the newline that Save joins with.
        SavedTabs = (key.GetValue(nameof(SavedTabs)) as string)?.Split('\n',
            StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        SavedActiveTab = key.GetValue(nameof(SavedActiveTab)) is int activeTab ? activeTab : 0;
        SavedTabPins = key.GetValue(nameof(SavedTabPins)) as string ?? string.Empty;
        SavedWindowSessions = key.GetValue(nameof(SavedWindowSessions)) as string ?? string.Empty;

        SkipEmptyFolders = GetBool(key, nameof(SkipEmptyFolders));
        CloseCopyDialogOnComplete = GetBool(key, nameof(CloseCopyDialogOnComplete));
        ConfirmPaste = GetBool(key, nameof(ConfirmPaste));
        // These three default to true when absent, matching their initializers; the other booleans
        // default to false.
        ConfirmDragAndDrop = GetBool(key, nameof(ConfirmDragAndDrop), true);
        RenameOnSlowClick = GetBool(key, nameof(RenameOnSlowClick), true);
        RenameNewItemsOnCreate = GetBool(key, nameof(RenameNewItemsOnCreate), true);
        // Accepts the stored value only if it is a DWORD in the allowed set; otherwise 500. For
        // example, a stored 300 is kept and 400 becomes 500.
        SlowClickRenameDelayMs =
            key.GetValue(nameof(SlowClickRenameDelayMs)) is int delayMs &&
            IsValidSlowClickRenameDelay(delayMs)
                ? delayMs
                : 500;
        RenameMode = Enum.TryParse(key.GetValue(nameof(RenameMode)) as string, out RenameStyle rs) ? rs : RenameStyle.Inline;

        ShowFileExtensions = GetBool(key, nameof(ShowFileExtensions), false);
        ShowHiddenItems = GetBool(key, nameof(ShowHiddenItems), false);
        HideProtectedOperatingSystemFiles = GetBool(key, nameof(HideProtectedOperatingSystemFiles), true);
        AlwaysShowIcons = GetBool(key, nameof(AlwaysShowIcons), false);
        ShowFullPathInAddressBar = GetBool(key, nameof(ShowFullPathInAddressBar));
        PinLocksTabToPath = GetBool(key, nameof(PinLocksTabToPath), false);
        DefaultViewMode = ViewModeInfo.Parse(key.GetValue(nameof(DefaultViewMode)) as string);
        // Runs last and fully replaces the in-memory folder view modes.
        LoadFolderViewModes(key);
    }

    public static void Save()
    {
        // Opens the key for writing and creates it if it is missing.
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);

        SetBool(key, nameof(RunWithStartup), RunWithStartup);
        SetBool(key, nameof(RunMinimized), RunMinimized);
        SetBool(key, nameof(MinimizeToTray), MinimizeToTray);
        SetBool(key, nameof(CloseToTray), CloseToTray);
        SetBool(key, nameof(RunAsAdmin), RunAsAdmin);
        SetBool(key, nameof(SaveWindowPlacement), SaveWindowPlacement);
        // With placement saving off, the rectangle is also cleared in memory, so
        // HasSavedWindowPlacement turns false now and after the next Load.
        if (!SaveWindowPlacement)
        {
            SavedWindowLeft = 0;
            SavedWindowTop = 0;
            SavedWindowWidth = 0;
            SavedWindowHeight = 0;
            SavedWindowMaximized = false;
        }
        key.SetValue(nameof(SavedWindowLeft), SavedWindowLeft, RegistryValueKind.DWord);
        key.SetValue(nameof(SavedWindowTop), SavedWindowTop, RegistryValueKind.DWord);
        key.SetValue(nameof(SavedWindowWidth), SavedWindowWidth, RegistryValueKind.DWord);
        key.SetValue(nameof(SavedWindowHeight), SavedWindowHeight, RegistryValueKind.DWord);
        SetBool(key, nameof(SavedWindowMaximized), SavedWindowMaximized);

        key.SetValue(nameof(NewTabLocation), NewTabLocation.ToString(), RegistryValueKind.String);
        key.SetValue(nameof(NewTabFolderPath), NewTabFolderPath, RegistryValueKind.String);
        key.SetValue(nameof(StartupMode), StartupMode.ToString(), RegistryValueKind.String);
        key.SetValue(nameof(StartupFolderPath), StartupFolderPath, RegistryValueKind.String);
        // An empty array stores an empty string, which Load reads back as an empty array.
        key.SetValue(nameof(SavedTabs), string.Join('\n', SavedTabs), RegistryValueKind.String);
        key.SetValue(nameof(SavedActiveTab), SavedActiveTab, RegistryValueKind.DWord);
        key.SetValue(nameof(SavedTabPins), SavedTabPins, RegistryValueKind.String);
        key.SetValue(nameof(SavedWindowSessions), SavedWindowSessions, RegistryValueKind.String);

        SetBool(key, nameof(SkipEmptyFolders), SkipEmptyFolders);
        SetBool(key, nameof(CloseCopyDialogOnComplete), CloseCopyDialogOnComplete);
        SetBool(key, nameof(ConfirmPaste), ConfirmPaste);
        SetBool(key, nameof(ConfirmDragAndDrop), ConfirmDragAndDrop);
        SetBool(key, nameof(RenameOnSlowClick), RenameOnSlowClick);
        SetBool(key, nameof(RenameNewItemsOnCreate), RenameNewItemsOnCreate);
        key.SetValue(nameof(SlowClickRenameDelayMs), SlowClickRenameDelayMs, RegistryValueKind.DWord);
        key.SetValue(nameof(RenameMode), RenameMode.ToString(), RegistryValueKind.String);

        SetBool(key, nameof(ShowFileExtensions), ShowFileExtensions);
        SetBool(key, nameof(ShowHiddenItems), ShowHiddenItems);
        SetBool(key, nameof(HideProtectedOperatingSystemFiles), HideProtectedOperatingSystemFiles);
        SetBool(key, nameof(AlwaysShowIcons), AlwaysShowIcons);
        SetBool(key, nameof(ShowFullPathInAddressBar), ShowFullPathInAddressBar);
        SetBool(key, nameof(PinLocksTabToPath), PinLocksTabToPath);
        key.SetValue(nameof(DefaultViewMode), DefaultViewMode.ToString(), RegistryValueKind.String);
        SaveFolderViewModes(key);

        // Runs after the settings are written, so the Run entry follows the RunWithStartup value
        // just persisted.
        ApplyStartupRegistration();
    }

    /// <summary>
    /// Adds or removes this app's value in the current user's Run key. The executable path is
    /// wrapped in quotes so a path with spaces stays one command. If the Run key cannot be opened,
    /// nothing changes; deleting a value that is not there does not throw.
    /// </summary>
    private static void ApplyStartupRegistration()
    {
        string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
        using var key = Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        if (key == null) return;

        if (RunWithStartup)
            key.SetValue("Example File Manager", $"\"{exePath}\"");
        else
            key.DeleteValue("Example File Manager", false);
    }

    private static bool GetBool(RegistryKey key, string name) =>
        GetBool(key, name, false);

    /// <summary>
    /// A present value is cast to string and counts as true only if it equals "1"; an absent value
    /// yields defaultValue.
    /// </summary>
    private static bool GetBool(RegistryKey key, string name, bool defaultValue) =>
        key.GetValue(name) is { } value ? (string)value == "1" : defaultValue;

    /// <summary>
    /// SetValue without a kind stores these as string values, which is the form GetBool reads.
    /// </summary>
    private static void SetBool(RegistryKey key, string name, bool value) =>
        key.SetValue(name, value ? "1" : "0");
}
