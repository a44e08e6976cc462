namespace GUI_App.Core.FileOperations;

/// <summary>Settings of one copy or move.</summary>
public sealed class CopyOptions
{
    /// <summary>Folders that hold no file at any depth are left out (a move leaves them at the source).</summary>
    public bool SkipEmptyFolders { get; set; }

    /// <summary>What to do with existing items; null skips them.</summary>
    public ConflictResolution? PreResolvedConflict { get; set; }
}
