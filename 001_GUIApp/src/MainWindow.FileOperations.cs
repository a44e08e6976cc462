/*
 * Carries out the file commands behind the list's menus: clipboard copy and cut, paste through a
 * progress window, pasting shortcuts, deleting, restoring from the Recycle Bin, undoing a delete,
 * and renaming. Each command shows its progress and result in StatusLabel and reports errors in a
 * themed message box. After a change, ReloadTabsShowingAsync reloads every tab whose current
 * folder was affected, so tabs showing the same folder stay in step. HandleNativeFileVerb sends
 * native shell verbs to these same methods. After a native command, one new entry that matches the
 * menu label can be selected and renamed.
 */
using System;
using System.IO;
using System.Windows;
using GUI_App.Core.FileOperations;
using GUI_App.Core.Models;
using GUI_App.Core.Shell;
using GUI_App.UI;

namespace GUI_App;

public partial class MainWindow : Window
{
    // -----------------------------------------------------------------
    // Native Explorer verbs
    // -----------------------------------------------------------------
    private async System.Threading.Tasks.Task ReloadAfterNativeCommandAsync(string folder, string? createdPath, string label)
    {
        // The reload comes first so the new entry is in Items before it is looked up.
        await _viewModel.ReloadAsync();

        // A rename follows only if the setting is on, the view still shows the same folder, and
        // the new name resembles the command's menu label. Otherwise the reload is all that
        // happens.
        if (folder is null ||
            createdPath is null ||
            !AppSettings.RenameNewItemsOnCreate ||
            !string.Equals(_viewModel.CurrentPath, folder, StringComparison.OrdinalIgnoreCase) ||
            !CreatedNameMatchesLabel(createdPath, label))
        {
            return;
        }

        var item = System.Linq.Enumerable.FirstOrDefault(_viewModel.Items, candidate =>
            string.Equals(candidate.FullPath, createdPath, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return;

        FileList.SelectedItem = item;
        FileList.ScrollIntoView(item);
        // The rename is queued at Input priority, so it runs after the selection and scroll are
        // processed. The folder is checked again because navigation can happen first.
        _ = Dispatcher.InvokeAsync(
            () =>
            {
                if (!string.Equals(_viewModel.CurrentPath, folder, StringComparison.OrdinalIgnoreCase))
                    return;

                FileList.ScrollIntoView(item);
                StartRename(item);
            },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Stores names only, compared case-insensitively. If the folder cannot be read the set is
    /// empty, so every entry found later counts as new.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> SnapshotFolderEntries(string folder)
    {
        var entries = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
                entries.Add(Path.GetFileName(path));
        }
        catch
        {
            // Folder changes cannot be observed; the caller will reload before selecting.
        }
        return entries;
    }

    /// <summary>
    /// Returns the single entry missing from the earlier set. No new entry, two or more new
    /// entries, or a read error all give null.
    /// </summary>
    private static string? FindSingleCreatedEntry(
        string folder,
        System.Collections.Generic.HashSet<string> entriesBefore)
    {
        try
        {
            string? created = null;
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
            {
                if (entriesBefore.Contains(Path.GetFileName(path)))
                    continue;

                // New Folder and New Text Document create one entry. Ambiguous native
                // verbs with several new entries are still reloaded but not renamed.
                if (created is not null)
                    return null;
                created = path;
            }
            return created;
        }
        catch
        {
            return null;
        }
    }

    private static bool CreatedNameMatchesLabel(string path, string label)
    {
        var createdName = Path.GetFileName(path);
        var createdStem = Path.GetFileNameWithoutExtension(createdName);
        // Access-key ampersands and trailing dots and spaces are stripped, then containment is
        // tested both ways. For example, "New &Folder" becomes "New Folder", which matches a
        // created "New Folder (2)".
        var displayedLabel = label.Replace("&", string.Empty).Trim().TrimEnd('.', ' ');
        // An empty label would match any name through Contains, so it is refused.
        if (displayedLabel.Length == 0)
            return false;

        // Folder names are stable, but extensions and provider-specific names can differ.
        return createdName.Contains(displayedLabel, StringComparison.OrdinalIgnoreCase)
            || createdStem.Contains(displayedLabel, StringComparison.OrdinalIgnoreCase)
            || createdStem.Length > 0 && displayedLabel.Contains(createdStem, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the verb was handled here. It returns false for an unknown verb or a
    /// selection count the verb does not accept, such as open with two items selected.
    /// </summary>
    private bool HandleNativeFileVerb(string verb, System.Collections.Generic.IReadOnlyList<GUI_App.Core.Models.FileSystemItem> selected)
    {
        // Verbs are lowered first, so matching ignores case.
        switch (verb.ToLowerInvariant())
        {
            case "open":
                if (selected.Count == 1) { OpenItem(selected[0]); return true; }
                break;
            case "opennewtab":
                if (selected.Count > 0)
                {
                    // Only the first selected item is used. If it has no folder, the verb still
                    // counts as handled and nothing opens.
                    var folder = GetFolderForItem(selected[0]);
                    if (folder is not null) CreateNewTab(folder);
                    return true;
                }
                break;
            case "opennewwindow":
                if (selected.Count > 0)
                {
                    var folder = GetFolderForItem(selected[0]);
                    if (folder is not null) WindowManager.OpenNewWindow(folder);
                    return true;
                }
                // With nothing selected, the current folder opens in a new window unless the view
                // is This PC.
                if (!_viewModel.IsThisPc) { WindowManager.OpenNewWindow(_viewModel.CurrentPath); return true; }
                break;
            case "copy":
                CopySelectionToClipboard(cut: false);
                return true;
            case "cut":
                CopySelectionToClipboard(cut: true);
                return true;
            case "paste":
                // Paste, paste shortcut and delete are started without being awaited, and the
                // method returns at once.
                if (selected.Count == 0) { _ = PasteAsync(); return true; }
                break;
            case "pasteshortcut":
                if (selected.Count == 0) { _ = PasteShortcutAsync(); return true; }
                break;
            case "delete":
                if (selected.Count > 0) { _ = DeleteItemsAsync(selected); return true; }
                break;
            case "rename":
                if (selected.Count == 1) { StartRename(selected[0]); return true; }
                break;
        }
        return false;
    }
    // Right-click menu opening: show the Explorer-style menu customized for empty space, and
    // enable/disable each action based on the clicked target and the clipboard state.
    private void FileList_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // When the native menu is shown, the event is marked handled so the WPF menu does not
        // open.
        if (ShowFileListNativeMenu())
        {
            e.Handled = true;
            return;
        }

        // A non-null _contextItem means the right-click was on an item rather than on empty space.
        bool hasItem = _contextItem is not null;
        SetFileMenuMode(hasItem);

        if (hasItem)
        {
            // Drives can be opened, opened in a new tab or window, and inspected, but not copied,
            // cut, deleted, renamed or opened at their location.
            bool isDrive = _contextItem?.IsDrive ?? false;
            MenuCopy.IsEnabled = !isDrive;
            MenuCut.IsEnabled = !isDrive;
            MenuDelete.IsEnabled = !isDrive;
            MenuRename.IsEnabled = !isDrive && FileList.SelectedItems.Count == 1;
            MenuOpen.IsEnabled = true;
            MenuOpenLocation.IsEnabled = !isDrive;
            MenuOpenInNewTab.IsEnabled = true;
            MenuOpenInNewWindow.IsEnabled = true;
            MenuProperties.IsEnabled = true;
        }
        else
        {
            MenuPaste.IsEnabled = !_viewModel.IsThisPc && GUI_App.Core.FileOperations.FileClipboard.ContainsFiles();
            // This PC is not a folder, so New is hidden there. SetFileMenuMode has just made it
            // visible, so this line must come after that call.
            if (_viewModel.IsThisPc) MenuNew.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void SetFileMenuMode(bool hasItem)
    {
        // The item commands and the empty-space commands are shown as alternatives: one group is
        // visible and the other collapsed.
        var itemVisibility = hasItem ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var emptyVisibility = hasItem ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        foreach (var element in new[] { MenuCopy, MenuCut, MenuOpen, MenuOpenLocation, MenuOpenInNewTab, MenuOpenInNewWindow, MenuRename, MenuDelete, MenuProperties })
            element.Visibility = itemVisibility;
        MenuSeparatorItem1.Visibility = itemVisibility;
        MenuSeparatorItem2.Visibility = itemVisibility;
        MenuSeparatorItem3.Visibility = itemVisibility;

        MenuSeparatorEmpty.Visibility = emptyVisibility;
        MenuPaste.Visibility = emptyVisibility;
        MenuNew.Visibility = emptyVisibility;
        MenuRefresh.Visibility = emptyVisibility;
    }

    // ---------- Item actions ----------
    private FileSystemItem? GetContextItem()
        => _contextItem ?? FileList.SelectedItem as FileSystemItem;

    /// <summary>
    /// Null unless exactly one item is selected.
    /// </summary>
    private FileSystemItem? GetSingleSelectedItem()
        => FileList.SelectedItems.Count == 1 ? FileList.SelectedItems[0] as FileSystemItem : null;

    private System.Collections.Generic.List<FileSystemItem> GetSelectedFileItems()
        => System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Cast<FileSystemItem>(FileList.SelectedItems));

    private void CopySelectionToClipboard(bool cut)
    {
        // Drives are dropped. If only drives were selected, nothing is written and no message is
        // shown.
        var items = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(GetSelectedFileItems(), item => !item.IsDrive));
        if (items.Count == 0)
            return;

        if (!FileClipboard.SetFiles(
            System.Linq.Enumerable.Select(items, item => item.FullPath),
            cut))
        {
            ThemedMessageBox.Show(
                this,
                "Could not write the selected items to the clipboard.",
                "Clipboard",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
            return;
        }

        // A cut records its paths in CutMarks. A copy clears any earlier marks.
        if (cut)
            CutMarks.Set(System.Linq.Enumerable.Select(items, item => item.FullPath));
        else
            CutMarks.Clear();

        var itemLabel = items.Count == 1 ? "1 item" : $"{items.Count:N0} items";
        StatusLabel.Text = cut ? $"{itemLabel} cut" : $"{itemLabel} copied";
    }

    // Paste clipboard files into the current folder. This deliberately avoids shell paste and
    // owns progress/cancel, conflict handling, skip-empty settings, and reload behavior.
    private async System.Threading.Tasks.Task PasteAsync()
    {
        // This PC is not a folder, so nothing can be pasted there.
        if (_viewModel.IsThisPc)
        {
            StatusLabel.Text = "Open a folder to paste into.";
            return;
        }

        if (!FileClipboard.TryGetFiles(out var sources, out bool isCut) || sources.Count == 0)
        {
            StatusLabel.Text = "Nothing to paste.";
            return;
        }

        if (AppSettings.ConfirmPaste &&
            !ConfirmTransfer(sources, _viewModel.CurrentPath, isCut, "Confirm paste"))
        {
            StatusLabel.Text = "Paste cancelled";
            return;
        }

        // Cut marks are cleared once a move is confirmed, before the transfer starts.
        if (isCut)
            CutMarks.Clear();

        StartFileTransfer(sources, _viewModel.CurrentPath, isCut);
    }

    // Create Windows shortcuts in the current folder, leaving existing names untouched.
    private async System.Threading.Tasks.Task PasteShortcutAsync()
    {
        if (_viewModel.IsThisPc)
        {
            StatusLabel.Text = "Open a folder to paste into.";
            return;
        }

        if (!FileClipboard.TryGetFiles(out var sources, out bool isCut) || sources.Count == 0)
        {
            StatusLabel.Text = "Nothing to paste.";
            return;
        }

        // Only copied clipboard contents can become shortcuts.
        if (isCut)
        {
            StatusLabel.Text = "Cut items cannot be pasted as shortcuts.";
            return;
        }

        var folder = _viewModel.CurrentPath;
        if (string.IsNullOrEmpty(folder) ||
            !Directory.Exists(folder))
        {
            return;
        }

        var created = new System.Collections.Generic.List<string>();
        int failed = 0;
        StatusLabel.Text = "Pasting shortcut...";

        try
        {
            // Shortcuts are created off the UI thread. Each source is tried on its own, so a
            // failure is counted and the rest continue.
            await System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var source in sources)
                {
                    try
                    {
                        var link = GetAvailableShortcutPath(folder, Path.GetFileName(source));
                        ShellActions.CreateShortcut(source, link);
                        created.Add(link);
                    }
                    catch
                    {
                        failed++;
                    }
                }
            });

            // The reload comes first so the new .lnk entries exist in Items when they are
            // selected.
            await ReloadTabsShowingAsync(new[] { folder });
            SelectCreatedLinks(folder, created);
            if (created.Count > 0)
            {
                var shortcutLabel = created.Count == 1 ? "1 shortcut" : $"{created.Count:N0} shortcuts";
                StatusLabel.Text = failed > 0
                    ? $"Pasted {shortcutLabel}, {failed} failed"
                    : $"Pasted {shortcutLabel}";
            }
            else
            {
                StatusLabel.Text = "Could not paste the shortcut";
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not paste the shortcut";
            ThemedMessageBox.Show(this, "Could not create the shortcut(s):\n\n" + ex.Message, "Paste shortcut",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
        }
    }

    /// <summary>
    /// Tries "name - Shortcut.lnk" first, then numbers from 2 upward, skipping any name taken by a
    /// file or folder. For example, if the first two names are taken, report.txt gives "report.txt
    /// - Shortcut (3).lnk".
    /// </summary>
    private static string GetAvailableShortcutPath(string folder, string targetName)
    {
        var first = Path.Combine(folder, $"{targetName} - Shortcut.lnk");
        if (!File.Exists(first) && !Directory.Exists(first))
            return first;

        for (int number = 2; ; number++)
        {
            var candidate = Path.Combine(folder, $"{targetName} - Shortcut ({number}).lnk");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    private void SelectCreatedLinks(string folder, System.Collections.Generic.IReadOnlyList<string> created)
    {
        // Nothing is selected if the view has moved to another folder in the meantime.
        if (created.Count == 0 ||
            !string.Equals(_viewModel.CurrentPath, folder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var items = new System.Collections.Generic.List<FileSystemItem>();
        foreach (var path in created)
        {
            var item = System.Linq.Enumerable.FirstOrDefault(
                _viewModel.Items,
                candidate => string.Equals(candidate.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
                items.Add(item);
        }

        if (items.Count == 0)
            return;

        FileList.SelectedItems.Clear();
        foreach (var item in items)
        {
            FileList.SelectedItems.Add(item);
            FileList.ScrollIntoView(item);
        }
        FocusFileList();
    }
    /// <summary>
    /// Checks the target, settles a name conflict up front, then hands the work to a
    /// CopyProgressWindow. Affected tabs are reloaded when the operation completes or the window
    /// closes without success.
    /// </summary>
    private void StartFileTransfer(
        System.Collections.Generic.IReadOnlyList<string> sources,
        string destination,
        bool isCut)
    {
        if (string.IsNullOrEmpty(destination) || !Directory.Exists(destination))
        {
            return;
        }

        // Refuses to copy a folder into itself or into one of its subfolders, and to move items
        // into the folder they are already in. For example, C:\a into C:\a\b is refused.
        bool pastingIntoSelf = System.Linq.Enumerable.Any(sources, source =>
            IsSameOrAncestor(source, destination));
        bool cuttingIntoItsOwnFolder = isCut && System.Linq.Enumerable.Any(sources, source =>
            IsSameFolder(source, destination));

        if (pastingIntoSelf || cuttingIntoItsOwnFolder)
        {
            ThemedMessageBox.Show(this,
                "The destination is the same folder or is inside the item being copied or moved.",
                "Paste",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
            return;
        }

        var options = new GUI_App.Core.FileOperations.CopyOptions
        {
            SkipEmptyFolders = AppSettings.SkipEmptyFolders,
        };

        GUI_App.Core.FileOperations.FileConflictInfo? conflict;
        try
        {
            // The conflict check runs synchronously on the UI thread with a default, uncancellable
            // token.
            conflict = GUI_App.Core.FileOperations.CopyEngine.GetConflictInfo(
                sources,
                destination,
                isCut,
                default);
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Text = "Cancelled";
            return;
        }

        if (conflict is not null)
        {
            // A null answer cancels the whole transfer. Otherwise the choice is carried in
            // PreResolvedConflict.
            var resolution = FileConflictWindow.Ask(this, conflict);
            if (resolution is null)
            {
                StatusLabel.Text = "Cancelled";
                return;
            }

            options.PreResolvedConflict = resolution;
        }

        var window = new CopyProgressWindow(
            sources,
            destination,
            isCut,
            options)
        {
            Owner = this
        };

        // Worked out before the transfer starts, while the source paths still show their parent
        // folders.
        var affectedFolders = GetAffectedFolders(sources, destination, isCut);
        window.OperationCompleted += async (_, _) =>
        {
            await ReloadTabsShowingAsync(affectedFolders);
            StatusLabel.Text = isCut ? "Move complete" : "Copy complete";
        };
        // If WasSuccessful is false when the window closes, the affected folders are reloaded and
        // the status says the operation was closed.
        window.Closed += async (_, _) =>
        {
            if (window.WasSuccessful)
                return;

            await ReloadTabsShowingAsync(affectedFolders);
            StatusLabel.Text = "File operation closed";
        };

        StatusLabel.Text = isCut ? "Moving..." : "Copying...";
        window.Start();
    }

    /// <summary>
    /// A copy affects only the destination; a move also affects each source's parent. For example,
    /// moving C:\a\x.txt into D:\ gives [D:\, C:\a]. Duplicates are allowed here.
    /// </summary>
    private static System.Collections.Generic.List<string> GetAffectedFolders(
        System.Collections.Generic.IReadOnlyList<string> sources,
        string destination,
        bool isCut)
    {
        var folders = new System.Collections.Generic.List<string> { destination };
        if (!isCut)
            return folders;

        foreach (var source in sources)
        {
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source));
            if (!string.IsNullOrEmpty(parent))
                folders.Add(parent);
        }
        return folders;
    }
    private async System.Threading.Tasks.Task ReloadTabsShowingAsync(
        System.Collections.Generic.IEnumerable<string> folders)
    {
        // Trailing separators are trimmed and case is ignored, so C:\a\ and c:\A count as one
        // folder and duplicates collapse.
        var paths = new System.Collections.Generic.HashSet<string>(
            System.Linq.Enumerable.Select(folders, folder => Path.TrimEndingDirectorySeparator(folder)),
            StringComparer.OrdinalIgnoreCase);

        // Iterates a snapshot, because the loop awaits and _tabs can change between reloads.
        foreach (var tab in System.Linq.Enumerable.ToList(_tabs))
        {
            var current = tab.ViewModel.CurrentPath;
            if (!string.IsNullOrEmpty(current) &&
                paths.Contains(Path.TrimEndingDirectorySeparator(current)))
            {
                await tab.ViewModel.ReloadAsync();
            }
        }
    }

    private async void ShellFileRefresh_FolderChanged(
        System.Collections.Generic.IReadOnlyList<string> folders)
    {
        // As an async void handler, any exception not caught here would reach the dispatcher, so
        // all of them are caught.
        try
        {
            await ReloadTabsShowingAsync(folders);
        }
        catch
        {
            // The view model reports load failures itself; this is only an auto-refresh.
        }
    }

    /// <summary>
    /// True when the source's parent is the destination, for example C:\a\x.txt and C:\a\. A root
    /// has no parent, so it gives false.
    /// </summary>
    private static bool IsSameFolder(string source, string destination)
    {
        var sourceParent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source));
        return !string.IsNullOrEmpty(sourceParent) &&
            string.Equals(
                Path.TrimEndingDirectorySeparator(sourceParent),
                Path.TrimEndingDirectorySeparator(destination),
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameOrAncestor(string source, string destination)
    {
        var normalizedSource = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        var normalizedDestination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // Appending a separator to the source keeps C:\ab from counting as inside C:\a.
        return string.Equals(normalizedSource, normalizedDestination, StringComparison.OrdinalIgnoreCase) ||
            normalizedDestination.StartsWith(normalizedSource + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private async System.Threading.Tasks.Task RestoreFromRecycleBinAsync(
        GUI_App.Core.Shell.RecycleBinShell.RecycleBinDrag drag,
        string destination,
        bool copy)
    {
        if (drag.Count == 0)
            return;

        // When the user cancels the confirmation, the drag data is disposed here before returning.
        if (AppSettings.ConfirmDragAndDrop && !ConfirmRecycleBinTransfer(drag.Count, destination, copy))
        {
            drag.Dispose();
            StatusLabel.Text = "Restore from Recycle Bin cancelled";
            return;
        }

        // The window handle is passed to the Recycle Bin calls as their owner.
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        StatusLabel.Text = copy ? "Copying from the Recycle Bin..." : "Restoring from the Recycle Bin...";

        try
        {
            int restored = await GUI_App.Core.Shell.RecycleBinShell.RestoreAsync(owner, drag, destination, copy);
            // If nothing was restored, the reload is skipped.
            if (restored == 0)
            {
                StatusLabel.Text = "Nothing was restored";
                return;
            }

            await ReloadTabsShowingAsync(new[] { destination });
            var itemLabel = restored == 1 ? "1 item" : $"{restored:N0} items";
            StatusLabel.Text = copy ? $"Copied {itemLabel} from the Recycle Bin" : $"Restored {itemLabel}";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not restore from the Recycle Bin";
            ThemedMessageBox.Show(this,
                "Could not restore the item(s) from the Recycle Bin:\n\n" + ex.Message,
                "Recycle Bin",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.None);
        }
    }

    private bool ConfirmRecycleBinTransfer(int count, string destination, bool copy)
    {
        var verb = copy ? "Copy" : "Restore";
        var itemLabel = count == 1 ? "1 item" : $"{count:N0} items";
        return ThemedMessageBox.Show(this,
                   $"{verb} {itemLabel} from the Recycle Bin into '{DisplayName(destination)}'?",
                   "Confirm drag and drop",
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Question,
                   MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }

    private async System.Threading.Tasks.Task UndoDeleteAsync()
    {
        if (!GUI_App.Core.Shell.RecycleBinShell.CanUndoRecycleBinDelete)
        {
            StatusLabel.Text = "Nothing to undo";
            return;
        }

        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        StatusLabel.Text = "Undoing delete...";
        try
        {
            // The undo runs on a worker thread, and only the folders it reports are reloaded.
            var result = await System.Threading.Tasks.Task.Run(() =>
                GUI_App.Core.Shell.RecycleBinShell.UndoLastDelete(owner));

            if (result.RestoredCount == 0)
            {
                StatusLabel.Text = "Nothing was restored";
                return;
            }

            await ReloadTabsShowingAsync(result.Folders);
            var itemLabel = result.RestoredCount == 1 ? "1 item" : $"{result.RestoredCount:N0} items";
            StatusLabel.Text = "Restored " + itemLabel;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Undo failed";
            ThemedMessageBox.Show(this,
                "Could not undo the last delete:\n\n" + ex.Message,
                "Undo delete",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.None);
        }
    }

    private async System.Threading.Tasks.Task DeleteItemsAsync(
        System.Collections.Generic.IReadOnlyList<FileSystemItem> items,
        bool permanent = false)
    {
        // Drives are filtered out. The confirmation defaults to Yes, and any other answer returns
        // without deleting.
        items = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, item => !item.IsDrive));
        if (items.Count == 0)
            return;

        var prompt = permanent
            ? items.Count == 1
                ? $"Permanently delete '{items[0].Name}'?\n\n" +
                  $"This item will not go to the Recycle Bin and cannot be recovered."
                : $"Permanently delete {items.Count:N0} items?\n\n" +
                  $"These items will not go to the Recycle Bin and cannot be recovered."
            : items.Count == 1
                ? $"Move '{items[0].Name}' to the Recycle Bin?"
                : $"Move {items.Count:N0} items to the Recycle Bin?";

        var caption = permanent ? "Delete permanently" : "Delete";
        if (ThemedMessageBox.Show(this, prompt, caption, MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }

        var paths = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(items, item => item.FullPath));
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        StatusLabel.Text = "Deleting...";

        try
        {
            // The delete waits on its STA thread from a pool thread, so the UI stays responsive
            // while RunStaDelete blocks on Join.
            await System.Threading.Tasks.Task.Run(() => RunStaDelete(paths, owner, permanent));
            await _viewModel.ReloadAsync();
            StatusLabel.Text = permanent ? "Deleted permanently" : "Deleted";
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the delete only updates the status; no error dialog is shown.
            StatusLabel.Text = "Delete cancelled";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Delete failed";
            ThemedMessageBox.Show(this,
                "Could not delete the selected item(s):\n\n" + ex.Message,
                caption,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.None);
        }
    }

    /// <summary>
    /// Runs the shell delete on a new single-threaded-apartment thread and waits for it. Any
    /// exception is stored and thrown again on the calling thread after Join.
    /// </summary>
    private static void RunStaDelete(
        System.Collections.Generic.List<string> paths,
        IntPtr owner,
        bool permanent)
    {
        Exception? error = null;
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                if (permanent)
                    ShellActions.DeletePermanently(paths, owner);
                else
                    ShellActions.DeleteToRecycleBin(paths, owner);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (error is not null)
            throw error;
    }
    private void StartRename(FileSystemItem item)
    {
        if (item.IsDrive)
            return;

        // The RenameMode setting chooses between editing in place and the rename dialog. Drives
        // are never renamed.
        if (AppSettings.RenameMode == RenameStyle.Inline)
            BeginInlineRename(item);
        else
            _ = RenameItemAsync(item);
    }

    private async System.Threading.Tasks.Task RenameItemAsync(FileSystemItem item)
    {
        if (item.IsDrive)
            return;

        var dialog = new RenameWindow(GetRenameEditName(item)) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        await RenameItemAsync(item, BuildRenameName(item, dialog.NewName));
    }

    /// <summary>
    /// With extensions hidden, the editable name drops the extension, so "notes.txt" shows as
    /// "notes". A name such as ".gitignore", where the extension is the whole name, is shown
    /// unchanged.
    /// </summary>
    private static string GetRenameEditName(FileSystemItem item)
    {
        if (item.IsDirectory || ExplorerOptions.Instance.ShowFileExtensions)
            return item.Name;

        var extension = Path.GetExtension(item.Name);
        return string.IsNullOrEmpty(extension) || extension.Length >= item.Name.Length
            ? item.Name
            : item.Name[..^extension.Length];
    }

    /// <summary>
    /// Adds back the extension that GetRenameEditName hid, unless the typed name already ends with
    /// it. For example, "draft" for "notes.txt" gives "draft.txt", while "draft.TXT" is kept as
    /// typed. A blank entry is returned unchanged.
    /// </summary>
    private static string BuildRenameName(FileSystemItem item, string typedName)
    {
        if (item.IsDirectory || ExplorerOptions.Instance.ShowFileExtensions)
            return typedName;

        var extension = Path.GetExtension(item.Name);
        if (string.IsNullOrEmpty(extension) || extension.Length >= item.Name.Length)
            return typedName;

        var trimmed = typedName.Trim();
        if (trimmed.Length == 0)
            return typedName;

        return trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? typedName
            : typedName + extension;
    }
}
