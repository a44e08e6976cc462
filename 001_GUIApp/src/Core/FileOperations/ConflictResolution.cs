namespace GUI_App.Core.FileOperations;

/// <summary>What a paste does with items that already exist at the destination.</summary>
public enum ConflictResolution
{
    Replace,
    Skip,
    KeepBoth
}
