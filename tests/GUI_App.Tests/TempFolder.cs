/*
 * Each instance creates a new uniquely named folder under the system temp directory. File and
 * Folder build paths under it and return their full paths, and Dispose deletes the whole tree.
 */
namespace GUI_App.Tests;

/// <summary>A folder of the test's own, deleted with everything in it.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("gui_app_tests_").FullName;

    public string File(string relative, string content = "x")
    {
        string full = System.IO.Path.Combine(Path, relative);
        // Parent folders are created first, so nested paths such as "Sub/inner.txt" work without a
        // prior Folder call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Folder(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        // An IOException, such as one from a file that is still open, is ignored, so cleanup does
        // not fail the test; the folder may then be left behind.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
