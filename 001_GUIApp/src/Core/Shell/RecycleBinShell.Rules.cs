using System;

namespace GUI_App.Core.Shell;

public static partial class RecycleBinShell
{
    private const string RecycleBinClsid = "::{645FF040-5081-101B-9F08-00AA002F954E}";

    /// <summary>True for the Recycle Bin's shell name and for the $Recycle.Bin folder of a drive and what it holds.</summary>
    public static bool IsRecycleBinPath(string path)
    {
        if (path.Contains(RecycleBinClsid, StringComparison.OrdinalIgnoreCase))
            return true;

        var parts = path.Split('\\', '/');
        return parts.Length > 1
            && parts[0].Length == 2 && parts[0][1] == ':'
            && parts[1].Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase);
    }
}
