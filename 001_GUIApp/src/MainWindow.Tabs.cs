/*
 * Manages the window's strip of folder tabs. It builds the startup tabs from the launch plan,
 * loads their folders after the window is loaded, and points the shared _viewModel and the content
 * area's DataContext at the selected tab. SetActiveTab moves the view-model event subscriptions
 * from the old tab to the new one, then resyncs the search box, address bar, navigation tree, view
 * mode and title. Preview mouse handlers turn a press that moves past the system drag threshold
 * into a drag-and-drop, and DragOver reorders _tabs while the drag is still in progress. Size and
 * scroll changes recompute the overflow arrows, and menu items and per-tab buttons create, close,
 * duplicate or pin tabs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GUI_App;
using GUI_App.Core.Models;
using GUI_App.Core.Shell;
using GUI_App.UI;
using UI = GUI_App.UI;

namespace GUI_App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Supplies the startup tabs and the active index; InitializeShell dereferences it with !,
        /// so it must be set before that runs.
        /// </summary>
        private readonly WindowLaunchPlan? _launchPlan;

        private const string NavigationReorderFormat = "Pelnetia.NavigationNode";
        /// <summary>
        /// Data format name for tab drags; DragOver and Drop accept only payloads stored under this
        /// name.
        /// </summary>
        private const string TabDragFormat = "Pelnetia.FileTab";
        /// <summary>
        /// Compared by reference in SetActiveTab, so selecting the tab that is already active does
        /// nothing.
        /// </summary>
        private FileTab? _activeTab;
        /// <summary>
        /// Recorded on the right-button press so the context menu items act on the tab that was
        /// clicked.
        /// </summary>
        private FileTab? _tabContextTarget;
        /// <summary>
        /// Set on a single left press over a tab and cleared on release or once the drag starts; a
        /// drag begins only while both the point and the candidate are set.
        /// </summary>
        private Point? _tabDragStartPoint;
        private FileTab? _tabDragCandidate;
        /// <summary>
        /// True only for the duration of the blocking DoDragDrop call, so DragOver rejects drags
        /// that did not start in this strip.
        /// </summary>
        private bool _tabDragActive;
        private Point? _dragStartPoint;
        private Point? _marqueeStart;
        private MarqueeAdorner? _marqueeAdorner;
        private AdornerLayer? _marqueeLayer;
        private HashSet<FileSystemItem>? _marqueeBaseSelection;
        private FileSystemItem? _pendingClickItem;
        private Point _pendingClickPoint;
        private bool _pendingClickOnName;
        private bool _pendingClickWasDouble;
        private bool _pendingClickIsRename;
        private bool _keepSelectionOnPress;
        private FileSystemItem? _lastClickedItem;
        private DateTime _lastClickUtc;
        /// <summary>
        /// Width reserved for each overflow arrow; UpdateTabOverflow subtracts two of these plus 4
        /// when the arrows show.
        /// </summary>
        private const double TabArrowWidth = 24;
        private const double BreadcrumbSeparatorWidth = 12;
        private const double BreadcrumbEllipsisWidth = 12 + 18;
        private const double BreadcrumbTextPadding = 10 + 6;
        private DispatcherTimer? _slowClickRenameTimer;
        private FileSystemItem? _slowClickRenameItem;
        private InlineRenameAdorner? _inlineRenameAdorner;
        private AdornerLayer? _inlineRenameLayer;
        private FileSystemItem? _inlineRenameItem;
        private TextBlock? _inlineRenameLabel;
        private bool _inlineRenameWraps;
        private DateTime _inlineRenameOpenedUtc;
        private bool _closingInlineRename;
        private bool _internalDrag;
        private ListViewItem? _dropHighlight;
        private FileSystemItem? _contextItem;
        private NavigationNode? _navigationContextNode;
        private NavigationNode? _pendingNavigationNode;
        private Point? _navigationDragStartPoint;
        private NavigationNode? _navigationDragNode;
        private TreeViewItem? _navigationDropTarget;
        private TreeViewItem? _navigationPinTarget;
        private bool _suppressNavigationSelection;
        private DispatcherTimer? _menuShowTimer;
        private DispatcherTimer? _menuHideTimer;
        private DispatcherTimer? _searchTimer;
        private DispatcherTimer? _statusErrorTimer;
        private bool _menuVisible;
        private bool _shellLoaded;
        private bool _suppressSearchChange;
        private GridView? _detailsView;
        private bool userExists = false;
        private bool trialValid = false;
        private bool isActivated = false;
        private System.Threading.CancellationTokenSource? cancellationTokenSource;
        private bool _isInitializing = true;
        private bool _wasStartedHiddenToTray;
        private bool _validationBlocked;
        private bool _restoredWindowPlacement;
        private bool _lastVisibleMaximized;
        private bool _initializationStarted;

        private void InitializeShell()
        {
            CaptureViewDefaults();
            InitializeAutoHideMenu();
            ExplorerOptions.Instance.PropertyChanged += ExplorerOptions_PropertyChanged;
            ShellFileRefresh.FolderChanged += ShellFileRefresh_FolderChanged;

            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // The tick stops the timer, so one start produces one update, and copies the box text
            // into whichever view model is active when it fires.
            _searchTimer.Tick += (_, _) =>
            {
                _searchTimer.Stop();
                _viewModel.SearchText = SearchBox.Text;
            };

            NavigationTree.DataContext = _navigationViewModel;
            TabStrip.ItemsSource = _tabs;

            // The first entry reuses the existing _viewModel and every later entry gets a new one.
            // Paths are only queued in _startupTabs here; Shell_Loaded navigates them. The plan
            // needs at least one tab, because the clamp and indexing below assume a non-empty
            // _tabs.
            var startupTabs = _launchPlan!.Tabs.ToList();
            var activeIndex = _launchPlan.ActiveTab;
            for (var index = 0; index < startupTabs.Count; index++)
            {
                var startup = startupTabs[index];
                var viewModel = index == 0 ? _viewModel : new FileBrowserViewModel();
                var tab = new FileTab(viewModel) { IsPinned = startup.IsPinned };
                _tabs.Add(tab);
                _startupTabs.Add((viewModel, startup.Path));
            }

            // Out-of-range indexes are clamped: with 3 tabs, an index of 5 selects tab 2 and -1
            // selects tab 0.
            var activeTab = _tabs[Math.Clamp(activeIndex, 0, _tabs.Count - 1)];
            TabStrip.SelectedItem = activeTab;
            SetActiveTab(activeTab);
            InitializeViewModes();
            Loaded += Shell_Loaded;
            // Losing window activation clears any pending slow-click rename state.
            Deactivated += (_, _) => ResetSlowClickState();
        }

        private async void Shell_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised more than once for a WPF window, so the startup work runs only
            // on the first call.
            if (_shellLoaded)
                return;

            _shellLoaded = true;
            // Scrolling the file list cancels any inline rename; the handler is added only if a
            // ScrollViewer already exists in the list's visual tree at load time.
            if (FindChild<ScrollViewer>(FileList) is not null)
            {
                FileList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => CancelInlineRename()));
            }

            try
            {
                // The navigation tree and all startup tabs load concurrently. The tree is synced
                // to the active path only after all of them finish. StartTabAsync catches its own
                // errors, so this catch mainly sees navigation-tree failures.
                var navigationTask = _navigationViewModel.LoadAsync();
                var startupTasks = _startupTabs.Select(entry => StartTabAsync(entry.ViewModel, entry.Path));
                await Task.WhenAll(navigationTask, Task.WhenAll(startupTasks));
                _navigationViewModel.SelectPath(_viewModel.CurrentPath);
            }
            catch (Exception ex)
            {
                StatusLabel.Text = $"Could not start the file browser: {ex.Message}";
            }
        }

        private async Task StartTabAsync(FileBrowserViewModel viewModel, string? path)
        {
            try
            {
                // A null or empty path opens the view model's default location; any other path is
                // navigated to directly.
                if (string.IsNullOrEmpty(path))
                {
                    await viewModel.InitializeAsync();
                    return;
                }

                await viewModel.NavigateAsync(path);
            }
            catch (Exception ex)
            {
                // The error is reported instead of rethrown, so one unreadable folder does not
                // fault the WhenAll for the other tabs.
                StatusLabel.Text = $"Could not load folder: {ex.Message}";
            }
            finally
            {
                // Runs after every load attempt, whether it succeeded or failed.
                RefreshPinnedTabLocks();
            }
        }

        private void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabStrip.SelectedItem is FileTab tab)
                SetActiveTab(tab);
        }

        private void TabStrip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Turns vertical wheel input into horizontal tab scrolling. One wheel notch down
            // (Delta -120) moves the strip 120 units right, and marking the event handled keeps it
            // from scrolling anything else.
            if (FindChild<ScrollViewer>(TabStrip) is not { } scrollViewer)
                return;

            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void TabStripHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateTabOverflow();
        }

        private void TabStrip_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateTabOverflow();
        }

        private void UpdateTabOverflow()
        {
            // Does nothing until the tab strip has a ScrollViewer and the host has a width.
            if (FindChild<ScrollViewer>(TabStrip) is not { } scrollViewer ||
                TabStripHost.ActualWidth <= 0)
                return;

            // Worked example: host 800, button 32, margin 4 gives 764 available; tabs overflow
            // when the extent exceeds 764.5, and MaxWidth then becomes 764 - 52 = 712. The 0.5
            // tolerance absorbs layout rounding.
            var availableWidth = TabStripHost.ActualWidth - NewTabButton.ActualWidth - NewTabButton.Margin.Left;
            var hasOverflow = scrollViewer.ExtentWidth > availableWidth + 0.5;
            var visibility = hasOverflow ? Visibility.Visible : Visibility.Collapsed;
            if (TabScrollLeftButton.Visibility != visibility)
            {
                TabScrollLeftButton.Visibility = visibility;
                TabScrollRightButton.Visibility = visibility;
            }

            var maximumWidth = hasOverflow
                ? Math.Max(0, availableWidth - (TabArrowWidth * 2 + 4))
                : Math.Max(0, availableWidth);
            // MaxWidth is written only when it really changes or is still at its infinite default,
            // which avoids new layout passes on every call.
            if (Math.Abs(TabStrip.MaxWidth - maximumWidth) > 0.5 || double.IsInfinity(TabStrip.MaxWidth))
                TabStrip.MaxWidth = maximumWidth;

            // Each arrow is enabled only while there is more than half a unit left to scroll in
            // its direction.
            TabScrollLeftButton.IsEnabled = scrollViewer.HorizontalOffset > 0.5;
            TabScrollRightButton.IsEnabled = scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth - 0.5;
        }

        private void TabScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            // Scrolls a fixed 200 units; ScrollViewer keeps the offset inside its scrollable
            // range.
            if (FindChild<ScrollViewer>(TabStrip) is { } scrollViewer)
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - 200);
        }

        private void TabScrollRight_Click(object sender, RoutedEventArgs e)
        {
            if (FindChild<ScrollViewer>(TabStrip) is { } scrollViewer)
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + 200);
        }

        private void TabStrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Every press clears any earlier candidate. Double clicks, presses on buttons such as
            // close or pin, and presses outside a tab never become drag candidates.
            _tabDragStartPoint = null;
            _tabDragCandidate = null;

            if (e.ChangedButton != MouseButton.Left || e.ClickCount != 1)
                return;

            if (e.OriginalSource is DependencyObject source && IsInsideButton(source))
                return;

            if (GetTabAt(TabStrip.InputHitTest(e.GetPosition(TabStrip)) as DependencyObject) is not { } tab)
                return;

            _tabDragStartPoint = e.GetPosition(TabStrip);
            _tabDragCandidate = tab;
        }

        private void TabStrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _tabDragStartPoint = null;
            _tabDragCandidate = null;
        }

        private void TabStrip_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_tabDragStartPoint is not { } startPoint || _tabDragCandidate is not { } tab)
                return;

            // If the button was released without the up event reaching the strip, the pending drag
            // is dropped here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _tabDragStartPoint = null;
                _tabDragCandidate = null;
                return;
            }

            var position = e.GetPosition(TabStrip);
            // The drag starts only once the pointer moves at least the system minimum distance on
            // either axis.
            if (Math.Abs(position.X - startPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - startPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _tabDragStartPoint = null;
            _tabDragCandidate = null;
            StartTabDrag(tab);
        }

        private void StartTabDrag(FileTab tab)
        {
            // Releases any mouse capture held inside the strip before DoDragDrop takes over mouse
            // input.
            if (Mouse.Captured is DependencyObject captured && IsInsideVisual(captured, TabStrip))
                Mouse.Capture(null);

            var dataObject = new DataObject(TabDragFormat, tab);
            _tabDragActive = true;
            try
            {
                DragDrop.DoDragDrop(TabStrip, dataObject, DragDropEffects.Move);
            }
            finally
            {
                // Reset in finally so a failed drag cannot leave later drags accepted.
                _tabDragActive = false;
            }
        }

        private void TabStripHost_DragOver(object sender, DragEventArgs e)
        {
            if (!_tabDragActive || e.Data.GetData(TabDragFormat) is not FileTab tab)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            // Tabs are reordered live while hovering, so Drop only reports the effect. IndexOf
            // returns -1 if the tab was removed during the drag.
            var sourceIndex = _tabs.IndexOf(tab);
            if (sourceIndex < 0)
                return;

            var targetIndex = GetTabDropIndex(e.GetPosition(TabStrip), sourceIndex);
            if (targetIndex != sourceIndex)
                _tabs.Move(sourceIndex, targetIndex);
        }

        private void TabStripHost_Drop(object sender, DragEventArgs e)
        {
            e.Effects = _tabDragActive && e.Data.GetDataPresent(TabDragFormat)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Counts the non-dragged tabs whose midpoint lies left of the pointer. Example: tabs A, B,
        /// C are each 100 wide at x 0, 100, 200; dragging A with the pointer at x 170 skips A,
        /// counts B (midpoint 150), then stops at C (midpoint 250) and returns 1. Items without a
        /// generated container are not counted.
        /// </summary>
        private int GetTabDropIndex(Point position, int draggedIndex)
        {
            var dropIndex = 0;
            for (var index = 0; index < TabStrip.Items.Count; index++)
            {
                if (index == draggedIndex)
                    continue;

                if (TabStrip.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem container)
                    continue;

                var topLeft = container.TranslatePoint(new Point(0, 0), TabStrip);
                if (position.X < topLeft.X + container.ActualWidth / 2)
                    return dropIndex;

                dropIndex++;
            }

            return dropIndex;
        }

        /// <summary>
        /// A press on an empty part of the host is passed to the title bar handler; presses on
        /// buttons or tab items are left alone.
        /// </summary>
        private void TabStripHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source &&
                (IsInsideButton(source) || ItemsControl.ContainerFromElement(TabStrip, source) is not null))
                return;

            TitleBar_MouseLeftButtonDown(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree, or the logical tree for non-visual elements such as text runs,
        /// until a ButtonBase is found or the root is reached.
        /// </summary>
        private static bool IsInsideButton(DependencyObject? source)
        {
            while (source is not null)
            {
                if (source is ButtonBase)
                    return true;
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        private void TabStrip_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right press cancels any rename, records the tab under the pointer and selects it
            // before the menu opens.
            CancelInlineRename();
            _tabContextTarget = GetTabAt(TabStrip.InputHitTest(e.GetPosition(TabStrip)) as DependencyObject);
            if (_tabContextTarget is not null && !ReferenceEquals(TabStrip.SelectedItem, _tabContextTarget))
                TabStrip.SelectedItem = _tabContextTarget;
        }

        private void TabStrip_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Suppresses the menu when the press was not on a tab or that tab has since been
            // removed from _tabs.
            if (_tabContextTarget is not { } tab || !_tabs.Contains(tab))
            {
                e.Handled = true;
                return;
            }

            TabMenuCloseThis.IsEnabled = tab.CanClose;
            // Close Others is enabled when at least one other tab can close.
            TabMenuCloseOthers.IsEnabled = _tabs.Any(other => !ReferenceEquals(other, tab) && other.CanClose);
        }

        private static FileTab? GetTabAt(DependencyObject? source)
        {
            // Climbs to the enclosing ListBoxItem and returns its DataContext as a FileTab, or
            // null if there is none.
            while (source is not null && source is not ListBoxItem)
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);

            return (source as ListBoxItem)?.DataContext as FileTab;
        }

        private void TabMenuCloseThis_Click(object sender, RoutedEventArgs e)
        {
            if (_tabContextTarget is { } tab)
                CloseTab(tab);
        }

        private void TabMenuCloseOthers_Click(object sender, RoutedEventArgs e)
        {
            if (_tabContextTarget is { } tab)
                CloseOtherTabs(tab);
        }

        private void TabMenuDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_tabContextTarget is { } tab)
                DuplicateTab(tab);
        }

        private void SetActiveTab(FileTab tab)
        {
            if (ReferenceEquals(_activeTab, tab))
                return;

            // Any open rename is closed because it belongs to the previous tab's list.
            CloseInlineRename();
            if (_activeTab is not null)
            {
                // Only the active view model stays subscribed, so background tabs cannot change
                // the window's controls.
                _activeTab.ViewModel.PropertyChanged -= ActiveViewModel_PropertyChanged;
                _activeTab.ViewModel.NavigationBlocked -= ActiveViewModel_NavigationBlocked;
            }

            _activeTab = tab;
            _viewModel = tab.ViewModel;
            ContentRoot.DataContext = _viewModel;
            _viewModel.PropertyChanged += ActiveViewModel_PropertyChanged;
            _viewModel.NavigationBlocked += ActiveViewModel_NavigationBlocked;
            // The timer is stopped after _viewModel switches, so a pending tick cannot copy the
            // previous tab's search text into the new view model. _suppressSearchChange is true
            // only while the new tab's text is restored.
            _searchTimer?.Stop();
            _viewModel.SelectionText = string.Empty;
            _suppressSearchChange = true;
            SearchBox.Text = _viewModel.SearchText;
            _suppressSearchChange = false;
            SetAddressEditMode(false);
            _navigationViewModel.SelectPath(_viewModel.CurrentPath);
            ApplyViewMode(_viewModel.ViewMode);
            UpdateViewChecks(_viewModel.ViewMode);
            UpdateStatusViewLabel(_viewModel.ViewMode);
            UpdateWindowTitle();
            // Deferred to Loaded priority so a newly added tab has its container before it is
            // scrolled into view.
            Dispatcher.InvokeAsync(() => TabStrip.ScrollIntoView(tab), DispatcherPriority.Loaded);
        }

        private void ActiveViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only view mode and path changes from the active view model affect the window's
            // controls.
            if (e.PropertyName == nameof(FileBrowserViewModel.ViewMode))
            {
                CloseInlineRename();
                ApplyViewMode(_viewModel.ViewMode);
                UpdateViewChecks(_viewModel.ViewMode);
                UpdateStatusViewLabel(_viewModel.ViewMode);
            }
            else if (e.PropertyName == nameof(FileBrowserViewModel.CurrentPath))
            {
                CloseInlineRename();
                _navigationViewModel.SelectPath(_viewModel.CurrentPath);
                UpdateWindowTitle();
                UpdateBreadcrumbDisplay();
                // A path change also leaves address editing mode if the text box is showing.
                if (AddressBox.Visibility == Visibility.Visible)
                    SetAddressEditMode(false);
            }
        }

        private void ActiveViewModel_NavigationBlocked(object? sender, EventArgs e)
        {
            StatusLabel.Text = "This tab is pinned to its folder. Unpin it to open another folder.";
        }

        private void NewTabButton_Click(object sender, RoutedEventArgs e)
        {
            CreateNewTab();
        }

        private void CreateNewTab()
        {
            // Documents can resolve to null, which StartTabAsync treats as the default location. A
            // missing specific folder falls back to the current path, and any other setting uses
            // the current path.
            var startPath = AppSettings.NewTabLocation switch
            {
                NewTabStartLocation.ThisPc => "This PC",
                NewTabStartLocation.Documents => GetDocumentsFolder(),
                NewTabStartLocation.SpecificFolder => GetNewTabFolder() ?? _viewModel.CurrentPath,
                _ => _viewModel.CurrentPath,
            };
            CreateNewTab(startPath);
        }

        /// <summary>
        /// Returns null when the setting is empty or the folder no longer exists.
        /// </summary>
        private static string? GetNewTabFolder()
        {
            var path = AppSettings.NewTabFolderPath;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return null;

            return path;
        }

        private static string? GetDocumentsFolder()
        {
            // Returns null when the Documents folder cannot be resolved or does not exist.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;
            return folder;
        }

        /// <summary>
        /// The tab is added, selected and activated at once, and its folder loads in the
        /// background. The task is discarded because StartTabAsync handles its own errors.
        /// </summary>
        private void CreateNewTab(string? startPath)
        {
            var viewModel = new FileBrowserViewModel();
            var tab = new FileTab(viewModel);
            _tabs.Add(tab);
            TabStrip.SelectedItem = tab;
            SetActiveTab(tab);
            _ = StartTabAsync(viewModel, string.IsNullOrEmpty(startPath) ? null : startPath);
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: FileTab tab })
            {
                // Marked handled so the click does not keep routing up to the tab item.
                e.Handled = true;
                CloseTab(tab);
            }
        }

        private void TogglePinTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: FileTab tab })
                return;

            e.Handled = true;
            // Locks are refreshed before the message is built because the message reads
            // IsNavigationLocked.
            tab.IsPinned = !tab.IsPinned;
            RefreshPinnedTabLocks();
            StatusLabel.Text = tab.IsPinned
                ? tab.ViewModel.IsNavigationLocked
                    ? $"Pinned '{tab.ViewModel.TabTitle}' and locked it to this folder"
                    : $"Pinned '{tab.ViewModel.TabTitle}'"
                : $"Unpinned '{tab.ViewModel.TabTitle}'";
        }
    }
}
