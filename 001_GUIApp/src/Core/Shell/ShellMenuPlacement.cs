namespace GUI_App.Core.Shell;

/// <summary>Where an app row goes in the shell context menu.</summary>
public enum ShellMenuPlacement
{
    Top,
    AfterOpen,
    Bottom,
    Append
}
