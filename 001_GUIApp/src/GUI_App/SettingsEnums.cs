namespace GUI_App;

/// <summary>Where a new tab opens.</summary>
public enum NewTabStartLocation
{
    CurrentFolder,
    ThisPc,
    Documents,
    SpecificFolder
}

/// <summary>What the first window shows at start-up.</summary>
public enum StartupLocation
{
    Home,
    LastSession,
    ThisPc,
    Desktop,
    Documents,
    Downloads,
    Pictures,
    Music,
    Videos,
    SpecificFolder
}

/// <summary>How an item is renamed: in the list, or in the rename dialog.</summary>
public enum RenameStyle
{
    Inline,
    Dialog
}

/// <summary>Start-up state handed from the App to the first MainWindow.</summary>
public static class AppStartupState
{
    public static bool StartHiddenToTray { get; set; }
}
