/*
 * Handles inline renaming in the file list, the item context-menu commands, and mouse and
 * drag-and-drop behaviour in the navigation tree. Inline rename places a themed TextBox adorner
 * over the item's visible name label. Enter or a late focus loss commits through RenameItemAsync,
 * which checks the name, moves the file or folder, reloads the view and selects the result; Escape
 * cancels. The _inlineRename* fields hold the single open editor, and _closingInlineRename stops
 * focus-loss events raised during teardown from committing again. In the navigation tree, a click
 * navigates only on mouse-up. Moving past the drag threshold starts either a Quick access reorder
 * or a file drag, and drops over the Quick access section reorder it or pin folders at a computed
 * index.
 */
using GUI_App.Core.Shell;
using GUI_App.UI;
using GUI_App.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GUI_App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks the trimmed name, builds the target path in the same parent folder, moves the
        /// item and then reloads so the renamed entry can be selected. Checks that fail show a
        /// warning and return without touching the disk. Move or reload failures are caught at the
        /// end and shown as an error. Example: "  report.txt  " becomes "report.txt", while "name."
        /// is rejected because a trailing dot is not allowed.
        /// </summary>
        private async Task RenameItemAsync(FileSystemItem item, string requestedName)
        {
            var name = requestedName.Trim();
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.EndsWith(' ') || name.EndsWith('.'))
            {
                ThemedMessageBox.Show(
                    this,
                    "Please enter a valid file name.",
                    "Rename",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // This catches path separators and other characters the platform forbids in a file
            // name, so the name cannot reach into another folder.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ThemedMessageBox.Show(
                    this,
                    "The name contains characters that are not allowed.",
                    "Rename",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // GetDirectoryName returns null for a root path such as a drive root, and such an item
            // is left alone without a message.
            var parent = Path.GetDirectoryName(item.FullPath);
            if (parent is null)
            {
                return;
            }

            var newPath = Path.Combine(parent, name);
            // An exact match means nothing changed, so no move and no reload happen.
            if (string.Equals(newPath, item.FullPath, StringComparison.Ordinal))
            {
                return;
            }

            // Example: "C:\a\Foo.txt" renamed to "foo.txt" differs ordinally but matches ignoring
            // case. The existence check is skipped in that case because the match it would find is
            // the item itself.
            var caseOnlyRename = string.Equals(newPath, item.FullPath, StringComparison.OrdinalIgnoreCase);
            if (!caseOnlyRename && (File.Exists(newPath) || Directory.Exists(newPath)))
            {
                ThemedMessageBox.Show(
                    this,
                    $"An item named '{name}' already exists in this folder.",
                    "Rename",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            try
            {
                if (caseOnlyRename)
                {
                    // Windows file systems are case-insensitive, so a direct move may
                    // refuse a case-only rename. Stage through a unique name and then move to the
                    // final casing.
                    var intermediatePath = item.FullPath + ".rename-" + Guid.NewGuid().ToString("N");
                    // The "N" format gives 32 hex digits with no hyphens, so the staging name sits
                    // beside the original in the same folder. The first move has no rollback of
                    // its own; if it fails, the outer catch reports it and the item keeps its
                    // name.
                    if (item.IsDirectory)
                    {
                        Directory.Move(item.FullPath, intermediatePath);
                    }
                    else
                    {
                        File.Move(item.FullPath, intermediatePath);
                    }
                    try
                    {
                        if (item.IsDirectory)
                        {
                            Directory.Move(intermediatePath, newPath);
                        }
                        else
                        {
                            File.Move(intermediatePath, newPath);
                        }
                    }
                    catch
                    {
                        // Roll the item back to its original name on any failure.
                        try
                        {
                            if (item.IsDirectory)
                            {
                                Directory.Move(intermediatePath, item.FullPath);
                            }
                            else
                            {
                                File.Move(intermediatePath, item.FullPath);
                            }
                        }
                        catch
                        {
                            // Best-effort rollback; the original move error is thrown anyway.
                        }

                        // Rethrowing sends the failure to the outer catch, which shows the error
                        // dialog, and the reload and selection steps are skipped.
                        throw;
                    }
                }
                else if (item.IsDirectory)
                {
                    Directory.Move(item.FullPath, newPath);
                }
                else
                {
                    File.Move(item.FullPath, newPath);
                }

                // The list is rebuilt from disk, so the old FileSystemItem is no longer in it. The
                // new entry is found by path, ignoring case, to match the file system's
                // case-insensitive comparison.
                await _viewModel.ReloadAsync();
                var renamed = _viewModel.Items.FirstOrDefault(candidate => string.Equals(candidate.FullPath, newPath, StringComparison.OrdinalIgnoreCase));
                if (renamed is not null)
                {
                    FileList.SelectedItem = renamed;
                    FileList.ScrollIntoView(renamed);
                }

                FocusFileList();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    this,
                    $"Could not rename the item:\n\n{ex.Message}",
                    "Rename",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closing any editor first keeps at most one adorner and one set of event hooks alive.
        /// </summary>
        private void BeginInlineRename(FileSystemItem item)
        {
            CloseInlineRename();

            // Editing a local drive's caption is not file renaming.
            if (item.IsDrive)
            {
                return;
            }

            // All three must be available: a realized row container, a visible name label inside
            // it, and an adorner layer above the list. A virtualized or off-screen row has no
            // container.
            if (FileList.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem container
                && FindFileNameTextBlock(container) is TextBlock nameText
                && AdornerLayer.GetAdornerLayer(FileList) is AdornerLayer layer)
            {
                var adorner = new InlineRenameAdorner(FileList);
                var editor = adorner.Editor;
                editor.Text = GetRenameEditName(item);
                editor.FontSize = nameText.FontSize;
                editor.TextAlignment = nameText.TextAlignment;
                editor.BorderThickness = new Thickness(1);
                // Resource references, rather than fixed brushes, let the editor follow theme
                // changes while it is open.
                editor.SetResourceReference(Control.BackgroundProperty, "TextBoxBackgroundBrush");
                editor.SetResourceReference(Control.ForegroundProperty, "ForegroundBrush");
                editor.SetResourceReference(Control.BorderBrushProperty, "TextBoxBorderBrush");
                editor.SetResourceReference(TextBox.CaretBrushProperty, "ForegroundBrush");

                // Views with icon labels wrap the editor text and grow its height. Other views
                // keep a single-line box.
                var wrapsText = ViewModeInfo.UsesIconLabels(_viewModel.ViewMode);
                adorner.SetWrap(wrapsText);
                // These fields are the shared state that UpdateInlineRenameBounds, the editor
                // handlers and CloseInlineRename read. They are set before the adorner is added
                // and sized.
                _inlineRenameAdorner = adorner;
                _inlineRenameLayer = layer;
                _inlineRenameItem = item;
                _inlineRenameLabel = nameText;
                _inlineRenameWraps = wrapsText;
                layer.Add(adorner);
                UpdateInlineRenameBounds(nameText);
                editor.TextChanged += InlineRename_TextChanged;
                editor.PreviewKeyDown += InlineRename_PreviewKeyDown;
                editor.LostKeyboardFocus += InlineRename_LostKeyboardFocus;
                // Focus and selection wait until ContextIdle, after pending layout and input work.
                // The reference check skips the callback if this editor was closed or replaced
                // meanwhile.
                Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(_inlineRenameAdorner, adorner))
                    {
                        return;
                    }

                    // The open time is recorded when focus is given, so the 300 ms grace window in
                    // the focus-loss handler starts here.
                    _inlineRenameOpenedUtc = DateTime.UtcNow;
                    editor.Focus();
                    Keyboard.Focus(editor);
                    SelectRenameText(editor, item);
                }, DispatcherPriority.ContextIdle);
            }
            else
            {
                RenameItemAsync(item);
            }
        }

        /// <summary>
        /// Positions the editor over the label in FileList coordinates, the element the adorner is
        /// attached to. Example: label at (40,100), 70×18, list 300 wide gives height max(22, 20) =
        /// 22, availableRight max(120, 300−40−8) = 252, and width 70 clamped to [60, 252], which
        /// stays 70.
        /// </summary>
        private void UpdateInlineRenameBounds(TextBlock nameText)
        {
            if (_inlineRenameAdorner is null)
            {
                return;
            }

            var position = nameText.TranslatePoint(new Point(), FileList);
            // A label scrolled partly out of view can report negative coordinates; clamping keeps
            // the editor inside the list.
            var left = Math.Max(0, position.X);
            var top = Math.Max(0, position.Y);
            var height = Math.Max(22, nameText.ActualHeight + 2);
            // The 120 floor keeps this upper bound above the 60 minimum, so Math.Clamp never gets
            // a minimum larger than its maximum.
            var availableRight = Math.Max(120, FileList.ActualWidth - left - 8);
            // A label 8 px wide or less, for example one not yet laid out, gets a default width of
            // 180.
            var width = nameText.ActualWidth > 8 ? nameText.ActualWidth : 180;
            width = Math.Clamp(width, 60, availableRight);
            if (_inlineRenameWraps)
            {
                var wrappedHeight = MeasureWrappedRenameHeight(nameText, _inlineRenameAdorner.Editor.Text, width);
                // Wrapped height is capped at the space left below the label, but never below 22,
                // so the clamp range stays valid.
                var availableHeight = Math.Max(22, FileList.ActualHeight - top - 6);
                height = Math.Clamp(Math.Ceiling(wrappedHeight) + 4, 22, availableHeight);
            }

            _inlineRenameAdorner.SetBounds(new Rect(left, top, width, height));
        }

        /// <summary>
        /// Measures the editor text with a throwaway TextBlock that copies the label's font
        /// settings. The width is reduced by 6, with a floor of 20, so the text wraps where the
        /// bordered editor would. Example: width 70 measures at 64.
        /// </summary>
        private static double MeasureWrappedRenameHeight(TextBlock nameText, string text, double width)
        {
            var measure = new TextBlock
            {
                Text = text,
                FontFamily = nameText.FontFamily,
                FontSize = nameText.FontSize,
                FontStretch = nameText.FontStretch,
                FontStyle = nameText.FontStyle,
                FontWeight = nameText.FontWeight,
                TextAlignment = nameText.TextAlignment,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None
            };
            measure.Measure(new Size(Math.Max(20, width - 6), double.PositiveInfinity));
            return measure.DesiredSize.Height;
        }

        /// <summary>
        /// Only wrapping editors change size as the user types; single-line editors keep the bounds
        /// set when they opened.
        /// </summary>
        private void InlineRename_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_inlineRenameWraps && _inlineRenameLabel is { } nameText)
            {
                UpdateInlineRenameBounds(nameText);
            }
        }

        /// <summary>
        /// Selects only the base name so typing replaces it and keeps the extension. Example:
        /// "report.final.txt" has its last dot at 12, so "report.final" is selected. ".gitignore"
        /// (dot at 0) and "file." (dot last) select everything, as do folders and the case where
        /// extensions are hidden.
        /// </summary>
        private static void SelectRenameText(TextBox editor, FileSystemItem item)
        {
            if (item.IsDirectory || !ExplorerOptions.Instance.ShowFileExtensions)
            {
                editor.SelectAll();
                return;
            }

            var text = editor.Text;
            var extensionStart = text.LastIndexOf('.');
            if (extensionStart > 0 && extensionStart < text.Length - 1)
            {
                editor.Select(0, extensionStart);
            }
            else
            {
                editor.SelectAll();
            }
        }

        private void InlineRename_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled stops Enter and Escape from also reaching the list's own
                // key handling.
                e.Handled = true;
                CommitInlineRename();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelInlineRename();
            }
        }

        private void InlineRename_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // CloseInlineRename removes the focused editor, which can raise this event. The flag
            // stops that from being taken as a commit.
            if (_closingInlineRename)
            {
                return;
            }

            // Click-triggered editing can receive a transient global focus-loss
            // event while the mouse capture and keyboard focus are changing.
            // Reclaim focus once instead of committing and reopening the editor.
            if ((DateTime.UtcNow - _inlineRenameOpenedUtc).TotalMilliseconds < 300)
            {
                // Input priority runs the refocus soon after the focus change settles. The
                // callback checks again because the editor may have been closed by then.
                Dispatcher.InvokeAsync(() =>
                {
                    if (_closingInlineRename || _inlineRenameAdorner is null)
                    {
                        return;
                    }

                    var editor = _inlineRenameAdorner.Editor;
                    editor.Focus();
                    Keyboard.Focus(editor);
                }, DispatcherPriority.Input);
                return;
            }

            CommitInlineRename();
        }

        /// <summary>
        /// The text is read before CloseInlineRename, which clears the adorner and item fields. The
        /// rename runs without being awaited; its own catch shows any failure.
        /// </summary>
        private void CommitInlineRename()
        {
            if (_closingInlineRename || _inlineRenameAdorner is null || _inlineRenameItem is not { } item)
            {
                return;
            }

            var name = BuildRenameName(item, _inlineRenameAdorner.Editor.Text);

            CloseInlineRename();
            _ = RenameItemAsync(item, name);
        }

        private void CancelInlineRename()
        {
            if (_inlineRenameAdorner is null)
            {
                return;
            }

            CloseInlineRename();
            FocusFileList();
        }

        /// <summary>
        /// Handlers are removed before the adorner leaves the layer, and the fields are cleared so
        /// later Close, Commit or Cancel calls do nothing. The finally resets the guard flag even
        /// if removal throws.
        /// </summary>
        private void CloseInlineRename()
        {
            if (_inlineRenameAdorner is null)
            {
                return;
            }

            _closingInlineRename = true;
            try
            {
                var editor = _inlineRenameAdorner.Editor;
                editor.TextChanged -= InlineRename_TextChanged;
                editor.PreviewKeyDown -= InlineRename_PreviewKeyDown;
                editor.LostKeyboardFocus -= InlineRename_LostKeyboardFocus;
                _inlineRenameLayer?.Remove(_inlineRenameAdorner);
                _inlineRenameAdorner = null;
                _inlineRenameLayer = null;
                _inlineRenameItem = null;
                _inlineRenameLabel = null;
                _inlineRenameWraps = false;
            }
            finally
            {
                _closingInlineRename = false;
            }
        }

        /// <summary>
        /// Depth-first search that checks each child before its descendants and returns the first
        /// visible TextBlock tagged "FileNameText". The visibility check passes over name labels
        /// that the current view mode has hidden. It returns null when no such label exists.
        /// </summary>
        private static TextBlock FindFileNameTextBlock(DependencyObject root)
        {
            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock textBlock
                    && textBlock.Tag as string == "FileNameText"
                    && textBlock.IsVisible)
                {
                    return textBlock;
                }

                if (FindFileNameTextBlock(child) is { } nested)
                {
                    return nested;
                }
            }

            return null;
        }

        private void ContextCopy_Click(object sender, RoutedEventArgs e)
        {
            CopySelectionToClipboard(false);
        }

        private void ContextCut_Click(object sender, RoutedEventArgs e)
        {
            CopySelectionToClipboard(true);
        }

        private void ContextOpen_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextItem() is { } item)
            {
                OpenItem(item);
            }
        }

        private void ContextOpenLocation_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextItem() is not { } item)
            {
                return;
            }

            try
            {
                ShellActions.OpenFileLocation(item.FullPath);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    this,
                    $"Could not open the file location:\n\n{ex.Message}",
                    "Open file location",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ContextOpenInNewTab_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextItem() is not { } item)
            {
                return;
            }

            // A folder opens itself and a file opens its parent folder. A root path gives null,
            // and then no tab or window is opened.
            var folder = GetFolderForItem(item);
            if (folder is not null)
            {
                CreateNewTab(folder);
            }
        }

        private void ContextOpenInNewWindow_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextItem() is not { } item)
            {
                return;
            }

            var folder = GetFolderForItem(item);
            if (folder is not null)
            {
                WindowManager.OpenNewWindow(folder);
            }
        }

        private static string GetFolderForItem(FileSystemItem item)
        {
            return item.IsDirectory ? item.FullPath : Path.GetDirectoryName(item.FullPath);
        }

        private void ContextRename_Click(object sender, RoutedEventArgs e)
        {
            // Rename acts only when exactly one item is selected, unlike the other commands, which
            // use the context item or the whole selection.
            if (GetSingleSelectedItem() is { } item)
            {
                StartRename(item);
            }
        }

        private void ContextDelete_Click(object sender, RoutedEventArgs e)
        {
            _ = DeleteItemsAsync(GetSelectedFileItems(), false);
        }

        private void ContextProperties_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextItem() is not { } item)
            {
                return;
            }

            try
            {
                ShellActions.ShowProperties(new WindowInteropHelper(this).Handle, item.FullPath);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    this,
                    $"Could not open properties:\n\n{ex.Message}",
                    "Properties",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ContextPaste_Click(object sender, RoutedEventArgs e)
        {
            _ = PasteAsync();
        }

        private void ContextNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the toolbar handler with new event args, so both entry points create folders
            // the same way.
            NewFolderButton_Click(this, new RoutedEventArgs());
        }

        private async void NavItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded is a bubbling routed event; marking it handled keeps ancestor TreeViewItems
            // from reacting to a child's expansion. Children load lazily on first expansion.
            if (sender is TreeViewItem item && item.DataContext is NavigationNode node)
            {
                e.Handled = true;
                await _navigationViewModel.LoadChildrenAsync(node);
            }
        }

        private void ToggleQuickAccessPin_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var isPinned = _navigationViewModel.ToggleQuickAccessOrderPinned();
            ResetStatusMessageAppearance();
            StatusLabel.Text = isPinned ? "Quick access folder order pinned" : "Quick access folder order unpinned";
        }

        /// <summary>
        /// Shows the warning in a fixed error colour for 4 seconds. The timer is created once and
        /// restarted on each call, so repeated warnings extend the display instead of stacking.
        /// </summary>
        private void ShowQuickAccessOrderPinnedMessage()
        {
            _statusErrorTimer?.Stop();
            StatusLabel.Text = "Quick access is pinned. Unpin it to move folders.";
            StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(229, 72, 77));

            if (_statusErrorTimer is null)
            {
                _statusErrorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _statusErrorTimer.Tick += (_, _) => ResetStatusMessageAppearance();
            }

            _statusErrorTimer.Start();
        }

        private void ResetStatusMessageAppearance()
        {
            _statusErrorTimer?.Stop();
            // The resource reference replaces the local error brush, so the label follows the
            // theme again.
            StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, "SubtleForegroundBrush");
        }

        /// <summary>
        /// Clicks on expander toggles or buttons inside rows are ignored so they never start
        /// navigation or a drag. Navigation is only remembered here and runs on mouse-up. Sections
        /// and drives can be clicked, but only nodes with a path can be dragged.
        /// </summary>
        private void NavigationTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _navigationDragStartPoint = null;
            _navigationDragNode = null;
            _pendingNavigationNode = null;
            if (e.OriginalSource is not DependencyObject source
                || source is Visual && (IsWithin<ToggleButton>(source) || IsWithin<Button>(source)))
            {
                return;
            }

            if (FindTreeViewItem(source) is { DataContext: NavigationNode node }
                && !node.IsPlaceholder)
            {
                _pendingNavigationNode = node;
                if (!node.IsSection && !node.IsDrive && !string.IsNullOrEmpty(node.FullPath))
                {
                    _navigationDragStartPoint = e.GetPosition(NavigationTree);
                    _navigationDragNode = node;
                }
            }
        }

        private void NavigationTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The pending node is cleared when a drag starts, so a release that ends a drag does
            // not also navigate.
            var node = _pendingNavigationNode;
            _pendingNavigationNode = null;
            _navigationDragStartPoint = null;
            _navigationDragNode = null;
            if (node is not null)
            {
                _ = NavigateToNavigationNodeAsync(node);
            }
        }

        private void NavigationTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_navigationDragStartPoint is not { } startPoint
                || _navigationDragNode is not { } node
                || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(NavigationTree);
            // The drag starts only once movement reaches the system drag distance on at least one
            // axis.
            if (Math.Abs(position.X - startPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - startPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _navigationDragStartPoint = null;
            _navigationDragNode = null;
            _pendingNavigationNode = null;
            var isQuickAccess = _navigationViewModel.IsQuickAccess(node);
            if (isQuickAccess && _navigationViewModel.IsQuickAccessOrderPinned)
            {
                ShowQuickAccessOrderPinnedMessage();
                return;
            }

            // Quick access entries are dragged as an internal reorder object that allows Move
            // only. Other folders are dragged as a file path that shell drop targets can move,
            // copy or link.
            var data = isQuickAccess
                ? new DataObject(NavigationReorderFormat, node)
                : new DataObject(DataFormats.FileDrop, new[] { node.FullPath });
            if (!isQuickAccess)
            {
                _internalDrag = true;
            }

            try
            {
                // DoDragDrop blocks until the drop finishes, so the finally clears the
                // internal-drag flag and the drop feedback after the whole operation.
                DragDrop.DoDragDrop(
                    NavigationTree,
                    data,
                    isQuickAccess ? DragDropEffects.Move : DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link);
            }
            finally
            {
                if (!isQuickAccess)
                {
                    _internalDrag = false;
                }

                ClearNavigationDropFeedback();
            }
        }

        private void NavigationTree_DragOver(object sender, DragEventArgs e)
        {
            // A Quick access reorder target is checked first; otherwise a folder drop over the
            // section gets a Link effect for pinning. All other positions refuse the drop and
            // clear feedback.
            if (TryGetNavigationDropTarget(e, out var container, out _, out var insertAfter))
            {
                SetNavigationPinTarget(null);
                e.Effects = DragDropEffects.Move;
                SetNavigationDropTarget(container, insertAfter);
                e.Handled = true;
            }
            else if (GetQuickAccessPinDrop(e) is { } pinDrop)
            {
                e.Effects = DragDropEffects.Link;
                SetNavigationPinTarget(pinDrop.SectionRow);
                SetNavigationDropTarget(pinDrop.LineRow, pinDrop.InsertAfter);
                e.Handled = true;
            }
            else
            {
                SetNavigationPinTarget(null);
                e.Effects = DragDropEffects.None;
                ClearNavigationDropFeedback();
                e.Handled = true;
            }
        }

        private void NavigationTree_DragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer moves between child elements. Feedback is
            // cleared only when the pointer is really outside the tree's bounds.
            if (!new Rect(NavigationTree.RenderSize).Contains(e.GetPosition(NavigationTree)))
            {
                ClearNavigationDropFeedback();
            }
        }

        private void NavigationTree_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // The pinned check comes first, so a reorder dropped while the order is pinned shows
            // the warning instead of moving anything.
            if (e.Data.GetData(NavigationReorderFormat) is NavigationNode && _navigationViewModel.IsQuickAccessOrderPinned)
            {
                ShowQuickAccessOrderPinnedMessage();
            }
            else if (TryGetNavigationDropTarget(e, out _, out var target, out var insertAfter)
                && e.Data.GetData(NavigationReorderFormat) is NavigationNode dragged)
            {
                _navigationViewModel.MoveQuickAccessTo(dragged, target, insertAfter);
            }
            else if (GetQuickAccessPinDrop(e) is { } pinDrop
                && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                PinDroppedFolders(paths, pinDrop.InsertIndex);
            }

            ClearNavigationDropFeedback();
        }

        /// <summary>
        /// Returns null for reorder drags, drops with no file paths, a section not yet laid out, a
        /// pointer left of, above or below the section row, and drops with no existing folder. The
        /// section row's container also holds its expanded children, so its height covers the whole
        /// list.
        /// </summary>
        private QuickAccessPinDrop? GetQuickAccessPinDrop(DragEventArgs e)
        {
            if (e.Data.GetData(NavigationReorderFormat) is not null
                || _navigationViewModel.QuickAccessSection is not { } section
                || e.Data.GetData(DataFormats.FileDrop) is not string[] paths
                || paths.Length == 0)
            {
                return null;
            }

            if (NavigationTree.ItemContainerGenerator.ContainerFromItem(section) is not TreeViewItem sectionRow
                || sectionRow.ActualHeight <= 0)
            {
                return null;
            }

            var sectionPoint = e.GetPosition(sectionRow);
            if (sectionPoint.X < 0 || sectionPoint.Y < 0 || sectionPoint.Y > sectionRow.ActualHeight)
            {
                return null;
            }

            if (!paths.Any(path => !string.IsNullOrEmpty(path) && Directory.Exists(path)))
            {
                return null;
            }

            var hoveredNode = GetHoveredNavigationNode(e);
            // Walks up until it reaches the section itself or one of the section's direct
            // children, so hovering a nested node counts as hovering its top-level Quick access
            // entry.
            while (hoveredNode is not null && !ReferenceEquals(hoveredNode, section) && !ReferenceEquals(hoveredNode.Parent, section))
            {
                hoveredNode = hoveredNode.Parent;
            }

            if (ReferenceEquals(hoveredNode, section))
            {
                // Hovering the section header inserts at index 0, with the line shown before the
                // first child.
                var first = sectionRow.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                return new QuickAccessPinDrop(sectionRow, first, false, 0);
            }

            if (hoveredNode is null)
            {
                // When no hovered node reaches the section, the folders are appended at Count,
                // with the line after the last child, or no line when the section is empty.
                var lastIndex = section.Children.Count - 1;
                var last = lastIndex >= 0
                    ? sectionRow.ItemContainerGenerator.ContainerFromIndex(lastIndex) as TreeViewItem
                    : null;
                return new QuickAccessPinDrop(sectionRow, last, true, section.Children.Count);
            }

            var target = FindNavigationRow(e.OriginalSource as DependencyObject, hoveredNode)
                ?? sectionRow.ItemContainerGenerator.ContainerFromItem(hoveredNode) as TreeViewItem;
            var targetIndex = section.Children.IndexOf(hoveredNode);
            if (target is null || targetIndex < 0)
            {
                return null;
            }

            // The template's "Row" part is used when present so the half-height split measures
            // just the row and not the expanded children under it. Example: child index 2, row
            // height 24, pointer Y 15 > 12 gives insertAfter and index 3.
            var row = target.Template?.FindName("Row", target) as FrameworkElement;
            var pointerY = row is not null ? e.GetPosition(row).Y : e.GetPosition(target).Y;
            var rowHeight = row?.ActualHeight ?? target.ActualHeight;
            var insertAfter = pointerY > rowHeight / 2;
            return new QuickAccessPinDrop(sectionRow, target, insertAfter, targetIndex + (insertAfter ? 1 : 0));
        }

        private NavigationNode GetHoveredNavigationNode(DragEventArgs e)
        {
            // A drag from another application may report an original source outside any
            // TreeViewItem, so the pointer position is hit-tested instead.
            var source = e.OriginalSource as DependencyObject;
            if (source is null || FindTreeViewItem(source) is null)
            {
                source = NavigationTree.InputHitTest(e.GetPosition(NavigationTree)) as DependencyObject;
            }

            return source is not null
                && FindTreeViewItem(source) is { DataContext: NavigationNode node }
                ? node
                : null;
        }

        private static TreeViewItem FindNavigationRow(DependencyObject source, NavigationNode node)
        {
            // Use the actual container for the hovered object, ignoring template parts.
            while (source is not null)
            {
                if (source is TreeViewItem item && ReferenceEquals(item.DataContext, node))
                {
                    return item;
                }

                // VisualTreeHelper.GetParent accepts only visuals. Content elements such as text
                // runs are climbed through their logical parents instead.
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }

            return null;
        }
    }
}
