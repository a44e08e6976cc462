namespace GUI_App.UI;

/// <summary>The eight file-list layouts; the order is Ctrl+Shift+1..8.</summary>
public enum ViewMode
{
    ExtraLargeIcons,
    LargeIcons,
    MediumIcons,
    SmallIcons,
    List,
    Details,
    Tiles,
    Content
}

/// <summary>What pinning a folder to Quick access did.</summary>
public enum QuickAccessPinOutcome
{
    Pinned,
    AlreadyPinned,
    Missing
}
