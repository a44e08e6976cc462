/*
 * Handles the main window's file list interactions: rubber-band (marquee) selection, drag and drop
 * in and out of the list, double-click opening, sorting from column headers and menus, creating
 * folders, and the native Windows right-click menu. Marquee state lives in shared fields:
 * BeginMarquee sets the start point and captures the mouse, UpdateMarquee clips the band and
 * rewrites the selection, and EndMarquee clears the state and removes the adorner. StartItemDrag
 * sets _internalDrag for the length of the blocking DoDragDrop call, and TryResolveDrop reads that
 * flag to choose between move and copy. FileList_PreviewMouseRightButtonDown records _contextItem,
 * which ShowFileListNativeMenu then uses to pick between an item menu and a background menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using GUI_App.Core.Models;
using GUI_App.Core.FileOperations;
using GUI_App.Core.Shell;
using GUI_App.UI;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using Forms = System.Windows.Forms;

namespace GUI_App;

public partial class MainWindow
{
    /// <summary>
    /// Walks up from source until it reaches root. It uses visual parents, and logical parents for
    /// non-Visual elements such as text content, so a click on a Run inside a TextBlock still finds
    /// its ancestors. A null source returns false.
    /// </summary>
    private static bool IsInsideVisual(DependencyObject source, DependencyObject root)
    {
        var current = source;
        while (current != null)
        {
            if (current == root)
                return true;

            // VisualTreeHelper only accepts visuals, so anything that is not a Visual is climbed
            // through the logical tree.
            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Returns true only when a TextBlock tagged "FileNameText" lies between source and the nearest
    /// ListViewItem. The walk stops at the item so that it never climbs into the list or the window
    /// beyond it.
    /// </summary>
    private static bool IsOnFileNameText(DependencyObject source)
    {
        var current = source;
        while (current != null)
        {
            if (current is TextBlock textBlock && textBlock.Tag is string tag && tag == "FileNameText")
                return true;

            if (current is ListViewItem)
                break;

            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    private void FileList_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // The capture was taken away before the button was released; drop the marquee so it
        // does not resume later.
        if (_marqueeStart != null)
            EndMarquee();
    }

    /// <summary>
    /// Any earlier marquee is ended first, so only one band and one mouse capture exist at a time.
    /// With Ctrl held, the current selection is kept as a base that the band adds to. Without Ctrl,
    /// the selection is cleared and the band alone decides it.
    /// </summary>
    private void BeginMarquee(MouseButtonEventArgs e)
    {
        EndMarquee();
        _lastClickedItem = null;

        var additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        _marqueeBaseSelection = additive
            ? FileList.SelectedItems.OfType<FileSystemItem>().ToHashSet()
            : null;

        if (!additive)
            FileList.SelectedItems.Clear();

        _marqueeStart = e.GetPosition(FileList);
        FileList.Focus();
        // Capturing the mouse keeps move and release events coming to the list even when the
        // pointer leaves it. Marking the event handled stops the ListView from running its own
        // click selection.
        FileList.CaptureMouse();
        e.Handled = true;
    }

    private void UpdateMarquee(Point anchor, Point current)
    {
        // Rect accepts any two corners and normalises them. An anchor of (10,10) and a current
        // point of (50,-20) give x=10, y=-20, width 40, height 30.
        var band = new Rect(anchor, current);
        var viewport = new Rect(FileList.RenderSize);

        var scrollViewer = FindChild<ScrollViewer>(FileList);
        if (scrollViewer != null)
        {
            // Clipping to the scroll viewer and then to the items presenter keeps the band off the
            // column headers and scroll bars. If the band lies wholly outside, Intersect yields
            // Rect.Empty, and both drawing and selection treat that as nothing.
            viewport.Intersect(scrollViewer.TransformToAncestor(FileList)
                .TransformBounds(new Rect(scrollViewer.RenderSize)));
        }

        var presenter = FindChild<ItemsPresenter>(FileList);
        if (presenter != null)
        {
            viewport.Intersect(presenter.TransformToAncestor(FileList)
                .TransformBounds(new Rect(presenter.RenderSize)));
        }

        band.Intersect(viewport);

        EnsureMarqueeAdorner();
        // When no adorner layer was found, the selection still updates but nothing is drawn.
        _marqueeAdorner?.Show(band);

        ApplyMarqueeSelection(band);
    }

    /// <summary>
    /// Creates the adorner lazily, once per marquee, and remembers the layer so EndMarquee can
    /// remove it from the same layer. The fill uses 0.22 opacity and the border 0.85, both taken
    /// from the same accent colour.
    /// </summary>
    private void EnsureMarqueeAdorner()
    {
        if (_marqueeAdorner != null)
            return;

        var layer = AdornerLayer.GetAdornerLayer(FileList);
        if (layer == null)
            return;

        _marqueeLayer = layer;
        _marqueeAdorner = new MarqueeAdorner(
            FileList,
            CreateMarqueeBrush("AccentBrush", 0.22),
            CreateMarqueeBrush("AccentBrush", 0.85));
        layer.Add(_marqueeAdorner);
    }

    private SolidColorBrush CreateMarqueeBrush(string resourceKey, double opacity)
    {
        // If the resource is missing or is not a solid brush, DodgerBlue is used instead. Freezing
        // makes the brush read-only.
        var accent = TryFindResource(resourceKey) as SolidColorBrush;
        var brush = new SolidColorBrush(accent?.Color ?? System.Windows.Media.Colors.DodgerBlue)
        {
            Opacity = opacity
        };
        brush.Freeze();
        return brush;
    }

    private void ApplyMarqueeSelection(Rect marquee)
    {
        // A band with no area leaves the current selection untouched, so a plain click without
        // dragging selects nothing new.
        if (marquee.IsEmpty || marquee.Width <= 0 || marquee.Height <= 0)
            return;

        // The result is the Ctrl base selection combined with every item whose container overlaps
        // the band.
        var selected = new HashSet<FileSystemItem>();
        if (_marqueeBaseSelection != null)
            selected.UnionWith(_marqueeBaseSelection);

        var containers = new List<ListViewItem>();
        CollectItemContainers(FileList, containers);

        foreach (var container in containers)
        {
            // Only containers that are in the visual tree and visible are tested. Items without a
            // realised container cannot be hit by the band.
            if (!container.IsVisible)
                continue;

            if (container.DataContext is not FileSystemItem item)
                continue;

            Point origin;
            try
            {
                // TranslatePoint throws when the container no longer shares a visual root with the
                // list, for example while it is being recycled; such containers are skipped.
                origin = container.TranslatePoint(new Point(0, 0), FileList);
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            if (marquee.IntersectsWith(new Rect(origin, container.RenderSize)))
                selected.Add(item);
        }

        var existing = FileList.SelectedItems.OfType<FileSystemItem>().ToHashSet();
        // The selection is rewritten only when it actually changes. This avoids clearing and
        // re-adding, and the burst of selection-changed events that would cause, on every mouse
        // move.
        if (existing.SetEquals(selected))
            return;

        FileList.SelectedItems.Clear();
        foreach (var item in selected)
            FileList.SelectedItems.Add(item);
    }

    /// <summary>
    /// Depth-first search of the visual tree. It does not descend into a ListViewItem once found,
    /// so each item contributes exactly its own container.
    /// </summary>
    private static void CollectItemContainers(
        DependencyObject root,
        List<ListViewItem> containers)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            if (child is ListViewItem container)
            {
                containers.Add(container);
            }
            else
            {
                CollectItemContainers(child, containers);
            }
        }
    }

    /// <summary>
    /// Returns at once when no marquee is active. The fields are cleared before capture is released
    /// because releasing capture raises LostMouseCapture, whose handler calls EndMarquee again only
    /// while _marqueeStart is set.
    /// </summary>
    private void EndMarquee()
    {
        if (_marqueeStart == null && _marqueeAdorner == null)
            return;

        _marqueeStart = null;
        _marqueeBaseSelection = null;

        if (FileList.IsMouseCaptured)
            FileList.ReleaseMouseCapture();

        if (_marqueeAdorner != null)
        {
            _marqueeLayer?.Remove(_marqueeAdorner);
            _marqueeAdorner = null;
            _marqueeLayer = null;
        }
    }

    /// <summary>
    /// Drives are left out of the drag because they cannot be moved or copied as file paths. If
    /// nothing else is selected, no drag starts.
    /// </summary>
    private void StartItemDrag()
    {
        ClearPendingClick();
        _lastClickedItem = null;

        var paths = GetSelectedFileItems()
            .Where(item => !item.IsDrive)
            .Select(item => item.FullPath)
            .ToArray();

        if (paths.Length == 0)
            return;

        var data = new DataObject(DataFormats.FileDrop, paths);
        // DoDragDrop blocks until the drop ends, so the flag covers the whole drag. The finally
        // block resets it and clears every highlight even if the drop throws.
        _internalDrag = true;
        try
        {
            DragDrop.DoDragDrop(FileList, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        }
        finally
        {
            _internalDrag = false;
            ClearDropFeedback();
            ClearNavigationDropFeedback();
        }
    }

    private void FileList_DragOver(object sender, DragEventArgs e)
    {
        // The drag is over the list, so clear any lingering navigation pane highlight.
        ClearNavigationDropFeedback();

        // The resolved destination and sources are not needed here. Only whether the drop is valid
        // and whether it would be a move matter for the feedback.
        var resolved = TryResolveDrop(e, out _, out _, out var isCut);

        // Items dragged out of the Recycle Bin carry shell items rather than file paths; accept
        // them here and resolve them on drop.
        if (!resolved && !_internalDrag
            && GetDropFolder(e) != null
            && RecycleBinShell.HasRecycleBinItems(e.Data))
        {
            resolved = true;
            // For Recycle Bin items, Ctrl means copy and anything else means move.
            isCut = !e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);
        }

        // Only folder items are highlighted. A hovered file gives no container, and the drop then
        // falls back to the current folder.
        var container = resolved ? GetFolderContainerAt(e.OriginalSource as DependencyObject) : null;

        e.Effects = resolved
            ? isCut ? DragDropEffects.Move : DragDropEffects.Copy
            : DragDropEffects.None;

        SetDropHighlight(container);

        if (resolved)
        {
            // The label names the hovered folder, or the tab title when the drop goes to the
            // current folder.
            var hoveredName = container?.DataContext is FileSystemItem item
                ? item.Name
                : _viewModel.TabTitle;
            ShowDropLabel(e.GetPosition(FileList), isCut, hoveredName);
        }
        else
        {
            HideDropLabel();
        }

        e.Handled = true;
    }

    private void FileList_DragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves onto a child, so only clear once it has
        // genuinely left the list itself.
        if (!new Rect(FileList.RenderSize).Contains(e.GetPosition(FileList)))
            ClearDropFeedback();
    }

    private void FileList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        ClearDropFeedback();

        // Drops from this list or from outside carrying file paths take this path. Anything that
        // fails to resolve falls through to the Recycle Bin case below.
        if (TryResolveDrop(e, out var destination, out var sources, out var isCut))
        {
            // Drag and drop runs in a nested message loop; show the confirmation once it has exited.
            Dispatcher.InvokeAsync(() => ConfirmDropTransfer(sources, destination, isCut));
            return;
        }

        // Items dragged out of the Recycle Bin carry no file paths; restore them into the folder
        // under the pointer.
        var folder = _internalDrag ? null : GetDropFolder(e);
        // Recycle Bin restores are only considered for drags that came from outside this list and
        // land on an existing folder.
        if (folder != null && RecycleBinShell.TryCaptureDrag(e.Data) is { Count: > 0 } drag)
        {
            var copy = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);
            Dispatcher.InvokeAsync(() => RestoreFromRecycleBinAsync(drag, folder, copy));
        }
    }

    /// <summary>
    /// Starts the transfer straight away when confirmation is off in settings; otherwise it asks
    /// first.
    /// </summary>
    private void ConfirmDropTransfer(
        List<string> sources,
        string destination,
        bool isCut)
    {
        if (!AppSettings.ConfirmDragAndDrop
            || ConfirmTransfer(sources, destination, isCut, "Confirm drag and drop"))
        {
            StartFileTransfer(sources, destination, isCut);
        }
        else
        {
            StatusLabel.Text = "Drag and drop cancelled";
        }
    }

    private bool ConfirmTransfer(IReadOnlyList<string> sources, string destination,
        bool isCut, string title)
    {
        var action = isCut ? "Move" : "Copy";
        // A single source is quoted by name, for example 'Reports'. Several sources are counted
        // with group separators under the current culture, so 1200 sources read "1,200 items".
        var items = sources.Count == 1
            ? "'" + DisplayName(sources[0]) + "'"
            : $"{sources.Count:N0} items";

        return ThemedMessageBox.Show(
            this,
            $"{action} {items} into '{DisplayName(destination)}'?",
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Trailing separators are trimmed so a folder path yields its own name: "C:\Docs\" becomes
    /// "Docs". A root such as "C:\" keeps its separator and has no file name, so the whole root is
    /// returned.
    /// </summary>
    private static string DisplayName(string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    private void ShowDropLabel(Point position, bool isCut, string folderName)
    {
        DropLabelText.Text = (isCut ? "Move" : "Copy") + " to " + folderName;
        // The label is offset by BreadcrumbTextPadding to the right of and below the pointer so it
        // does not sit under the cursor.
        DropLabel.Margin = new Thickness(
            position.X + BreadcrumbTextPadding,
            position.Y + BreadcrumbTextPadding,
            0,
            0);
        DropLabel.Visibility = Visibility.Visible;
    }

    private void HideDropLabel()
    {
        DropLabel.Visibility = Visibility.Collapsed;
    }

    private void ClearDropFeedback()
    {
        SetDropHighlight(null);
        HideDropLabel();
    }

    /// <summary>
    /// Setting the same container again is a no-op, which avoids toggling the drop-target state on
    /// every DragOver event.
    /// </summary>
    private void SetDropHighlight(ListViewItem? container)
    {
        if (ReferenceEquals(_dropHighlight, container))
            return;

        // Only one item is highlighted at a time.
        if (_dropHighlight != null)
            DropTargetBehavior.SetIsDropTarget(_dropHighlight, false);

        _dropHighlight = container;

        if (container != null)
            DropTargetBehavior.SetIsDropTarget(container, true);
    }

    private bool TryResolveDrop(DragEventArgs e, out string destination,
        out List<string> sources, out bool isCut)
    {
        // The outputs are given defaults first, so callers always receive defined values when the
        // method returns false.
        destination = string.Empty;
        sources = [];
        isCut = false;

        // Only the file-drop format is accepted here. Shell items without paths, such as Recycle
        // Bin entries, fail this check and are handled separately.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0)
            return false;

        var target = GetDropFolder(e);
        if (target == null)
            return false;

        // A move needs a drag that started in this list and no Ctrl key. Drags from other
        // applications always resolve to copy.
        var move = _internalDrag && !e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);

        // When moving, paths already in the target folder are dropped, since moving them there
        // would change nothing. If every path is filtered out, the drop is refused.
        sources = dropped.Where(path => !string.IsNullOrEmpty(path)
            && !RecycleBinShell.IsRecycleBinPath(path) // the bin opts out of drag and drop outright
            && !IsSameOrAncestor(path, target) // never drop a folder onto itself or inside itself
            && (!move || !IsSameFolder(path, target)))
            .ToList();
        destination = target;
        isCut = move;

        return sources.Count > 0;
    }

    /// <summary>
    /// Directory.Exists also refuses a hovered or current folder that has been deleted since the
    /// list was loaded.
    /// </summary>
    private string? GetDropFolder(DragEventArgs e)
    {
        var container = GetFolderContainerAt(e.OriginalSource as DependencyObject);
        var item = container?.DataContext as FileSystemItem;

        // Land on the hovered folder. Over empty space the drop goes to the current folder;
        // This PC has no folder of its own, so there it is refused.
        var path = item != null
            ? item.FullPath
            : _viewModel.IsThisPc ? null : _viewModel.CurrentPath;

        return !string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : null;
    }

    private ListViewItem? GetFolderContainerAt(DependencyObject? source)
    {
        if (source == null)
            return null;

        // ContainerFromElement maps the element under the pointer to its ListViewItem. Only
        // directory items count, so files never become drop targets themselves.
        if (ItemsControl.ContainerFromElement(FileList, source) is ListViewItem container
            && container.DataContext is FileSystemItem { IsDirectory: true })
        {
            return container;
        }

        return null;
    }

    /// <summary>
    /// Unlike IsInsideVisual, this climbs visual parents only, checking each ancestor and the
    /// source itself for type T.
    /// </summary>
    private static bool IsWithin<T>(DependencyObject source) where T : DependencyObject
    {
        var current = source;
        while (current != null)
        {
            if (current is T)
                return true;

            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A pending slow-click rename takes the double click instead of opening the item.
        if (_pendingClickIsRename)
        {
            CancelPendingSlowClickRename();
            e.Handled = true;
            return;
        }

        // A double click on empty space has no item container and is ignored.
        if (e.OriginalSource is not DependencyObject source)
            return;

        if (ItemsControl.ContainerFromElement(FileList, source) is not ListViewItem)
            return;

        CancelPendingSlowClickRename();
        OpenSelectedItem();
        e.Handled = true;
    }

    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on headers other than the four known columns, such as padding headers, leave the
        // sort unchanged and the event unhandled.
        if (sender is not GridViewColumnHeader columnHeader || columnHeader.Column == null)
            return;

        string? sortColumn = null;

        if (columnHeader.Column == NameColumn)
            sortColumn = "Name";
        else if (columnHeader.Column == ModifiedColumn)
            sortColumn = "Modified";
        else if (columnHeader.Column == TypeColumn)
            sortColumn = "Type";
        else if (columnHeader.Column == SizeColumn)
            sortColumn = "Size";

        if (sortColumn == null)
            return;

        _viewModel.ToggleSort(sortColumn);
        e.Handled = true;
    }

    private void OpenSelectedItem()
    {
        if (FileList.SelectedItem is FileSystemItem item)
            OpenItem(item);
    }

    /// <summary>
    /// Folders are opened by navigating this tab without awaiting the result; files are handed to
    /// the shell.
    /// </summary>
    private void OpenItem(FileSystemItem item)
    {
        if (item.IsDirectory)
        {
            _ = _viewModel.NavigateAsync(item.FullPath);
            return;
        }

        OpenFile(item.FullPath);
    }

    private void OpenFile(string path)
    {
        try
        {
            // UseShellExecute makes Windows open the file with its associated program. Any failure
            // is shown as a warning instead of being raised.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(
                this,
                $"Could not open file.\n\n{ex.Message}",
                "Open file",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
        }
    }

    /// <summary>
    /// Opens the button's own context menu anchored below it, so the sort, view and more buttons
    /// behave like drop-down buttons.
    /// </summary>
    private static void OpenButtonMenu(object sender)
    {
        if (sender is not Button button || button.ContextMenu == null)
            return;

        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private void SortButton_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }

    private void ViewButton_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }

    private void SortByName_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleSort("Name");
    private void SortByDate_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleSort("Modified");
    private void SortByType_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleSort("Type");
    private void SortBySize_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleSort("Size");

    /// <summary>
    /// Creates a new folder in the current folder, reloads, selects it and, when renaming new
    /// items on creation is on, starts an inline rename.
    /// </summary>
    private async void NewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanCreateFolder)
            return;

        var current = _viewModel.CurrentPath;
        if (string.IsNullOrEmpty(current) || !Directory.Exists(current))
            return;

        const string baseName = "New folder";
        var path = Path.Combine(current, baseName);
        var suffix = 2;
        // A file of the same name blocks a folder name too. If "New folder" and "New folder (2)"
        // exist, the loop settles on "New folder (3)".
        while (Directory.Exists(path) || File.Exists(path))
            path = Path.Combine(current, $"{baseName} ({suffix++})");

        try
        {
            Directory.CreateDirectory(path);

            // The reload brings the new folder into Items so that it can be selected. The match
            // below ignores case, as Windows paths do.
            await _viewModel.ReloadAsync();

            var item = _viewModel.Items.FirstOrDefault(candidate =>
                string.Equals(candidate.FullPath, path, StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                FileList.SelectedItem = item;
                FileList.ScrollIntoView(item);

                if (AppSettings.RenameNewItemsOnCreate)
                {
                    // The rename is deferred to Input priority so the selected item's container
                    // exists after layout. It is skipped if the user has moved to another folder
                    // in the meantime.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (!string.Equals(_viewModel.CurrentPath, current, StringComparison.OrdinalIgnoreCase))
                            return;

                        FileList.ScrollIntoView(item);
                        StartRename(item);
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    FocusFileList();
                }
            }
            else
            {
                FocusFileList();
            }
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(
                this,
                $"Could not create the folder.\n\n{ex.Message}",
                "New folder",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
        }
    }

    private void FileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // _contextItem is reset on every right click so that a click on empty space opens the
        // background menu, not the previous item's menu.
        _contextItem = null;

        // Right-clicking elsewhere should abandon an in-progress inline rename rather than
        // leaving the adorner stranded behind the menu.
        var adorner = _inlineRenameAdorner;
        // A right click inside the rename adorner itself keeps the rename going.
        if (adorner != null && !IsInsideVisual(e.OriginalSource as DependencyObject, adorner))
            CancelInlineRename();

        if (e.OriginalSource is DependencyObject source)
        {
            var container = ItemsControl.ContainerFromElement(FileList, source) as ListViewItem;

            if (container?.DataContext is FileSystemItem item)
            {
                _contextItem = item;

                // Right-clicking an item that is already selected keeps a multiple selection so
                // the menu acts on all of it. An unselected item replaces the selection.
                if (!container.IsSelected)
                {
                    FileList.SelectedItems.Clear();
                    container.IsSelected = true;
                }

                return;
            }
        }

        // A right click on empty space clears the selection, matching the background menu that
        // follows.
        FileList.SelectedItems.Clear();
    }

    /// <summary>
    /// Returns false when no native menu will be shown: on This PC away from a drive tile, in a
    /// folder that no longer exists, or when an item was clicked but nothing is selected. Otherwise
    /// it returns true before the menu opens, and later failures are reported in the status label.
    /// </summary>
    private bool ShowFileListNativeMenu()
    {
        var clicked = _contextItem;

        // In This PC only a drive tile is a path. Any other empty or non-item surface must not
        // fall through to whatever directory happened to remain in CurrentPath.
        if (_viewModel.IsThisPc)
        {
            if (clicked is not { IsDrive: true })
                return false;
        }
        else if (!Directory.Exists(_viewModel.CurrentPath))
        {
            return false;
        }

        var current = _viewModel.CurrentPath;
        // A background menu passes no paths. Only the folder itself is handed to the shell as
        // background.
        var selected = clicked != null ? GetSelectedFileItems() : [];
        var paths = selected.Select(item => item.FullPath).ToList();

        if (clicked != null && paths.Count == 0)
            return false;

        // App-specific rows added to the native menu.
        var extras = new List<ShellMenuExtra>();
        if (clicked == null)
        {
            // Background rows go to the top of the menu.
            extras.Add(new ShellMenuExtra(
                "Refresh",
                () => _ = _viewModel.ReloadAsync(),
                true,
                false,
                ShellMenuPlacement.Top));
            extras.Add(new ShellMenuExtra(
                "Undo delete",
                () => _ = UndoDeleteAsync(),
                RecycleBinShell.CanUndoRecycleBinDelete,
                false,
                ShellMenuPlacement.Top));
        }
        else if (selected.Count == 1 && selected[0].IsDirectory)
        {
            var path = selected[0].FullPath;
            extras.Add(new ShellMenuExtra(
                "Open in new tab",
                () => CreateNewTab(path),
                true,
                false,
                ShellMenuPlacement.AfterOpen));
            extras.Add(new ShellMenuExtra(
                "Open in new window",
                () => WindowManager.OpenNewWindow(path),
                true,
                false,
                ShellMenuPlacement.AfterOpen));
            var pin = BuildQuickAccessPinExtra(path, ShellMenuPlacement.AfterOpen);
            if (pin != null) extras.Add(pin);
        }

        var owner = new WindowInteropHelper(this).Handle;

        var background = clicked == null ? current : null;

        // Run after the current input message.
        Dispatcher.InvokeAsync(() =>
        {
            // A background menu can create new items. Snapshot the folder so a newly created entry
            // can be found once the command ends.
            var entriesBefore = background != null && AppSettings.RenameNewItemsOnCreate
                ? SnapshotFolderEntries(background)
                : null;

            try
            {
                if (!ShellContextMenu.Show(owner, paths, background, verb => HandleNativeFileVerb(verb, selected),
                        clicked == null ? () => FileClipboard.ContainsFiles() : null,
                        clicked == null ? () => FileClipboard.ContainsCopiedFiles() : null,
                        extras,
                        label => AfterNativeFileCommand(background, entriesBefore, label),
                        clicked is { IsDrive: true } ? ["Rename"] : null,
                        WindowsPinLabels))
                {
                    StatusLabel.Text = "Could not show the Windows menu.";
                }
            }
            catch (ShellContextMenu.StartPinRefusedException refused)
            {
                ReportStartPinRefused(refused);
            }
            catch (Exception)
            {
                StatusLabel.Text = "Could not show the Windows menu.";
            }
        });

        return true;
    }

    /// <summary>
    /// Reports that Windows refused the Start pin or unpin command.
    /// </summary>
    private void ReportStartPinRefused(ShellContextMenu.StartPinRefusedException refused)
    {
        StatusLabel.Text = refused.IsUnpin
            ? "Windows would not unpin this item from Start. Use File Explorer instead."
            : "Windows would not pin this item to Start. Use File Explorer instead.";
    }

    /// <summary>
    /// "Pin to Quick access" / "Unpin from Quick access" on a folder right-click menu, routed through
    /// <see cref="NavigationViewModel"/>.
    /// </summary>
    private ShellMenuExtra? BuildQuickAccessPinExtra(string path, ShellMenuPlacement placement)
    {
        if (!Directory.Exists(path))
            return null;

        var existing = _navigationViewModel.FindQuickAccessNode(path);
        if (existing == null)
        {
            return new ShellMenuExtra("Pin to Quick access", () =>
            {
                if (_navigationViewModel.PinQuickAccess(path) == QuickAccessPinOutcome.Pinned)
                    StatusLabel.Text = $"Pinned '{DisplayName(path)}' to Quick access";
            }, true, false, placement);
        }

        if (!_navigationViewModel.IsPinned(existing))
            return null;

        return new ShellMenuExtra("Unpin from Quick access", () =>
        {
            if (_navigationViewModel.UnpinQuickAccess(existing))
                StatusLabel.Text = $"Unpinned '{existing.DisplayName}' from Quick access";
        }, true, false, placement);
    }

    /// <summary>
    /// A new entry is searched for only when both a background folder and a snapshot exist. The
    /// reload then runs without being awaited, carrying that entry and the command label.
    /// </summary>
    private void AfterNativeFileCommand(
        string? folder,
        HashSet<string>? entriesBefore,
        string? label)
    {
        var createdEntry = folder != null && entriesBefore != null
            ? FindSingleCreatedEntry(folder, entriesBefore)
            : null;

        _ = ReloadAfterNativeCommandAsync(folder, createdEntry, label);
    }
}
