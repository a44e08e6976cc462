using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GUI_App.Core.Models;
using GUI_App.Core.Util;

namespace GUI_App.UI;

/// <summary>One tab's folder listing: navigation, history, sort, search and view mode.</summary>
public sealed class FileBrowserViewModel : INotifyPropertyChanged
{
    private const string ThisPc = "This PC";

    private readonly Stack<string> _back = new();
    private readonly Stack<string> _forward = new();
    private List<FileSystemItem> _allItems = new();
    private CancellationTokenSource? _loading;
    private string _currentPath = string.Empty;
    private string _tabTitle = string.Empty;
    private string _searchText = string.Empty;
    private string _selectionText = string.Empty;
    private string _sortColumn = "Name";
    private bool _sortDescending;
    private ViewMode _viewMode = AppSettings.DefaultViewMode;

    public FileBrowserViewModel()
    {
        ExplorerOptions.Instance.PropertyChanged += ExplorerOptions_PropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when a tab locked to its path is asked to leave it.</summary>
    public event EventHandler? NavigationBlocked;

    public static bool IsThisPcPath(string? path) => string.Equals(path, ThisPc, StringComparison.OrdinalIgnoreCase);

    public ObservableCollection<FileSystemItem> Items { get; private set; } = new();
    public ObservableCollection<BreadcrumbSegment> Breadcrumbs { get; } = new();

    /// <summary>The folder shown, "This PC" for the drives, empty before the first load.</summary>
    public string CurrentPath
    {
        get => _currentPath;
        private set => SetField(ref _currentPath, value);
    }

    public bool IsThisPc => IsThisPcPath(CurrentPath);
    public bool CanCreateFolder => !IsThisPc && CurrentPath.Length > 0;

    public string TabTitle
    {
        get => _tabTitle;
        private set => SetField(ref _tabTitle, value);
    }

    /// <summary>Status text: the selection count, or why a folder could not be read.</summary>
    public string SelectionText
    {
        get => _selectionText;
        set => SetField(ref _selectionText, value);
    }

    /// <summary>Shows only the items of the current folder whose name contains this text.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetField(ref _searchText, value ?? string.Empty))
                ShowItems();
        }
    }

    /// <summary>The layout of the list; setting it records it for the current folder.</summary>
    public ViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            if (SetField(ref _viewMode, value))
                AppSettings.SetFolderViewMode(CurrentPath, value);
        }
    }

    /// <summary>The path a pinned tab may not leave; empty when the tab is free.</summary>
    public string LockedPath { get; set; } = string.Empty;

    public bool IsNavigationLocked => !string.IsNullOrEmpty(LockedPath);

    /// <summary>Opens the user's home folder, or This PC when it is missing.</summary>
    public Task InitializeAsync()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return NavigateAsync(Directory.Exists(home) ? home : ThisPc);
    }

    public Task NavigateAsync(string path) => GoAsync(path.Trim(), 0);

    public Task NavigateToThisPcAsync() => GoAsync(ThisPc, 0);

    public Task GoBackAsync() => _back.Count > 0 ? GoAsync(_back.Peek(), -1) : Task.CompletedTask;

    public Task GoForwardAsync() => _forward.Count > 0 ? GoAsync(_forward.Peek(), 1) : Task.CompletedTask;

    /// <summary>Goes to the parent folder; from a drive's root to This PC.</summary>
    public Task GoUpAsync()
    {
        if (IsThisPc || CurrentPath.Length == 0)
            return Task.CompletedTask;

        return GoAsync(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(CurrentPath)) ?? ThisPc, 0);
    }

    public async Task ReloadAsync()
    {
        if (CurrentPath.Length > 0)
            await LoadAsync(CurrentPath);
    }

    /// <summary>Sorts by Name, Modified, Type or Size, folders first; the same column again reverses the order.</summary>
    public void ToggleSort(string column)
    {
        _sortDescending = column == _sortColumn && !_sortDescending;
        _sortColumn = column;
        ShowItems();
    }

    public void CopySortFrom(FileBrowserViewModel other)
    {
        _sortColumn = other._sortColumn;
        _sortDescending = other._sortDescending;
        ShowItems();
    }

    public void CopyViewModeFrom(FileBrowserViewModel other) => SetField(ref _viewMode, other.ViewMode, nameof(ViewMode));

    /// <summary>Stops pending loads and option updates of a closed tab.</summary>
    public void Detach()
    {
        _loading?.Cancel();
        ExplorerOptions.Instance.PropertyChanged -= ExplorerOptions_PropertyChanged;
    }

    /// <summary>Loads a folder and moves in the history: 0 a new entry, -1 back, 1 forward.</summary>
    private async Task GoAsync(string path, int step)
    {
        if (IsThisPcPath(path))
            path = ThisPc;

        if (IsNavigationLocked && !NavigationViewModel.PathEquals(path, LockedPath))
        {
            NavigationBlocked?.Invoke(this, EventArgs.Empty);
            return;
        }

        string previous = CurrentPath;
        Task<bool> load = LoadAsync(path);
        var loading = _loading!;
        if (!await load)
        {
            // A back or forward entry that can't be read leaves the history; a cancelled load keeps it.
            if (step != 0 && !loading.IsCancellationRequested)
                (step < 0 ? _back : _forward).Pop();
            return;
        }

        if (previous.Length == 0 || NavigationViewModel.PathEquals(previous, path))
            return;

        if (step < 0)
        {
            _back.Pop();
            _forward.Push(previous);
        }
        else if (step > 0)
        {
            _forward.Pop();
            _back.Push(previous);
        }
        else
        {
            _back.Push(previous);
            _forward.Clear();
        }
    }

    /// <summary>Reads the folder off the UI thread and shows it; a failure leaves the tab as it was.</summary>
    private async Task<bool> LoadAsync(string path)
    {
        _loading?.Cancel();
        var loading = _loading = new CancellationTokenSource();
        List<FileSystemItem> items;
        try
        {
            items = await Task.Run(() => ReadItems(path, loading.Token), loading.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (!loading.IsCancellationRequested)
                SelectionText = ex.Message;
            return false;
        }

        if (loading.IsCancellationRequested)
            return false;

        _allItems = items;
        SetField(ref _viewMode, AppSettings.FindFolderViewMode(path) ?? AppSettings.DefaultViewMode, nameof(ViewMode));
        ShowItems();
        SelectionText = string.Empty;
        Breadcrumbs.Clear();
        var folders = new List<string>();
        for (string? folder = IsThisPcPath(path) ? null : Path.TrimEndingDirectorySeparator(path); folder != null; folder = Path.GetDirectoryName(folder))
            folders.Insert(0, folder);
        folders.Insert(0, ThisPc);
        for (int i = 0; i < folders.Count; i++)
            Breadcrumbs.Add(new BreadcrumbSegment(TitleOf(folders[i]), folders[i], i == folders.Count - 1));
        TabTitle = TitleOf(path);
        if (SetField(ref _currentPath, path, nameof(CurrentPath)))
        {
            OnPropertyChanged(nameof(IsThisPc));
            OnPropertyChanged(nameof(CanCreateFolder));
        }
        return true;
    }

    private static List<FileSystemItem> ReadItems(string path, CancellationToken cancellation)
    {
        if (IsThisPcPath(path))
            return DriveInfo.GetDrives().Select(drive => new FileSystemItem(drive)).ToList();

        var items = new List<FileSystemItem>();
        foreach (FileSystemInfo info in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            cancellation.ThrowIfCancellationRequested();
            if (NavigationViewModel.ShouldShowPath(info.FullName))
                items.Add(new FileSystemItem(info));
        }
        return items;
    }

    private static string TitleOf(string path)
    {
        if (IsThisPcPath(path))
            return ThisPc;

        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (name.Length > 0)
            return name;

        try
        {
            return DriveInfoFormatter.GetDisplayName(new DriveInfo(path));
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>Fills Items from the folder's items: filtered by the search, folders first, then by the sort column.</summary>
    private void ShowItems()
    {
        IEnumerable<FileSystemItem> visible = _searchText.Length == 0
            ? _allItems
            : _allItems.Where(item => item.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
        IOrderedEnumerable<FileSystemItem> folderFirst = visible.OrderBy(item => item.IsDirectory ? 0 : 1);
        IOrderedEnumerable<FileSystemItem> sorted = _sortColumn switch
        {
            "Modified" => ThenBy(folderFirst, item => item.Modified, null),
            "Type" => ThenBy(folderFirst, item => item.TypeText, StringComparer.CurrentCultureIgnoreCase),
            "Size" => ThenBy(folderFirst, item => item.Size, null),
            _ => ThenBy(folderFirst, item => item.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        Items = new ObservableCollection<FileSystemItem>(sorted.ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase));
        OnPropertyChanged(nameof(Items));
    }

    private IOrderedEnumerable<FileSystemItem> ThenBy<TKey>(
        IOrderedEnumerable<FileSystemItem> items, Func<FileSystemItem, TKey> key, IComparer<TKey>? comparer)
        => _sortDescending ? items.ThenByDescending(key, comparer) : items.ThenBy(key, comparer);

    private void ExplorerOptions_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ExplorerOptions.ShowHiddenItems)
            or nameof(ExplorerOptions.HideProtectedOperatingSystemFiles)
            or nameof(ExplorerOptions.ShowFileExtensions))
        {
            _ = ReloadAsync();
        }
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
