/*
 * xUnit tests that run CopyEngine.Run and GetConflictInfo on real files under a TempFolder and
 * then check the disk. They cover copy versus move, conflicts inside merged folders, each
 * resolution for file and folder clashes, skipped empty folders, pasting a folder into or beside
 * itself, and cancelling a move part-way.
 */
using GUI_App.Core.FileOperations;
using Xunit;

namespace GUI_App.Tests;

public class CopyEngineTests
{
    /// <summary>
    /// Passes null for progress and fresh CopyOptions when none are given.
    /// </summary>
    static void Paste(string[] sources, string destination, bool isCut, CopyOptions? options = null, CancellationToken token = default)
        => CopyEngine.Run(sources, destination, isCut, options ?? new CopyOptions(), null, token);

    [Fact]
    public void A_copy_lands_in_the_folder_and_a_cut_moves()
    {
        using var temp = new TempFolder();
        var file = temp.File("src/a.txt", "a");
        var folder = temp.Folder("src/docs");
        temp.File("src/docs/sub/b.txt", "b");
        var destination = temp.Folder("dst");

        Paste([file, folder], destination, isCut: false);
        Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "docs/sub/b.txt")));
        // A copy leaves both sources in place, and the folder keeps its nested layout
        // docs/sub/b.txt.
        Assert.True(File.Exists(file) && Directory.Exists(folder));

        var moved = temp.Folder("moved");
        Paste([file, folder], moved, isCut: true);
        Assert.Equal("b", File.ReadAllText(Path.Combine(moved, "docs/sub/b.txt")));
        // The move sends the same items to a second folder and empties the sources.
        Assert.False(File.Exists(file) || Directory.Exists(folder));
    }

    [Fact]
    public void Conflicts_are_the_existing_files_inside_merged_folders()
    {
        using var temp = new TempFolder();
        var source = temp.File("src/docs/same.txt");
        temp.File("src/docs/new.txt");
        var destination = temp.Folder("dst");
        temp.File("dst/docs/same.txt");

        var conflict = CopyEngine.GetConflictInfo([Path.GetDirectoryName(source)!], destination, false, default);

        // Only same.txt clashes: docs already existing at dst is a merge, not a conflict, and
        // new.txt has no counterpart there.
        Assert.Equal([Path.Combine(destination, "docs", "same.txt")], conflict!.ExistingPaths);
        // With no clash, the result is null rather than an empty info.
        Assert.Null(CopyEngine.GetConflictInfo([temp.File("src/other.txt")], destination, false, default));
    }

    /// <summary>
    /// Columns are the resolution, whether it is a cut, the content expected at docs/a.txt, the
    /// content of the renamed second item (null when there is none), and whether the source and the
    /// existing item are folders.
    /// </summary>
    [Theory]
    [InlineData(ConflictResolution.Replace, false, "new", null)]
    [InlineData(ConflictResolution.Skip, false, "old", null)]
    [InlineData(ConflictResolution.KeepBoth, false, "old", "new")]
    [InlineData(ConflictResolution.Skip, true, "old", null)]
    // A folder and a file of the same name never replace each other.
    [InlineData(ConflictResolution.Skip, true, "old", null, true, false)]
    [InlineData(ConflictResolution.KeepBoth, false, "old", "new", true, false)]
    [InlineData(ConflictResolution.Replace, false, "old", null, false, true)]
    [InlineData(ConflictResolution.KeepBoth, false, "old", "new", false, true)]
    public void Each_resolution_decides_what_happens_to_an_existing_file(
        ConflictResolution? resolution, bool isCut, string kept, string? copy,
        bool sourceIsFolder = false, bool existingIsFolder = false)
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("src/docs");
        // A folder "a.txt" holds its content in inner.txt.
        var source = temp.File(sourceIsFolder ? "src/docs/a.txt/inner.txt" : "src/docs/a.txt", "new");
        temp.File(existingIsFolder ? "dst/docs/a.txt/inner.txt" : "dst/docs/a.txt", "old");
        // Path.Combine is used instead of temp.Folder because dst already exists from the file
        // created in it.
        var destination = Path.Combine(temp.Path, "dst");

        Paste([folder], destination, isCut, new CopyOptions { PreResolvedConflict = resolution });

        Assert.Equal(kept, Content(Path.Combine(destination, "docs/a.txt")));
        // The renamed name follows the existing item's kind: beside a file it is "a (2).txt",
        // beside a folder it is "a.txt (2)".
        var second = Path.Combine(destination, existingIsFolder ? "docs/a.txt (2)" : "docs/a (2).txt");
        Assert.Equal(copy, Content(second));
        // A move leaves in place what it did not move.
        if (isCut)
            Assert.True(File.Exists(source));
    }

    /// <summary>
    /// Reads a file's text, or a same-named folder's inner.txt, so file and folder cases compare
    /// alike; returns null when nothing is there.
    /// </summary>
    static string? Content(string path)
        => File.Exists(path) ? File.ReadAllText(path)
            : Directory.Exists(path) ? File.ReadAllText(Path.Combine(path, "inner.txt")) : null;

    [Fact]
    public void Skipped_empty_folders_are_not_created_nor_taken_from_a_move()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("src/docs");
        temp.Folder("src/docs/empty/deeper");
        temp.File("src/docs/full/a.txt");
        var destination = temp.Folder("dst");

        // full/a.txt moves and its emptied source folder goes, while empty/deeper is neither
        // created at dst nor taken from src.
        Paste([folder], destination, isCut: true, new CopyOptions { SkipEmptyFolders = true });

        Assert.True(File.Exists(Path.Combine(destination, "docs/full/a.txt")));
        Assert.False(Directory.Exists(Path.Combine(destination, "docs/empty")));
        Assert.True(Directory.Exists(Path.Combine(folder, "empty/deeper")));
        Assert.False(Directory.Exists(Path.Combine(folder, "full")));
    }

    [Fact]
    public void A_folder_is_never_pasted_into_itself_and_a_copy_beside_itself_keeps_both()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("docs");
        temp.File("docs/a.txt");
        var inside = temp.Folder("docs/inner");

        // Pasting docs into docs/inner is reported under IntoItself, and the real paste then
        // writes nothing there.
        var conflict = CopyEngine.GetConflictInfo([folder], inside, false, default);
        Assert.Equal([folder], conflict!.IntoItself);
        Paste([folder], inside, isCut: false);
        Assert.Empty(Directory.EnumerateFileSystemEntries(inside));

        // Pasting docs into its own parent is not into itself; with no resolution given, it lands
        // as "docs (2)".
        Paste([folder], temp.Path, isCut: false);
        Assert.True(File.Exists(Path.Combine(temp.Path, "docs (2)/a.txt")));
    }

    [Fact]
    public void A_cancelled_move_keeps_at_the_source_what_it_has_not_moved()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("src/docs");
        temp.File("src/docs/a.txt");
        temp.File("src/docs/b.txt");
        var destination = temp.Folder("dst");
        temp.Folder("dst/docs"); // the folder is there, so the move goes file by file
        using var cancellation = new CancellationTokenSource();
        var stopAfterFirst = new CancelOnSecondFile(cancellation);

        // Cancelling at the first file's report makes Run throw, leaving one file moved and one
        // still at the source.
        Assert.Throws<OperationCanceledException>(() => CopyEngine.Run(
            [folder], destination, true, new CopyOptions(), stopAfterFirst, cancellation.Token));

        Assert.Single(Directory.GetFiles(Path.Combine(destination, "docs")));
        Assert.Single(Directory.GetFiles(folder));
    }

    sealed class CancelOnSecondFile(CancellationTokenSource cancellation) : IProgress<CopyProgress>
    {
        /// <summary>
        /// Cancels on the report where FilesDone is 1, so the engine stops before moving a second
        /// file.
        /// </summary>
        public void Report(CopyProgress value)
        {
            if (value.FilesDone == 1)
                cancellation.Cancel();
        }
    }
}
