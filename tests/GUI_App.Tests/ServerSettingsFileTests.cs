/*
 * Writes settings to the path given by GetPath, reads them back, and then holds the file open with
 * FileShare.None, so Read must throw an IOException rather than return defaults.
 */
using Xunit;

namespace GUI_App.Tests;

public class ServerSettingsFileTests
{
    [Fact]
    public void Written_settings_read_back_and_an_unreadable_file_is_not_taken_for_defaults()
    {
        using var temp = new TempFolder();
        var path = ServerSettingsFile.GetPath(temp.Path, "42");
        ServerSettingsFile.Write(path, new ServerSettingsFile.Values { Prefix = "??", WarfaceMissions = "[]" });

        var values = ServerSettingsFile.Read(path);
        Assert.Equal("??", values.Prefix);
        Assert.Equal("[]", values.WarfaceMissions);

        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => ServerSettingsFile.Read(path));
        }
    }
}
