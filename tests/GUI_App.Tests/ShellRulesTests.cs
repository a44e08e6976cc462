/*
 * IsRecycleBinPath is true for the $RECYCLE.BIN folder at a drive root and for the shell name
 * form, and false for a bin folder deeper in the tree or for a folder name that only begins with
 * it.
 */
using GUI_App.Core.Shell;
using Xunit;

namespace GUI_App.Tests;

public class ShellRulesTests
{
    [Theory]
    [InlineData(@"d:\$RECYCLE.BIN\S-1-5-21-1004\$RX2K9.txt", true)]
    [InlineData("::{645ff040-5081-101b-9f08-00aa002f954e}", true)]
    [InlineData(@"C:\Users\ann\$Recycle.Bin\notes.txt", false)]
    [InlineData(@"C:\$Recycle.Bin.old\notes.txt", false)]
    public void Recycle_bin_paths_are_the_bin_at_a_drive_root_or_its_shell_name(string path, bool expected)
    {
        Assert.Equal(expected, RecycleBinShell.IsRecycleBinPath(path));
    }
}
