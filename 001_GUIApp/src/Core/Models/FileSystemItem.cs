using System;
using System.IO;
using GUI_App.Core.Util;
using GUI_App.UI;

namespace GUI_App.Core.Models;

/// <summary>One file, folder or drive shown in the file list.</summary>
public sealed class FileSystemItem
{
    private static readonly string[] PathIconExtensions = [".exe", ".lnk", ".ico", ".url", ".cur", ".ani"];

    internal FileSystemItem(FileSystemInfo info)
    {
        FullPath = info.FullName;
        Name = info.Name;
        IsDirectory = info is DirectoryInfo;
        Modified = info.LastWriteTime;
        string extension = IsDirectory ? string.Empty : info.Extension.ToLowerInvariant();
        IconKey = IsDirectory ? "folder" : extension;
        UsePathIcon = Array.IndexOf(PathIconExtensions, extension) >= 0;
        Size = info is FileInfo file ? file.Length : 0;
        TypeText = IsDirectory ? "File folder" : extension.Length > 1 ? $"{extension[1..].ToUpperInvariant()} File" : "File";
        SizeText = IsDirectory ? string.Empty : SizeFormatter.Format(Size);
    }

    internal FileSystemItem(DriveInfo drive)
    {
        FullPath = drive.RootDirectory.FullName;
        Name = DriveInfoFormatter.GetDisplayName(drive);
        IsDirectory = true;
        IsDrive = true;
        IconKey = "drive";
        TypeText = DriveInfoFormatter.GetTypeText(drive);
        SizeText = DriveInfoFormatter.GetFreeSpaceText(drive);
    }

    public string FullPath { get; }

    /// <summary>The real file name; for a drive its label and letter.</summary>
    public string Name { get; }

    public bool IsDirectory { get; }
    public bool IsDrive { get; }

    /// <summary>Extension-like key under which the icon cache keeps the icon.</summary>
    public string IconKey { get; }

    /// <summary>True for files whose icon depends on the file itself (programs, shortcuts, icons).</summary>
    public bool UsePathIcon { get; }

    public DateTime Modified { get; }
    internal long Size { get; }

    /// <summary>The name as shown: a file's extension only when the option says so.</summary>
    public string DisplayName
    {
        get
        {
            string extension = Path.GetExtension(Name);
            return IsDirectory || ExplorerOptions.Instance.ShowFileExtensions || extension.Length == 0 || extension.Length >= Name.Length
                ? Name
                : Name[..^extension.Length];
        }
    }

    public string ModifiedText => IsDrive ? string.Empty : Modified.ToString("g");
    public string TypeText { get; }
    public string SizeText { get; }
}
