using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;

namespace GUI_App.Core.FileOperations;

/// <summary>
/// The Windows clipboard's file-drop list with Explorer's "Preferred DropEffect" copy/move flag.
/// </summary>
public static class FileClipboard
{
    private const string DropEffectFormat = "Preferred DropEffect";

    public static bool ContainsFiles()
    {
        try
        {
            return Clipboard.ContainsFileDropList();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the clipboard holds files that were copied, not cut.</summary>
    public static bool ContainsCopiedFiles()
        => TryGetFiles(out var files, out bool isCut) && files.Count > 0 && !isCut;

    /// <summary>Puts the paths on the clipboard as copied or cut; false when the clipboard is busy.</summary>
    public static bool SetFiles(IEnumerable<string> paths, bool cut)
    {
        var list = new StringCollection();
        list.AddRange(paths.ToArray());

        var data = new DataObject();
        data.SetFileDropList(list);
        var effect = cut ? DragDropEffects.Move : DragDropEffects.Copy;
        data.SetData(DropEffectFormat, new MemoryStream(BitConverter.GetBytes((int)effect)));

        try
        {
            Clipboard.SetDataObject(data, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads the clipboard's files and whether they were cut.</summary>
    public static bool TryGetFiles(out List<string> files, out bool isCut)
    {
        files = new List<string>();
        isCut = false;
        try
        {
            var data = Clipboard.GetDataObject();
            if (data?.GetData(DataFormats.FileDrop) is not string[] dropped)
                return false;

            files.AddRange(dropped);
            if (data.GetData(DropEffectFormat) is MemoryStream stream)
            {
                var bytes = new byte[4];
                if (stream.Read(bytes, 0, 4) == 4)
                    isCut = ((DragDropEffects)BitConverter.ToInt32(bytes, 0) & DragDropEffects.Move) != 0;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
