using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GUI_App.UI;

/// <summary>One tab of the window: its folder listing and whether it is pinned.</summary>
public sealed class FileTab : INotifyPropertyChanged
{
    private bool _isPinned;

    public FileTab(FileBrowserViewModel viewModel)
    {
        ViewModel = viewModel;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public FileBrowserViewModel ViewModel { get; }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned == value) return;
            _isPinned = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanClose));
        }
    }

    /// <summary>A pinned tab cannot be closed.</summary>
    public bool CanClose => !IsPinned;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
