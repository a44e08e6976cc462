/*
 * Represents one entry of the navigation tree, which may be a section, a drive, a folder or a
 * placeholder, and raises PropertyChanged for expansion, selection and the order-lock flag so a
 * bound tree view follows them. Folders start with one placeholder child so they can show an
 * expander before their real children exist. NavigationViewModel.LoadChildrenAsync later sets
 * ChildrenLoaded, removes the placeholder and adds the real subfolders.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace GUI_App.UI;

public sealed class NavigationNode : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isQuickAccessOrderPinned;

    public string FreeSpaceText { get; set; } = string.Empty;

    public ObservableCollection<NavigationNode> Children { get; } = new();

    public NavigationNode(string displayName, string fullPath, bool isSection = false, bool isDrive = false, bool isPlaceholder = false)
    {
        DisplayName = displayName;
        FullPath = fullPath;
        IconPath = fullPath;
        IsSection = isSection;
        IsDrive = isDrive;
        IsPlaceholder = isPlaceholder;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string DisplayName { get; }
    public string FullPath { get; }
    public string IconPath { get; set; }
    public bool IsSection { get; }
    public bool IsDrive { get; }
    public bool IsPlaceholder { get; }
    /// <summary>
    /// A section with a null path counts as Quick access; the This PC section carries the path
    /// "This PC" and so does not.
    /// </summary>
    public bool IsQuickAccessSection => IsSection && FullPath == null;
    public bool IsQuickAccessOrderPinned
    {
        get => _isQuickAccessOrderPinned;
        set
        {
            // Returning on an unchanged value keeps PropertyChanged from firing when nothing
            // changed; the other setters follow the same rule.
            if (_isQuickAccessOrderPinned == value)
            {
                return;
            }
            _isQuickAccessOrderPinned = value;
            OnPropertyChanged();
        }
    }
    public double UsedPercent { get; set; }
    public NavigationNode Parent { get; internal set; }
    internal bool ChildrenLoaded { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    internal void EnsurePlaceholder()
    {
        // Sections, placeholders and already loaded nodes get no placeholder, and a node that
        // already has any child gets none either, so repeated calls add at most one.
        if (IsSection || IsPlaceholder || ChildrenLoaded)
        {
            return;
        }
        if (Children.Count == 0)
        {
            Children.Add(new NavigationNode(string.Empty, null, false, false, true) { Parent = this });
        }
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public override string ToString() => DisplayName;
}
