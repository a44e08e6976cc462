/*
 * Builds and maintains the navigation tree, which has a Quick access section of special folders
 * plus saved pins and a This PC section of drives found on a worker thread. The pins, their order
 * and the order-lock flag persist as values under a current-user registry key. Each change to the
 * pins or the order rewrites them, and registry errors are swallowed so the tree keeps working
 * without storage. Folder children load lazily on request, and SelectPath expands and selects the
 * node that matches a path.
 */
using System.IO;
using System.Collections.ObjectModel;
using GUI_App.Core.Util;
using Microsoft.Win32;

namespace GUI_App.UI;

public sealed class NavigationViewModel
{
    public ObservableCollection<NavigationNode> Roots { get; } = new();
    /// <summary>
    /// Normalized paths added as pins; only entries in this list can be removed by
    /// UnpinQuickAccess, so the special folders cannot.
    /// </summary>
    private readonly List<string> _pinnedPaths = new();
    private const string QuickAccessOrderValue = "QuickAccessOrder";
    private const string QuickAccessPinsValue = "QuickAccessPins";
    private const string QuickAccessOrderPinnedValue = "QuickAccessOrderPinned";
    /// <summary>
    /// Set before the first await, so a second LoadAsync call made while loading returns at once
    /// instead of building a second tree.
    /// </summary>
    private bool _loaded;
    private NavigationNode _quickAccess;

