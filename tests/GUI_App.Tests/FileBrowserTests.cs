/*
 * Each test builds its own folder tree in a TempFolder, drives a FileBrowserViewModel through
 * awaited navigation, sorting, search or option changes, and then checks the listed names, current
 * path, history or view mode. The view model keeps state across calls, so the order of steps
 * inside each test is part of what is checked. Names reduces Items to their names in display
 * order, so a single array comparison checks both which items are listed and their order.
 */
using GUI_App.UI;
using Xunit;

namespace GUI_App.Tests;

public class FileBrowserTests
{
    private static string[] Names(FileBrowserViewModel browser) => browser.Items.Select(item => item.Name).ToArray();

    [Fact]
    public async Task Browses_with_history_up_and_this_pc()
    {
        using var temp = new TempFolder();
        string sub = temp.Folder("Sub");
        temp.File("Sub/inner.txt");
        temp.File("top.txt");
        var browser = new FileBrowserViewModel();

        await browser.NavigateAsync(temp.Path);
        Assert.Equal(["Sub", "top.txt"], Names(browser));
        await browser.NavigateAsync(sub);
        Assert.Equal(["inner.txt"], Names(browser));
        Assert.Equal("Sub", browser.TabTitle);
        Assert.Equal(sub, browser.Breadcrumbs[^1].FullPath);

        await browser.GoBackAsync();
        Assert.Equal(temp.Path, browser.CurrentPath);
        await browser.GoForwardAsync();
        Assert.Equal(sub, browser.CurrentPath);
        await browser.GoUpAsync();
        Assert.Equal(temp.Path, browser.CurrentPath);

        // From a drive root, GoUp leaves the file system for the "This PC" view, which lists only
        // drives and does not allow creating a folder.
        await browser.NavigateAsync(Path.GetPathRoot(temp.Path)!);
        await browser.GoUpAsync();
        Assert.Equal("This PC", browser.CurrentPath);
        Assert.False(browser.CanCreateFolder);
        Assert.NotEmpty(browser.Items);
        Assert.All(browser.Items, item => Assert.True(item.IsDrive));
    }

    [Fact]
    public async Task Sorts_folders_first_and_reverses_on_the_same_column()
    {
        using var temp = new TempFolder();
        temp.Folder("z_dir");
        File.SetLastWriteTime(temp.File("a.log", "aaa"), new DateTime(2015, 1, 1));
        File.SetLastWriteTime(temp.File("b.txt", "b"), new DateTime(2010, 1, 1));
        File.SetLastWriteTime(temp.File("c.dat", "cc"), new DateTime(2020, 1, 1));
        var browser = new FileBrowserViewModel();
        await browser.NavigateAsync(temp.Path);

        // With the default sort, folders come first and files follow by name ascending.
        Assert.Equal(["z_dir", "a.log", "b.txt", "c.dat"], Names(browser));
        browser.ToggleSort("Name");
        // Toggling the column already in use reverses the order of the files, while z_dir stays
        // first.
        Assert.Equal(["z_dir", "c.dat", "b.txt", "a.log"], Names(browser));
        // A new column starts ascending, by content length: b (1 byte), cc (2 bytes), aaa (3
        // bytes).
        browser.ToggleSort("Size");
        Assert.Equal(["z_dir", "b.txt", "c.dat", "a.log"], Names(browser));
        browser.ToggleSort("Size");
        Assert.Equal(["z_dir", "a.log", "c.dat", "b.txt"], Names(browser));
        browser.ToggleSort("Modified");
        // The modified dates set above give the order 2010 (b), 2015 (a), 2020 (c).
        Assert.Equal(["z_dir", "b.txt", "a.log", "c.dat"], Names(browser));
        browser.ToggleSort("Type");
        // By extension ascending, dat comes before log, which comes before txt.
        Assert.Equal(["z_dir", "c.dat", "a.log", "b.txt"], Names(browser));

        var newTab = new FileBrowserViewModel();
        // The sort settings are copied before the first navigation, so the new tab lists the
        // folder in the same Type order.
        newTab.CopySortFrom(browser);
        await newTab.NavigateAsync(temp.Path);
        Assert.Equal(Names(browser), Names(newTab));
    }

