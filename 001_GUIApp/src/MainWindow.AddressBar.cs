/*
 * Manages the window's tabs, the auto-hiding top menu, the address bar with its breadcrumb trail
 * and path editor, and mouse handling in the file list. Tab operations detach a tab's view model
 * before removing it, then pass a neighbour to SetActiveTab. Two dispatcher timers delay showing
 * and hiding the menu, and the shared _menuVisible flag keeps animations from restarting. A press
 * on a row stores a pending click in the _pendingClick fields. The matching release reads and
 * clears them, then decides between a drag, collapsing the selection, opening the item and a
 * slow-click rename.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using GUI_App.UI;
using GUI_App.Core.Models;
using GUI_App.Core.Shell;

namespace GUI_App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A pinned tab gets its current path as LockedPath when PinLocksTabToPath is on. Every other
    /// tab, and any pinned tab with no path yet, gets an empty string. Call this again after the
    /// pin state or the setting changes.
    /// </summary>
    internal void RefreshPinnedTabLocks()
    {
        foreach (var tab in _tabs)
        {
            var shouldLock = tab.IsPinned && AppSettings.PinLocksTabToPath
                && !string.IsNullOrEmpty(tab.ViewModel.CurrentPath);
            tab.ViewModel.LockedPath = shouldLock ? tab.ViewModel.CurrentPath : string.Empty;
        }
    }

    private void CloseTab(FileTab tab)
    {
        if (tab.IsPinned)
        {
            StatusLabel.Text = "Unpin the tab before closing it.";
            return;
        }

        // Closing the only tab closes the whole window rather than leaving the tab strip empty.
        if (_tabs.Count == 1)
        {
            Close();
            return;
        }

        var index = _tabs.IndexOf(tab);
        if (index < 0) return;
        // Whether the tab was active, and its old index, are read before removal because the next
        // active tab is chosen from that index.
        var wasActive = tab == _activeTab;
        tab.ViewModel.Detach();
        _tabs.Remove(tab);
        if (wasActive)
        {
            // The tab that slid into the removed index becomes active, or the new last tab if the
            // removed one was last. For example, closing index 2 of three tabs selects index 1.
            var next = Math.Min(index, _tabs.Count - 1);
            TabStrip.SelectedItem = _tabs[next];
            SetActiveTab(_tabs[next]);
        }
    }

    private void CancelAllTabs()
    {
        foreach (var t in _tabs) t.ViewModel.Detach();
    }

    private void CloseOtherTabs(FileTab keep)
    {
        var closed = 0;
        var skippedPinned = 0;
        // The loop runs over a copy because tabs are removed from _tabs inside it.
        foreach (var tab in _tabs.ToList())
        {
            if (tab == keep) continue;
            if (tab.IsPinned)
            {
                skippedPinned++;
                continue;
            }

            tab.ViewModel.Detach();
            _tabs.Remove(tab);
            closed++;
        }

        // keep becomes the active tab even if it was not active before.
        TabStrip.SelectedItem = keep;
        SetActiveTab(keep);
        // The message counts closed tabs, and skipped pinned tabs when there are any, for example
        // "Closed 3 other tabs; 1 pinned tab stays open."
        var closedText = closed == 1 ? "Closed 1 other tab" : $"Closed {closed} other tabs";
        if (skippedPinned == 0)
        {
            StatusLabel.Text = closedText + '.';
        }
        else
        {
            var kept = skippedPinned == 1 ? "1 pinned tab stays open" : $"{skippedPinned} pinned tabs stay open";
            StatusLabel.Text = closedText + "; " + kept + '.';
        }
    }

    private void DuplicateTab(FileTab source)
    {
        // The copy takes view mode, sort and search text from the source, but loads its folder on
        // its own through StartTabAsync.
        var model = new FileBrowserViewModel();
        model.CopyViewModeFrom(source.ViewModel);
        model.CopySortFrom(source.ViewModel);
        model.SearchText = source.ViewModel.SearchText;
        var tab = new FileTab(model);
        var index = _tabs.IndexOf(source);
        // The copy is inserted right after its source, or appended if the source is no longer in
        // the list.
        if (index < 0) _tabs.Add(tab);
        else _tabs.Insert(index + 1, tab);
        TabStrip.SelectedItem = tab;
        SetActiveTab(tab);
        var path = source.ViewModel.CurrentPath;
        // A source with no folder yet passes null as the start path.
        StartTabAsync(model, string.IsNullOrEmpty(path) ? null : path); // fire-and-forget load
    }

    internal SavedWindowSession CaptureSession()
    {
        var tabs = new List<SavedTabSession>(_tabs.Count);
        foreach (var t in _tabs)
        {
            var path = t.ViewModel.CurrentPath ?? string.Empty;
            // Tabs without a path are left out of the saved session.
            if (!string.IsNullOrWhiteSpace(path))
                tabs.Add(new SavedTabSession { Path = path, IsPinned = t.IsPinned });
        }

        // ActiveTab indexes the filtered list, so only tabs with a path before the active one are
        // counted. For example, tabs [A, empty, B, C] with C active give 2, which is C's place in
        // [A, B, C].
        var active = 0;
        if (_activeTab is { } current && tabs.Count > 0)
        {
            var selected = _tabs.IndexOf(current);
            for (var i = 0; i < selected && i < _tabs.Count; i++)
                if (!string.IsNullOrWhiteSpace(_tabs[i].ViewModel.CurrentPath)) active++;
            // The clamp covers an active tab that has no path itself. If it is last, the count
            // equals tabs.Count and is pulled back to the last saved entry.
            active = Math.Clamp(active, 0, tabs.Count - 1);
        }
        return new SavedWindowSession { Tabs = tabs, ActiveTab = active };
    }

    private void UpdateWindowTitle()
    {
        var folder = _viewModel.TabTitle;
        Title = string.IsNullOrEmpty(folder)
            ? "Pelnetia File Manager"
            : folder + " - Pelnetia File Manager";
    }

    private void SyncSearchBox()
    {
        // The flag stops SearchBox_TextChanged from restarting the search timer for this
        // programmatic change.
        _suppressSearchChange = true;
        SearchBox.Text = _viewModel.SearchText;
        _suppressSearchChange = false;
    }

    private void FocusFileList()
    {
        // Focus is queued rather than applied synchronously so that it lands
        // after the control that currently owns focus has finished its update.
        Dispatcher.InvokeAsync(() =>
        {
            FileList.Focus();
            Keyboard.Focus(FileList);
        }, DispatcherPriority.Input);
    }

    private void InitializeAutoHideMenu()
    {
        // The menu opens only after 400 ms of hovering over the sensor, and only if the pointer is
        // still there when the timer fires.
        _menuShowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _menuShowTimer.Tick += (_, _) =>
        {
            _menuShowTimer.Stop();
            if (MenuHoverSensor.IsMouseOver) ShowAutoHideMenu();
        };
        // Hiding waits 220 ms. It is abandoned if the menu is already hidden, a submenu is open,
        // or the pointer is back over the menu or the sensor.
        _menuHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _menuHideTimer.Tick += (_, _) =>
        {
            _menuHideTimer.Stop();
            if (!_menuVisible || AnySubmenuOpen(AutoHideMenu) || IsPointerOverMenuArea()) return;
            HideAutoHideMenu();
        };

        // The handlers are attached to the menu with AddHandler, so click and submenu events from
        // any nested item bubble up to them.
        AutoHideMenu.AddHandler(System.Windows.Controls.MenuItem.ClickEvent,
            new RoutedEventHandler(AutoHideMenu_ItemClick));
        // Opening a submenu cancels a pending hide, so the menu does not vanish while the submenu
        // is in use.
        AutoHideMenu.AddHandler(System.Windows.Controls.MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler((_, _) => _menuHideTimer?.Stop()));
        AutoHideMenu.AddHandler(System.Windows.Controls.MenuItem.SubmenuClosedEvent,
            new RoutedEventHandler((_, _) => { if (!IsPointerOverMenuArea()) ScheduleHideMenu(); }));
    }

    private void MenuHoverSensor_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _menuHideTimer?.Stop();
        if (!_menuVisible) _menuShowTimer?.Start();
    }

    private void MenuHoverSensor_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _menuShowTimer?.Stop();
        if (_menuVisible) ScheduleHideMenu();
    }

    private void AutoHideMenuHost_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => _menuHideTimer?.Stop();

    private void AutoHideMenuHost_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!MenuHoverSensor.IsMouseOver) ScheduleHideMenu();
    }

    private void AutoHideMenu_ItemClick(object sender, RoutedEventArgs e)
    {
        // Only leaf items hide the menu. Clicking an item that has children just opens its
        // submenu.
        if (e.Source is System.Windows.Controls.MenuItem { Items.Count: 0 })
            HideAutoHideMenu(immediate: true);
    }

    private void ShowAutoHideMenu()
    {
        // The flag makes repeat calls do nothing, so the slide-in does not restart.
        if (_menuVisible) return;
        _menuVisible = true;
        _menuHideTimer?.Stop();
        AutoHideMenuHost.Visibility = Visibility.Visible;
        AutoHideMenuHost.Opacity = 1;
        // The host's RenderTransform is cast to TranslateTransform. The menu slides from 48 units
        // above into place while fading in.
        var transform = (TranslateTransform)AutoHideMenuHost.RenderTransform;
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
            -48, 0, TimeSpan.FromMilliseconds(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        AutoHideMenuHost.BeginAnimation(OpacityProperty, new DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds(120)));
    }

    private void ScheduleHideMenu()
    {
        _menuHideTimer?.Stop();
        // Stop followed by Start restarts the interval, so each new leave pushes the hide back by
        // the full 220 ms.
        _menuHideTimer?.Start();
    }

    private void HideAutoHideMenu(bool immediate = false)
    {
        if (!_menuVisible) return;
        _menuVisible = false;
        _menuShowTimer?.Stop();
        _menuHideTimer?.Stop();
        // An immediate hide still runs a zero-length animation, so the Completed handler does the
        // final hiding in both cases.
        var duration = TimeSpan.FromMilliseconds(immediate ? 0 : 120);
        var fade = new DoubleAnimation(1, 0, duration);
        fade.Completed += (_, _) =>
        {
            // If the menu was shown again before the fade finished, it is left alone. Otherwise
            // the animation is removed so the local Opacity of 0 applies, and Hidden keeps the
            // host's layout space.
            if (_menuVisible) return;
            AutoHideMenuHost.BeginAnimation(OpacityProperty, null);
            AutoHideMenuHost.Opacity = 0;
            AutoHideMenuHost.Visibility = Visibility.Hidden;
        };
        AutoHideMenuHost.BeginAnimation(OpacityProperty, fade);
        var transform = (TranslateTransform)AutoHideMenuHost.RenderTransform;
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(transform.Y, -48, duration));
    }

    private bool IsPointerOverMenuArea() =>
        AutoHideMenuHost.IsMouseOver || MenuHoverSensor.IsMouseOver;

    /// <summary>
    /// Walks the item tree recursively. Children that are not MenuItems, such as separators, are
    /// skipped.
    /// </summary>
    private static bool AnySubmenuOpen(ItemsControl parent)
    {
        foreach (var child in parent.Items)
        {
            if (child is not System.Windows.Controls.MenuItem item) continue;
            if (item.IsSubmenuOpen || AnySubmenuOpen(item)) return true;
        }
        return false;
    }

    private async void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The menu is hidden before the folder dialog opens.
        HideAutoHideMenu(immediate: true);
        await PickFolderAsync();
    }

    private async void MenuRefresh_Click(object sender, RoutedEventArgs e)
    {
        HideAutoHideMenu(immediate: true);
        await _viewModel.ReloadAsync();
        FocusFileList();
    }

    private void MenuFolderOptions_Click(object sender, RoutedEventArgs e)
    {
        HideAutoHideMenu(immediate: true);
        new FolderOptionsWindow { Owner = this }.ShowDialog();
    }

    private async Task PickFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Open folder",
            Multiselect = false
        };

        // ShowDialog returns false or null when cancelled; only an explicit true navigates.
        if (dialog.ShowDialog(this) == true)
        {
            await _viewModel.NavigateAsync(dialog.FolderName);
            FocusFileList();
        }
    }

    private async void BackButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.GoBackAsync();
        FocusFileList();
    }

    private async void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.GoForwardAsync();
        FocusFileList();
    }

    private async void UpButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.GoUpAsync();
        FocusFileList();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.ReloadAsync();
        FocusFileList();
    }

    private void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        AddressBox.SelectAll();
    }

    private async void AddressBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Edit mode ends only after navigation finishes. That way SetAddressEditMode refills the
        // box from the new CurrentPath.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await _viewModel.NavigateAsync(AddressBox.Text);
            SetAddressEditMode(false);
            FocusFileList();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            SetAddressEditMode(false);
            FocusFileList();
        }
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press anywhere outside the address bar and the edit button ends editing without
        // navigating.
        if (AddressBox.Visibility != Visibility.Visible ||
            AddressBarHost.IsMouseOver ||
            EditPathButton.IsMouseOver)
        {
            return;
        }

        SetAddressEditMode(false);
    }

    private void EditPathButton_Click(object sender, RoutedEventArgs e)
    {
        if (AddressBox.Visibility == Visibility.Visible)
        {
            SetAddressEditMode(false);
            FocusFileList();
        }
        else
        {
            SetAddressEditMode(true);
        }
    }

    private void SetAddressEditMode(bool editing)
    {
        if (editing)
        {
            // SetCurrentValue sets the text without replacing any binding on the TextBox.
            AddressBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty, _viewModel.CurrentPath);
            AddressBox.Visibility = Visibility.Visible;
            BreadcrumbScroller.Visibility = Visibility.Collapsed;
            FullPathHost.Visibility = Visibility.Collapsed;
            EditPathButton.Visibility = Visibility.Collapsed;
            AddressBox.Focus();
            AddressBox.SelectAll();
        }
        else
        {
            AddressBox.Visibility = Visibility.Collapsed;
            EditPathButton.Visibility = Visibility.Visible;
            UpdateAddressDisplay();
            // Refilling the box from CurrentPath on exit throws away any text that was not
            // submitted.
            AddressBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty, _viewModel.CurrentPath);
        }
    }

    private void UpdateAddressDisplay()
    {
        // While the path is being edited, the breadcrumb and full-path views stay collapsed.
        // Leaving edit mode calls this method again to restore them.
        if (AddressBox.Visibility == Visibility.Visible) return;
        var showFullPath = ExplorerOptions.Instance.ShowFullPathInAddressBar;
        FullPathHost.Visibility = showFullPath ? Visibility.Visible : Visibility.Collapsed;
        BreadcrumbScroller.Visibility = showFullPath ? Visibility.Collapsed : Visibility.Visible;
        UpdateBreadcrumbDisplay();
    }

    private void AddressBarHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateBreadcrumbDisplay();

    private void UpdateBreadcrumbDisplay()
    {
        // Does nothing before layout has given the host a width, or before a view model exists.
        if (_viewModel is null || AddressBarHost.ActualWidth <= 0) return;
        TrimBreadcrumbsToWidth(AddressBarHost.ActualWidth);
    }

    /// <summary>
    /// Shows every crumb if they all fit. Otherwise it takes crumbs from the end, nearest folder
    /// first, into the width left after the ellipsis button, and stops at the first one that would
    /// overflow. At least one crumb is always shown. For example, with width 300, ellipsis 30 and
    /// end widths 120, 100, 90: 120 and 100 fit in 270, so only those two are shown.
    /// </summary>
    private void TrimBreadcrumbsToWidth(double availableWidth)
    {
        var all = _viewModel.Breadcrumbs;
        VisibleBreadcrumbs.Clear();
        if (all.Count == 0)
        {
            BreadcrumbOverflowButton.Visibility = Visibility.Collapsed;
            return;
        }

        double totalWidth = 0;
        foreach (var s in all) totalWidth += MeasureBreadcrumb(s.Name);

        if (totalWidth <= availableWidth)
        {
            foreach (var s in all) VisibleBreadcrumbs.Add(s);
            BreadcrumbOverflowButton.Visibility = Visibility.Collapsed;
            return;
        }

        var widthForCrumbs = availableWidth - BreadcrumbEllipsisWidth;
        var used = 0.0;
        var take = 0;
        for (var i = all.Count - 1; i >= 0; i--)
        {
            var w = MeasureBreadcrumb(all[i].Name);
            if (take > 0 && used + w > widthForCrumbs) break;
            used += w;
            take++;
        }

        for (var i = all.Count - take; i < all.Count; i++) VisibleBreadcrumbs.Add(all[i]);
        BreadcrumbOverflowButton.Visibility = Visibility.Visible;
    }

    private double MeasureBreadcrumb(string text)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight, BreadcrumbTypeface, FontSize,
            System.Windows.Media.Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // A crumb's width is its text width plus fixed padding and separator allowances.
        // PixelsPerDip measures the text at the window's current DPI.
        return ft.WidthIncludingTrailingWhitespace + BreadcrumbTextPadding + BreadcrumbSeparatorWidth;
    }

    private void BreadcrumbOverflow_Click(object sender, RoutedEventArgs e)
    {
        // The visible crumbs are always the tail of the list, so the hidden ones are the first
        // hiddenCount entries.
        var hiddenCount = _viewModel.Breadcrumbs.Count - VisibleBreadcrumbs.Count;
        if (hiddenCount <= 0) return;

        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = BreadcrumbOverflowButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        for (var i = 0; i < hiddenCount; i++)
        {
            var segment = _viewModel.Breadcrumbs[i];
            var item = new System.Windows.Controls.MenuItem { Header = segment.Name };
            item.Click += (_, _) => _viewModel.NavigateAsync(segment.FullPath);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void FullPathText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SetAddressEditMode(true);
        e.Handled = true;
    }

    private void ExplorerOptions_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExplorerOptions.ShowFullPathInAddressBar))
        {
            UpdateAddressDisplay();
        }
        if (e.PropertyName == nameof(ExplorerOptions.AlwaysShowIcons))
        {
            IconBehavior.RefreshAll();
        }
    }

    private async void Breadcrumb_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BreadcrumbSegment segment })
        {
            await _viewModel.NavigateAsync(segment.FullPath);
            FocusFileList();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Programmatic changes are ignored. Each keystroke restarts _searchTimer, so it ticks one
        // interval after the last keystroke.
        if (_suppressSearchChange || _searchTimer is null) return;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SearchBox.Clear();
        FocusFileList();
    }

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var count = FileList.SelectedItems.Count;
        // N0 adds digit grouping, for example "1,234 selected" in an English culture.
        _viewModel.SelectionText = count switch
        {
            0 => string.Empty,
            1 => "1 selected",
            _ => $"{count:N0} selected"
        };
    }

    private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Each press first clears drag and pending-click state, so leftovers from an earlier press
        // cannot affect this one.
        _dragStartPoint = null;
        ClearPendingClick();

        if (e.OriginalSource is not DependencyObject src) return;

        // ContainerFromElement finds the row that holds the pressed element. A press on a row
        // records a pending click for the release to complete.
        if (ItemsControl.ContainerFromElement(FileList, src) is System.Windows.Controls.ListViewItem viewItem)
        {
            EndMarquee();  // safety net if a mouse-up was missed
            if (viewItem.DataContext is FileSystemItem item)
            {
                _pendingClickItem = item;
                _pendingClickPoint = e.GetPosition(FileList);
                _pendingClickOnName = IsOnFileNameText(src);
                _pendingClickWasDouble = e.ClickCount >= 2;
                // This is worked out during the preview press, while the selection and last-click
                // data are still as they were before this press.
                _pendingClickIsRename = IsSecondClickRename(item, src);
                // Drives get no drag start point, so they cannot be dragged.
                if (!item.IsDrive) _dragStartPoint = _pendingClickPoint;

                // Explorer behavior: pressing a row that's part of a multi-selection
                // keeps the selection so a drag can move/copy the whole set; the
                // selection collapses to this row on release if no drag happened.
                if (viewItem.IsSelected && FileList.SelectedItems.Count > 1 &&
                    (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                {
                    // Capturing the mouse and handling the event stops the list from collapsing
                    // the selection on press. The release then sees _keepSelectionOnPress.
                    _keepSelectionOnPress = true;
                    viewItem.Focus();
                    FileList.CaptureMouse();
                    e.Handled = true;
                }
            }
            return;
        }

        // Any empty list area starts a marquee. Scrollbars and the column
        // header keep their own press behavior.
        if (IsWithin<System.Windows.Controls.Primitives.ScrollBar>(src) ||
            IsWithin<System.Windows.Controls.GridViewColumnHeader>(src)) return;
        // A press on empty list space, other than on a scrollbar or column header, starts a
        // marquee selection.
        BeginMarquee(e);
    }

    private void FileList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_marqueeStart is { } origin)
        {
            // While a marquee is active and the button is held, it takes all movement.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                UpdateMarquee(origin, e.GetPosition(FileList));
                e.Handled = true;
                return;
            }
            EndMarquee();                 // button released without us seeing the up (focus loss)
        }
        if (_dragStartPoint is not { } start || e.LeftButton != MouseButtonState.Pressed) return;

        var pos = e.GetPosition(FileList);
        // Movement under the system drag distance on both axes still counts as a click.
        if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Clearing the start point allows only one drag per press. Press capture is released
        // before the drag begins.
        _dragStartPoint = null;
        ReleasePressCapture();
        StartItemDrag();
    }

    private void FileList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_marqueeStart is not null)
        {
            UpdateMarquee(_marqueeStart.Value, e.GetPosition(FileList));
            EndMarquee();
            e.Handled = true;
            return;
        }
        // The flag is read here because CompleteItemClick clears it through ClearPendingClick
        // before it would use it.
        var collapseSelection = _keepSelectionOnPress;
        ReleasePressCapture();
        CompleteItemClick(e.GetPosition(FileList), collapseSelection);
    }

    /// <summary>
    /// Decides what a completed click does, in order. Movement of drag size does nothing. A press
    /// kept on a multi-selection collapses the selection to this item. Anything other than a single
    /// selection of this item forgets the last click. A second-click rename found at press time, or
    /// a slow repeat click on the name, schedules a rename. A fast repeat click that is not a
    /// double click opens the item. Otherwise this click becomes the reference for the next one.
    /// </summary>
    private void CompleteItemClick(System.Windows.Point releasePoint, bool collapseSelection)
    {
        var item = _pendingClickItem;
        if (item is null) return;

        var pressPoint = _pendingClickPoint;
        var pressedOnName = _pendingClickOnName;
        var wasDouble = _pendingClickWasDouble;
        var wasRenameSecondClick = _pendingClickIsRename;
        // The pending values are copied and cleared before any early return, so a later release
        // cannot reuse them.
        ClearPendingClick();

        // A drag in progress suppresses the click (Explorer selects on press,
        // acts on release only when it wasn't a drag).
        if (Math.Abs(releasePoint.X - pressPoint.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(releasePoint.Y - pressPoint.Y) >= SystemParameters.MinimumVerticalDragDistance) return;

        // A real click cancels any pending slow-click rename; a later click
        // becomes a fresh rename candidate.
        CancelPendingSlowClickRename();

        if (collapseSelection)
        {
            foreach (var other in FileList.SelectedItems.Cast<object>().ToList())
                if (other != item) FileList.SelectedItems.Remove(other);
            _lastClickedItem = item;
            _lastClickUtc = DateTime.UtcNow;
            return;
        }

        if (FileList.SelectedItems.Count != 1 || !FileList.SelectedItems.Contains(item))
        {
            _lastClickedItem = null;
            return;
        }

        if (wasRenameSecondClick)
        {
            // The completed click is the second click of a slow double-click:
            // schedule the rename.
            _lastClickedItem = null;
            ScheduleSlowClickRename(item);
            return;
        }

        var onSameItem = _lastClickedItem == item;
        var modifiersClear = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == 0;
        if (AppSettings.RenameOnSlowClick && pressedOnName && modifiersClear && onSameItem && !item.IsDrive)
        {
            // For example, with a 500 ms delay, a repeat click 700 ms later renames and one 300 ms
            // later opens. A real double click skips both branches and is just recorded.
            var elapsed = (DateTime.UtcNow - _lastClickUtc).TotalMilliseconds;
            if (!wasDouble && elapsed >= AppSettings.SlowClickRenameDelayMs)
            {
                _lastClickedItem = null;
                ScheduleSlowClickRename(item);
                return;
            }
            if (!wasDouble)
            {
                // Too quick for a deliberate second click: open instead.
                _lastClickedItem = null;
                // Opening is queued at Input priority, so it runs after the current mouse
                // handling.
                Dispatcher.InvokeAsync(() => OpenItem(item), DispatcherPriority.Input);
                return;
            }
        }
        _lastClickedItem = item;
        _lastClickUtc = DateTime.UtcNow;
    }

    private void ScheduleSlowClickRename(FileSystemItem item)
    {
        // Replaces any earlier pending rename. The 80 ms timer delays StartRename, and a new real
        // click before it fires cancels it through CancelPendingSlowClickRename.
        CancelPendingSlowClickRename();
        _slowClickRenameItem = item;
        _slowClickRenameTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        _slowClickRenameTimer.Tick += (_, _) =>
        {
            _slowClickRenameTimer?.Stop();
            _slowClickRenameTimer = null;
            var target = _slowClickRenameItem;
            // The item is null if a cancel cleared it.
            if (target is null) return;
            _slowClickRenameItem = null;
            StartRename(target);
        };
        _slowClickRenameTimer.Start();
    }

    private void CancelPendingSlowClickRename()
    {
        if (_slowClickRenameTimer is not null)
        {
            _slowClickRenameTimer.Stop();
            _slowClickRenameTimer = null;
        }
        _slowClickRenameItem = null;
    }

    /// <summary>
    /// The same slow-click test as in CompleteItemClick, applied when the button is pressed. It
    /// needs the same item as the last click, a single selection, a press on the name text, no
    /// modifier keys, no double click, and at least the configured delay since the last click.
    /// </summary>
    private bool IsSecondClickRename(FileSystemItem item, DependencyObject source)
    {
        if (!AppSettings.RenameOnSlowClick || item.IsDrive) return false;
        if (!IsOnFileNameText(source)) return false;
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) != 0) return false;
        if (_lastClickedItem != item || FileList.SelectedItems.Count != 1 || !FileList.SelectedItems.Contains(item)) return false;
        if (_pendingClickWasDouble) return false;
        return (DateTime.UtcNow - _lastClickUtc).TotalMilliseconds >= AppSettings.SlowClickRenameDelayMs;
    }

    private void ClearPendingClick()
    {
        _pendingClickItem = null;
        _pendingClickOnName = false;
        _pendingClickWasDouble = false;
        _pendingClickIsRename = false;
        _keepSelectionOnPress = false;
    }

    private void ReleasePressCapture()
    {
        // Capture is only taken for a kept multi-selection, so it is only released in that case.
        if (_keepSelectionOnPress && FileList.IsMouseCaptured)
            FileList.ReleaseMouseCapture();
    }

    private void ResetSlowClickState()
    {
        // A full reset for callers that must drop any half-finished click sequence.
        ReleasePressCapture();
        ClearPendingClick();
        _lastClickedItem = null;
    }
}