    public NavigationNode QuickAccessSection => _quickAccess;
    public bool IsQuickAccessOrderPinned { get; private set; }

    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        IsQuickAccessOrderPinned = LoadQuickAccessOrderPinned();
        NavigationNode quickAccess = new("Quick access", null, true) { IsExpanded = true, IsQuickAccessOrderPinned = IsQuickAccessOrderPinned };
        AddSpecialFolder(quickAccess, "Home", home);
        AddSpecialFolder(quickAccess, "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Downloads is derived from the profile path, so home\Downloads is used; AddSpecialFolder
        // skips it when home is empty or the folder does not exist.
        AddSpecialFolder(quickAccess, "Downloads", string.IsNullOrEmpty(home) ? null : Path.Combine(home, "Downloads"));
        AddSpecialFolder(quickAccess, "Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddSpecialFolder(quickAccess, "Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        AddSpecialFolder(quickAccess, "Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        AddSpecialFolder(quickAccess, "Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        _quickAccess = quickAccess;
        // Pins are appended after the special folders, and then the saved order is applied to the
        // whole section, so a saved order can place pins among special folders.
        AddSavedPins(quickAccess);
        ApplySavedQuickAccessOrder(quickAccess);
        Roots.Add(quickAccess);

        NavigationNode thisPc = new("This PC", "This PC", true) { IsExpanded = true };
        Roots.Add(thisPc);

        List<NavigationNode> drives;
        try
        {
            // Drives are enumerated on the thread pool because the query can block; any failure
            // leaves This PC empty, and the nodes are attached only after the await.
            drives = await Task.Run(GetDrives);
        }
        catch
        {
            drives = new List<NavigationNode>();
        }
        foreach (NavigationNode drive in drives)
        {
            drive.Parent = thisPc;
            thisPc.Children.Add(drive);
        }
    }

    /// <summary>
    /// Membership means being a direct child of the section, so folders expanded beneath a Quick
    /// access entry are not members.
    /// </summary>
    public bool IsQuickAccess(NavigationNode node) => _quickAccess != null && node.Parent == _quickAccess;

    public bool ToggleQuickAccessOrderPinned()
    {
        IsQuickAccessOrderPinned = !IsQuickAccessOrderPinned;
        if (_quickAccess != null)
        {
            _quickAccess.IsQuickAccessOrderPinned = IsQuickAccessOrderPinned;
        }
        SaveQuickAccessOrderPinned();
        return IsQuickAccessOrderPinned;
    }

    public NavigationNode FindQuickAccessNode(string path)
    {
        if (_quickAccess == null || string.IsNullOrEmpty(path))
        {
            return null;
        }
        return _quickAccess.Children.FirstOrDefault(child =>
        {
            string childPath = child.FullPath;
            return childPath != null && PathEquals(childPath, path);
        });
    }

    public bool IsPinned(NavigationNode node)
    {
        string path = node.FullPath;
        return path != null && _pinnedPaths.Exists(pinned => PathEquals(pinned, path));
    }

    public QuickAccessPinOutcome PinQuickAccess(string path, int index = -1)
    {
        // Missing covers a section that is not loaded yet, an empty path and a folder that does
        // not exist.
        if (_quickAccess == null || string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return QuickAccessPinOutcome.Missing;
        }
        // Trimming makes "D:\Work\" and "D:\Work" store the same value; a root such as "C:\" keeps
        // its separator.
        string normalized = Path.TrimEndingDirectorySeparator(path);
        // The duplicate check covers every child, special folders included, so pinning the Desktop
        // folder returns AlreadyPinned.
        if (_quickAccess.Children.Any(child => child.FullPath is { } childPath && PathEquals(childPath, normalized)))
        {
            return QuickAccessPinOutcome.AlreadyPinned;
        }

        NavigationNode node = CreatePinnedNode(normalized);
        node.Parent = _quickAccess;
        // An index outside 0..Count, including the default -1, appends; with 7 children, index 9
        // inserts at 7.
        int insertIndex = index < 0 || index > _quickAccess.Children.Count ? _quickAccess.Children.Count : index;
        _quickAccess.Children.Insert(insertIndex, node);
        // The section is expanded so the new pin is visible, and then both the pin list and the
        // full section order are saved.
        _quickAccess.IsExpanded = true;
        _pinnedPaths.Add(normalized);
        SavePinnedPaths();
        SaveQuickAccessOrder();
        return QuickAccessPinOutcome.Pinned;
    }

    public bool UnpinQuickAccess(NavigationNode node)
    {
        // IsPinned requires the path to be in the pin list, so special folders are refused here.
        if (_quickAccess == null || node.FullPath is not { } path || !IsPinned(node))
        {
            return false;
        }
        int index = _pinnedPaths.FindIndex(pinned => PathEquals(pinned, path));
        if (index < 0)
        {
            return false;
        }
        _pinnedPaths.RemoveAt(index);
        _quickAccess.Children.Remove(node);
        SavePinnedPaths();
        SaveQuickAccessOrder();
        return true;
    }

    private void AddSavedPins(NavigationNode section)
    {
        foreach (string saved in LoadPinnedPaths())
        {
            // Saved entries are trimmed and checked again. Blank entries, folders that no longer
            // exist and paths already shown are skipped, and because they never enter _pinnedPaths
            // they are dropped the next time the pins are saved.
            string path = Path.TrimEndingDirectorySeparator(saved ?? string.Empty);
            if (path.Length == 0 || !Directory.Exists(path))
            {
                continue;
            }
            if (section.Children.Any(child => child.FullPath is { } childPath && PathEquals(childPath, path)))
            {
                continue;
            }
            NavigationNode node = CreatePinnedNode(path);
            node.Parent = section;
            section.Children.Add(node);
            _pinnedPaths.Add(path);
        }
    }

    private static NavigationNode CreatePinnedNode(string path)
    {
        // A drive root such as "E:\" has no file name, so the drive's display name is used, or the
        // raw path if DriveInfo cannot be built.
        string name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(name))
        {
            try
            {
                name = DriveInfoFormatter.GetDisplayName(new DriveInfo(path));
            }
            catch
            {
                name = path;
            }
        }
        NavigationNode node = new(name, path);
        node.EnsurePlaceholder();
        return node;
    }

    private static string[] LoadPinnedPaths()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH);
            // The value is read as a multi-string, or, if it is a plain string, split on '|'; a
            // missing key or value, or any error, gives an empty array.
            return key?.GetValue(QuickAccessPinsValue) is string[] values
                ? values
                : key?.GetValue(QuickAccessPinsValue) is string pinned && pinned.Length > 0
                    ? pinned.Split('|')
                    : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private void SavePinnedPaths()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.REGISTRY_PATH);
            if (key == null)
            {
                return;
            }
            if (_pinnedPaths.Count == 0)
            {
                // An empty list deletes the value instead of writing an empty multi-string;
                // passing false makes a missing value no error.
                key.DeleteValue(QuickAccessPinsValue, false);
            }
            else
            {
                key.SetValue(QuickAccessPinsValue, _pinnedPaths.ToArray(), RegistryValueKind.MultiString);
            }
        }
        catch
        {
        }
    }

    public bool CanMoveQuickAccess(NavigationNode node, int delta)
    {
        if (_quickAccess == null || node.Parent != _quickAccess)
        {
            return false;
        }
        int index = _quickAccess.Children.IndexOf(node);
        int newIndex = index + delta;
        // Both positions must lie within the section; with 5 children, index 4 plus delta +1 gives
        // 5, which is rejected.
        return index >= 0 && newIndex >= 0 && newIndex < _quickAccess.Children.Count;
    }

    public bool MoveQuickAccess(NavigationNode node, int delta)
    {
        // Moves are refused while the order is locked; CanMoveQuickAccess also guarantees that
        // _quickAccess is set.
        if (IsQuickAccessOrderPinned || !CanMoveQuickAccess(node, delta))
        {
            return false;
        }
        int index = _quickAccess!.Children.IndexOf(node);
        _quickAccess.Children.Move(index, index + delta);
        SaveQuickAccessOrder();
        return true;
    }

    /// <summary>Insert <paramref name="node"/> immediately before or after <paramref name="target"/>.</summary>
    public bool MoveQuickAccessTo(NavigationNode node, NavigationNode target, bool insertAfter)
    {
        if (IsQuickAccessOrderPinned ||
            _quickAccess == null ||
            ReferenceEquals(node, target) ||
            !ReferenceEquals(node.Parent, _quickAccess) ||
            !ReferenceEquals(target.Parent, _quickAccess))
        {
            return false;
        }
        int from = _quickAccess.Children.IndexOf(node);
        int to = _quickAccess.Children.IndexOf(target);
        if (from < 0 || to < 0)
        {
            return false;
        }
        // The target slot is set just after target when requested, then lowered by one when the
        // node comes from above, because removing it shifts later items up. With A,B,C,D, moving A
        // after C gives 3 and then 2, so the result is B,C,A,D. Moving B before C gives 2 and then
        // 1, which equals from, so nothing moves.
        if (insertAfter)
        {
            to++;
        }
        if (from < to)
        {
            to--;
        }
        if (from == to)
        {
            return false;
        }
        _quickAccess.Children.Move(from, to);
        SaveQuickAccessOrder();
        return true;
    }

    private void ApplySavedQuickAccessOrder(NavigationNode section)
    {
        string[] saved = LoadQuickAccessOrder();
        if (saved.Length == 0)
        {
            return;
        }

        // Children are ordered by the index of their first matching saved entry, and unmatched
        // ones get int.MaxValue; OrderBy is stable, so unmatched children stay last in their
        // existing order.
        List<NavigationNode> ordered = section.Children
            .OrderBy(child =>
            {
                int index = Array.FindIndex(saved, entry => MatchesQuickAccessEntry(child, entry));
                return index >= 0 ? index : int.MaxValue;
            })
            .ToList();
        // Each node is moved into slot i in turn, so the collection is rearranged in place and
        // bound views receive Move notifications instead of a reset.
        for (int i = 0; i < ordered.Count; i++)
        {
            int current = section.Children.IndexOf(ordered[i]);
            if (current != i)
            {
                section.Children.Move(current, i);
            }
        }
    }

    private static bool MatchesQuickAccessEntry(NavigationNode node, string entry)
    {
        if (string.IsNullOrEmpty(entry))
        {
            return false;
        }

        // An entry matches by path, ignoring case and a trailing separator, or else by display
        // name, ignoring case.
        string path = node.FullPath;
        if (path != null && PathEquals(path, entry))
        {
            return true;
        }
        return string.Equals(node.DisplayName, entry, StringComparison.OrdinalIgnoreCase);
    }

    private static string[] LoadQuickAccessOrder()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH);
            return key?.GetValue(QuickAccessOrderValue) is string[] values
                ? values
                : key?.GetValue(QuickAccessOrderValue) is string joined && joined.Length > 0
                    ? joined.Split('|')
                    : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static bool LoadQuickAccessOrderPinned()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH);
            // Only a DWORD other than zero counts as locked; a missing value, another type or a
            // read error gives false.
            return key?.GetValue(QuickAccessOrderPinnedValue) is int value && value != 0;
        }
        catch
        {
            return false;
        }
    }

    private void SaveQuickAccessOrderPinned()
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.REGISTRY_PATH);
            key?.SetValue(QuickAccessOrderPinnedValue, IsQuickAccessOrderPinned ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }

    private void SaveQuickAccessOrder()
    {
        if (_quickAccess == null)
        {
            return;
        }
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.REGISTRY_PATH);
            if (key == null)
            {
                return;
            }
            // The order records every section child's path, special folders included, and skips
            // children without a path.
            string[] paths = _quickAccess.Children
                .Select(child => child.FullPath)
                .Where(path => !string.IsNullOrEmpty(path))
                .ToArray();
            if (paths.Length == 0)
            {
                key.DeleteValue(QuickAccessOrderValue, false);
            }
            else
            {
                key.SetValue(QuickAccessOrderValue, paths, RegistryValueKind.MultiString);
            }
        }
        catch
        {
        }
    }

    public async Task LoadChildrenAsync(NavigationNode node)
    {
        // The flag is set before the await, so a repeated expand does not load twice; a folder
        // that fails to enumerate stays empty with no retry.
        if (node.IsSection || node.IsPlaceholder || node.ChildrenLoaded || string.IsNullOrEmpty(node.FullPath))
        {
            return;
        }
        node.ChildrenLoaded = true;

        List<string> directories;
        try
        {
            string folder = node.FullPath;
            // Subfolders are listed on the thread pool and sorted by name with a culture-aware,
            // case-insensitive comparison; any error, such as denied access, gives an empty list.
            directories = await Task.Run(() => Directory
                .EnumerateDirectories(folder)
                .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                .ToList());
        }
        catch
        {
            directories = new List<string>();
        }

        // Removing from the end backwards keeps the indexes still to be visited from shifting.
        for (int i = node.Children.Count - 1; i >= 0; i--)
        {
            if (node.Children[i].IsPlaceholder)
            {
                node.Children.RemoveAt(i);
            }
        }
        foreach (string path in directories)
        {
            if (!ShouldShowPath(path))
            {
                continue;
            }
            NavigationNode child = new(Path.GetFileName(path), path) { Parent = node };
            child.EnsurePlaceholder();
            node.Children.Add(child);
        }
    }

    internal static bool ShouldShowPath(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            bool isSystem = attributes.HasFlag(FileAttributes.System);
            bool isHidden = attributes.HasFlag(FileAttributes.Hidden);
            // System items are dropped unless protected OS files are shown. Hidden items are kept
            // when hidden items are on, or when they are also system items and system files are
            // shown, so a hidden system folder stays visible in that case even with hidden items
            // off.
            bool showSystemFiles = !ExplorerOptions.Instance.HideProtectedOperatingSystemFiles;
            if (isSystem && !showSystemFiles)
            {
                return false;
            }
            if (isHidden && !ExplorerOptions.Instance.ShowHiddenItems && !(showSystemFiles && isSystem))
            {
                return false;
            }
        }
        catch
        {
            // Keep entries that cannot be inspected.
        }
        return true;
    }

    public void SelectPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // This PC is matched to its section node directly, because FindByPath skips sections.
        if (FileBrowserViewModel.IsThisPcPath(path))
        {
            NavigationNode thisPcSection = Roots.FirstOrDefault(node => node.IsSection && FileBrowserViewModel.IsThisPcPath(node.FullPath));
            if (thisPcSection == null || thisPcSection.IsSelected)
            {
                return;
            }
            ClearSelection(Roots);
            thisPcSection.IsSelected = true;
            return;
        }
        // FindByPath searches only nodes already in the tree, so a folder under an unloaded parent
        // is not found and the selection is simply cleared.
        NavigationNode node = FindByPath(Roots, path);
        if (node == null)
        {
            ClearSelection(Roots);
            return;
        }
        if (node.IsSelected)
        {
            return;
        }
        ClearSelection(Roots);
        for (NavigationNode ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            ancestor.IsExpanded = true;
        }
        node.IsSelected = true;
    }

    private static void AddSpecialFolder(NavigationNode parent, string name, string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            return;
        }
        NavigationNode node = new(name, path) { Parent = parent };
        node.EnsurePlaceholder();
        parent.Children.Add(node);
    }

    private static List<NavigationNode> GetDrives()
    {
        List<NavigationNode> nodes = new();
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            return nodes;
        }
        foreach (DriveInfo drive in drives)
        {
            try
            {
                // A drive whose details throw is left out, and the other drives are still listed.
                NavigationNode node = new(DriveInfoFormatter.GetDisplayName(drive), drive.RootDirectory.FullName, false, true)
                {
                    FreeSpaceText = DriveInfoFormatter.GetFreeSpaceText(drive),
                    UsedPercent = DriveInfoFormatter.GetUsedPercent(drive)
                };
                node.EnsurePlaceholder();
                nodes.Add(node);
            }
            catch
            {
            }
        }
        return nodes;
    }

    private static NavigationNode FindByPath(IEnumerable<NavigationNode> nodes, string path)
    {
        foreach (NavigationNode node in nodes)
        {
            // The search is depth-first and returns the first hit, so a folder that appears under
            // both Quick access and a drive resolves to the Quick access node, which comes first
            // in Roots.
            if (!node.IsPlaceholder && !node.IsSection && !string.IsNullOrEmpty(node.FullPath) && PathEquals(node.FullPath!, path))
            {
                return node;
            }
            NavigationNode match = FindByPath(node.Children, path);
            if (match != null)
            {
                return match;
            }
        }
        return null;
    }

    private static void ClearSelection(IEnumerable<NavigationNode> nodes)
    {
        foreach (NavigationNode node in nodes)
        {
            if (node.IsSelected)
            {
                node.IsSelected = false;
            }
            ClearSelection(node.Children);
        }
    }

    /// <summary>
    /// Paths compare ordinally ignoring case after a trailing separator is trimmed from each, so
    /// "C:\Data\" equals "c:\data".
    /// </summary>
    internal static bool PathEquals(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), StringComparison.OrdinalIgnoreCase);
}