    [Fact]
    public async Task Search_filters_the_folder_by_name()
    {
        using var temp = new TempFolder();
        temp.Folder("Reports");
        temp.File("report.txt");
        temp.File("notes.txt");
        var browser = new FileBrowserViewModel();
        await browser.NavigateAsync(temp.Path);

        // "REP" matches both "Reports" and "report.txt" despite the different case, and the folder
        // is still listed first.
        browser.SearchText = "REP";
        Assert.Equal(["Reports", "report.txt"], Names(browser));
        browser.SearchText = string.Empty;
        Assert.Equal(3, browser.Items.Count);
    }

    [Fact]
    public async Task Default_options_hide_hidden_items_and_extensions()
    {
        using var temp = new TempFolder();
        temp.File(".secret");
        temp.Folder(".cache");
        temp.File("plain.txt");
        var browser = new FileBrowserViewModel();
        await browser.NavigateAsync(temp.Path);

        // Under the default options, a file and a folder whose names begin with a dot are not
        // listed, and DisplayName drops the extension.
        var item = Assert.Single(browser.Items);
        Assert.Equal("plain.txt", item.Name);
        Assert.Equal("plain", item.DisplayName);
    }

    [Fact]
    public async Task View_mode_is_remembered_per_folder()
    {
        using var temp = new TempFolder();
        string tiles = temp.Folder("Tiles");
        string other = temp.Folder("Other");
        // Only Tiles has a stored view mode, so Other opens with the default mode.
        AppSettings.SetFolderViewMode(tiles, ViewMode.Tiles);
        var browser = new FileBrowserViewModel();

        await browser.NavigateAsync(tiles);
        Assert.Equal(ViewMode.Tiles, browser.ViewMode);
        await browser.NavigateAsync(other);
        Assert.Equal(AppSettings.DefaultViewMode, browser.ViewMode);
        // The mode set on Other is remembered, so going Forward brings back List rather than the
        // default.
        browser.ViewMode = ViewMode.List;
        await browser.GoBackAsync();
        Assert.Equal(ViewMode.Tiles, browser.ViewMode);
        await browser.GoForwardAsync();
        Assert.Equal(ViewMode.List, browser.ViewMode);
    }

    [Fact]
    public async Task Locked_tab_refuses_to_leave_its_folder()
    {
        using var temp = new TempFolder();
        string locked = temp.Folder("Locked");
        var browser = new FileBrowserViewModel();
        await browser.NavigateAsync(locked);
        browser.LockedPath = locked;
        int blocked = 0;
        browser.NavigationBlocked += (_, _) => blocked++;

        // NavigateAsync and GoUpAsync each raise NavigationBlocked once, which gives a count of 2,
        // and the tab stays in the locked folder.
        await browser.NavigateAsync(temp.Path);
        await browser.GoUpAsync();

        Assert.Equal(2, blocked);
        Assert.Equal(locked, browser.CurrentPath);
    }

    [Fact]
    public async Task Missing_folder_leaves_the_tab_where_it_was_and_says_why()
    {
        using var temp = new TempFolder();
        temp.File("kept.txt");
        var browser = new FileBrowserViewModel();
        await browser.NavigateAsync(temp.Path);
        // The reference is kept so the test can check that a failed navigation leaves the same
        // collection in place, not a rebuilt one.
        var items = browser.Items;

        await browser.NavigateAsync(Path.Combine(temp.Path, "gone"));

        Assert.Equal(temp.Path, browser.CurrentPath);
        Assert.Same(items, browser.Items);
        Assert.NotEmpty(browser.SelectionText);

        // A Back entry that is gone leaves the history: the next Back goes to the one before it.
        string gone = temp.Folder("A");
        await browser.NavigateAsync(gone);
        await browser.NavigateAsync(temp.Folder("B"));
        Directory.Delete(gone);
        await browser.GoBackAsync();
        // Going Back to the deleted folder stays on B and sets a message; the second Back then
        // skips A.
        Assert.EndsWith("B", browser.CurrentPath);
        Assert.NotEmpty(browser.SelectionText);
        await browser.GoBackAsync();
        Assert.Equal(temp.Path, browser.CurrentPath);
    }
}
