using WinForms = System.Windows.Forms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GUI_App.Core.FileOperations;
using GUI_App.Core.Models;
using GUI_App.Core.Shell;
using GUI_App.UI;
using Path = System.IO.Path;

namespace GUI_App
{
	public partial class MainWindow
	{
		/// <summary>
		/// Registers folders dropped on the navigation pane ending at
		/// <paramref name="insertIndex"/> (an index within Quick access). Each folder
		/// becomes its own flat destination - dropping several preserves the order
		/// they were arranged in.
		/// </summary>
		private void PinDroppedFolders(IEnumerable<string> paths, int insertIndex)
		{
			int pinned = 0;
			int alreadyPinned = 0;
			int index = insertIndex;

			foreach (var path in paths)
			{
				if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;

				var outcome = _navigationViewModel.PinQuickAccess(path, index);
				if (outcome == QuickAccessPinOutcome.Pinned)
				{
					pinned++;
					if (index >= 0) index++;
				}
				else if (outcome == QuickAccessPinOutcome.AlreadyPinned)
				{
					alreadyPinned++;
				}
			}

			if (pinned > 0)
			{
				StatusLabel.Text = pinned == 1
					? "Pinned 1 folder to Quick access"
					: $"Pinned {pinned:N0} folders to Quick access";
			}
			else if (alreadyPinned > 0)
			{
				StatusLabel.Text = "Already in Quick access";
			}
		}

		/// <summary>
		/// Resolves which Quick access row a navigation-pane drag is hovering over, and whether
		/// it would be inserted above it (top half) or below it (bottom half). Also returns false
		/// while the pins are sorted by name - reordering is thoroughly disabled then.
		/// </summary>
		private bool TryGetNavigationDropTarget(
			DragEventArgs e,
			out TreeViewItem? container,
			out NavigationNode? target,
			out bool insertAfter)
		{
			container = null;
			target = null;
			insertAfter = false;

			if (e.Data.GetData(NavigationReorderFormat) is not NavigationNode dragged
				|| !_navigationViewModel.IsQuickAccess(dragged)
				|| _navigationViewModel.IsQuickAccessOrderPinned)
			{
				return false;
			}

			if (e.OriginalSource is not DependencyObject source
				|| FindTreeViewItem(source) is not { } hovered
				|| hovered.DataContext is not NavigationNode hoveredNode
				|| ReferenceEquals(hoveredNode, dragged)
				|| !_navigationViewModel.IsQuickAccess(hoveredNode))
			{
				return false;
			}

			var rowElement = hovered.Template?.FindName("Row", hovered) as FrameworkElement;
			double pointerY = rowElement != null
				? e.GetPosition(rowElement).Y
				: e.GetPosition(hovered).Y;
			double height = rowElement?.ActualHeight ?? hovered.ActualHeight;

			container = hovered;
			target = hoveredNode;
			insertAfter = pointerY > height / 2;
			return true;
		}

		/// <summary>
		/// Shows the line below or above the hovered row, which is what a position in
		/// between rows means.
		/// </summary>
		private void SetNavigationDropTarget(TreeViewItem? container, bool insertAfter)
		{
			if (!ReferenceEquals(_navigationDropTarget, container) && _navigationDropTarget != null)
			{
				DropTargetBehavior.SetReorderPosition(_navigationDropTarget, DropReorderPosition.None);
			}

			_navigationDropTarget = container;
			if (container != null)
			{
				DropTargetBehavior.SetReorderPosition(container, insertAfter
					? DropReorderPosition.Bottom
					: DropReorderPosition.Top);
			}
		}
		/// <summary>
		/// Borders the row under a drag that would only pin, and clears the previous
		/// one. Kept apart from <c>_navigationDropTarget</c> - that field is the drop
		/// INDICATOR for quick access rows and is cleared by the reorder path.
		/// </summary>
		private void SetNavigationPinTarget(TreeViewItem? container)
		{
			if (ReferenceEquals(_navigationPinTarget, container)) return;

			if (_navigationPinTarget != null)
				DropTargetBehavior.SetIsDropTarget(_navigationPinTarget, false);
			_navigationPinTarget = container;
			if (container != null)
				DropTargetBehavior.SetIsDropTarget(container, true);
		}

		private void ClearNavigationDropFeedback()
		{
			if (_navigationDropTarget != null)
				DropTargetBehavior.SetReorderPosition(_navigationDropTarget, DropReorderPosition.None);
			_navigationDropTarget = null;

			SetNavigationPinTarget(null);
		}

		/// <summary>
		/// Records which node the right click landed on, and selects it so every menu
		/// entry acts on it without relying on the menu to raise its own selection.
		/// Runs before the menu opens, mirroring the file list behaviour.
		/// </summary>
		private void NavigationTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			_navigationContextNode = null;
			CancelInlineRename();

			if (e.OriginalSource is not DependencyObject source) return;

			var item = FindTreeViewItem(source);
			if (item == null) return;

			if (item.DataContext is not NavigationNode node) return;

			_navigationContextNode = node;

			if (!item.IsSelected)
			{
				// This changes only the selection, which the context menu needs to act on the node
				// under the cursor. Without the suppression SelectedItemChanged would navigate there.
				_suppressNavigationSelection = true;

				item.IsSelected = true;

				Dispatcher.InvokeAsync(
					() => _suppressNavigationSelection = false,
					DispatcherPriority.Background);
			}
		}

		/// <summary>
		/// Climbs from <paramref name="source"/> to the enclosing tree item, following the visual
		/// tree first because icons and labels sit inside, and then the logical tree for the rare
		/// case of input raised outside the visual tree itself.
		/// </summary>
		private static TreeViewItem? FindTreeViewItem(DependencyObject? source)
		{
			while (source != null)
			{
				if (source is TreeViewItem tvi) return tvi;

				source = source is Visual
					? VisualTreeHelper.GetParent(source)
					: LogicalTreeHelper.GetParent(source);
			}

			return null;
		}

		/// <summary>
		/// Fills in the entries that depend on the clicked node. A section cancels the
		/// menu outright; a drive loses Copy and Cut.
		/// </summary>
		private void NavigationTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var node = _navigationContextNode;
			if (node == null || node.IsSection || node.IsPlaceholder || string.IsNullOrEmpty(node.FullPath))
			{
				e.Handled = true;
				return;
			}

			if (ShowNavigationNativeMenu(node))
			{
				e.Handled = true;
				return;
			}

			bool isDrive = node.IsDrive;
			// Anything filed under a section is pinned content, so it cannot be cut.
			bool filedUnderSection = node.Parent is { IsSection: true } && !isDrive;

			NavigationMenuOpen.IsEnabled = true;
			NavigationMenuOpenInNewTab.IsEnabled = true;
			NavigationMenuOpenInNewWindow.IsEnabled = true;
			NavigationMenuOpenLocation.IsEnabled = true;
			NavigationMenuProperties.IsEnabled = true;
			NavigationMenuCopy.IsEnabled = !isDrive;
			NavigationMenuCut.IsEnabled = !isDrive && !filedUnderSection;
		}

		private void MoveQuickAccess(NavigationNode node, int delta)
		{
			if (_navigationViewModel.IsQuickAccessOrderPinned)
			{
				ShowQuickAccessOrderPinnedMessage();
				return;
			}

			_navigationViewModel.MoveQuickAccess(node, delta);
		}

		private bool ShowNavigationNativeMenu(NavigationNode node)
		{
			string path = node.FullPath;
			if (!Directory.Exists(path)) return false;

			var extras = new List<ShellMenuExtra>
			{
				new("Open in new tab", () => CreateNewTab(path),
					Placement: ShellMenuPlacement.Bottom),
				new("Open in new window", () => WindowManager.OpenNewWindow(path),
					Placement: ShellMenuPlacement.Bottom)
			};

			var pinExtra = BuildQuickAccessPinExtra(path, ShellMenuPlacement.Bottom);
			if (pinExtra != null) extras.Add(pinExtra);

			if (_navigationViewModel.IsQuickAccess(node))
			{
				extras.Add(new ShellMenuExtra(
					"Move up",
					() => MoveQuickAccess(node, -1),
					Enabled: _navigationViewModel.CanMoveQuickAccess(node, -1),
					SeparatorBefore: true,
					Placement: ShellMenuPlacement.Bottom));
				extras.Add(new ShellMenuExtra(
					"Move down",
					() => MoveQuickAccess(node, 1),
					Enabled: _navigationViewModel.CanMoveQuickAccess(node, 1),
					SeparatorBefore: false,
					Placement: ShellMenuPlacement.Bottom));
			}

			var owner = new WindowInteropHelper(this).Handle;
			Dispatcher.InvokeAsync(() =>
			{
				try
				{
					if (!ShellContextMenu.Show(
						owner,
						new[] { path },
						backgroundFolder: null,
						handleVerb: verb => HandleNativeNavigationVerb(verb, node, path),
						canPaste: null,
						canPasteShortcut: null,
						extras: extras,
						afterNativeCommand: null,
						disabledLabels: node.IsDrive ? new[] { "Rename" } : null,
						hiddenLabels: WindowsPinLabels))
					{
						StatusLabel.Text = "Could not show the Windows menu.";
					}
				}
				catch (ShellContextMenu.StartPinRefusedException ex)
				{
					ReportStartPinRefused(ex);
				}
				catch (Exception)
				{
					StatusLabel.Text = "Could not show the Windows menu.";
				}
			});

			return true;
		}

		private bool HandleNativeNavigationVerb(string verb, NavigationNode node, string path)
		{
			switch (verb.ToLowerInvariant())
			{
				case "open":
					_viewModel.NavigateAsync(path);
					FocusFileList();
					return true;
				case "opennewtab":
					CreateNewTab(path);
					return true;
				case "opennewwindow":
					WindowManager.OpenNewWindow(path);
					return true;
				case "copy":
					_navigationContextNode = node;
					CopyNavigationNode(cut: false);
					return true;
				case "cut":
					_navigationContextNode = node;
					CopyNavigationNode(cut: true);
					return true;
				case "rename":
					return node.IsDrive;
				default:
					return false;
			}
		}

		private void NavigationOpen_Click(object sender, RoutedEventArgs e)
		{
			string? path = _navigationContextNode?.FullPath;
			if (path == null) return;

			_viewModel.NavigateAsync(path);
			FocusFileList();
		}

		private void NavigationOpenInNewTab_Click(object sender, RoutedEventArgs e)
		{
			string? path = _navigationContextNode?.FullPath;
			if (path != null) CreateNewTab(path);
		}

		private void NavigationOpenInNewWindow_Click(object sender, RoutedEventArgs e)
		{
			string? path = _navigationContextNode?.FullPath;
			if (path != null) WindowManager.OpenNewWindow(path);
		}

		private void NavigationOpenLocation_Click(object sender, RoutedEventArgs e)
		{
			string? path = _navigationContextNode?.FullPath;
			if (path == null) return;

			try
			{
				ShellActions.OpenFileLocation(path);
			}
			catch (Exception ex)
			{
				ThemedMessageBox.Show(this, "Could not open the file location:\n\n" + ex.Message, "Open file location",
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void NavigationCopy_Click(object sender, RoutedEventArgs e) => CopyNavigationNode(cut: false);

		private void NavigationCut_Click(object sender, RoutedEventArgs e) => CopyNavigationNode(cut: true);

		/// <summary>
		/// Puts the node's folder on the shared file clipboard, the same one the file list
		/// and the desktop shortcuts feed, so Paste from here is equivalent to starting the
		/// paste inside the target folder.
		/// </summary>
		private void CopyNavigationNode(bool cut)
		{
			var node = _navigationContextNode;
			string? path = node?.FullPath;
			if (path == null || node!.IsSection || node.IsPlaceholder || node.IsDrive) return;

			// Anything filed directly under a section is pinned content and is not cut.
			if (cut)
			{
				var parent = node.Parent;
				if (parent != null && parent.IsSection)
				{
					return;
				}
			}

			if (FileClipboard.SetFiles([path], cut))
			{
				if (cut) CutMarks.Set([path]);
				else CutMarks.Clear();
				StatusLabel.Text = cut ? "1 item cut" : "1 item copied";
			}
			else
			{
				ThemedMessageBox.Show(this, "Could not write the selected folder to the clipboard.", "Clipboard",
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void NavigationProperties_Click(object sender, RoutedEventArgs e)
		{
			string? path = _navigationContextNode?.FullPath;
			if (path == null) return;

			try
			{
				ShellActions.ShowProperties(new WindowInteropHelper(this).Handle, path);
			}
			catch (Exception ex)
			{
				ThemedMessageBox.Show(this, "Could not open properties:\n\n" + ex.Message, "Properties",
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private async void NavigationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
		{
			if (_suppressNavigationSelection) return;

			if (e.NewValue is not NavigationNode node || node.IsPlaceholder) return;
			// Handled by the finish step -- including a finish that was cancelled
			// back to here, where this selection may still be standing.
			if (ReferenceEquals(node, _pendingNavigationNode)) return;
			_pendingNavigationNode = null;
			await NavigateToNavigationNodeAsync(node);
		}

		/// <summary>
		/// Navigates the folder listing to a navigation node - the single place both the
		/// mouse and the keyboard end up. Of the sections only This PC opens its own view.
		/// </summary>
		private async Task NavigateToNavigationNodeAsync(NavigationNode node)
		{
			if (node.IsSection)
			{
				if (!FileBrowserViewModel.IsThisPcPath(node.FullPath)) return;
				if (_viewModel.IsThisPc) return;
				await _viewModel.NavigateToThisPcAsync();
				FocusFileList();
				return;
			}

			if (string.IsNullOrEmpty(node.FullPath)) return;
			if (PathEquals(node.FullPath, _viewModel.CurrentPath)) return;

			await _viewModel.NavigateAsync(node.FullPath);
			FocusFileList();
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// The inline rename editor reads printable keys and Escape itself, and Escape must not
			// fall through to "close the app" while an edit is open.
			if (_inlineRenameAdorner?.Editor.IsKeyboardFocusWithin == true) return;

			// Typing in the address bar or the search box owns its own keys - the view
			// shortcuts below use plain arrow keys, so they must not steal them from a
			// text box the user is editing.
			bool typing = AddressBox.IsKeyboardFocusWithin
				|| SearchBox.IsKeyboardFocusWithin
				|| UsernameTextBox.IsKeyboardFocusWithin;

			// Ctrl+Shift+1 .. 8 switch the view to the matching mode.
			if (!typing && TryHandleViewShortcut(e)) return;

			// Arrow keys walk the item grid for the current view - they must not
			// be eaten by an ancestor or fall through to the browser shortcuts.
			if (!typing && !e.Handled && TryHandleViewNavigation(e.Key))
			{
				e.Handled = true;
				return;
			}

			switch (e.Key == Key.System && e.SystemKey is Key.Left or Key.Right or Key.Up ? e.SystemKey : e.Key)
			{
				case Key.Escape:
					if (_menuVisible)
					{
						HideAutoHideMenu(immediate: true);
						FocusFileList();
						e.Handled = true;
					}

					break;

				case Key.F:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						SearchBox.Focus();
						SearchBox.SelectAll();
						e.Handled = true;
					}

					break;

				case Key.C:
					if (!typing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						CopySelectionToClipboard(cut: false);
						e.Handled = true;
					}

					break;

				case Key.X:
					if (!typing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						CopySelectionToClipboard(cut: true);
						e.Handled = true;
					}

					break;

				case Key.V:
					if (!typing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						_ = PasteAsync();
						e.Handled = true;
					}

					break;

				case Key.Z:
					if (!typing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						// Ctrl+Z restores the most recently deleted items.
						_ = UndoDeleteAsync();
						e.Handled = true;
					}

					break;

				case Key.Delete:
					if (!typing)
					{
						_ = DeleteItemsAsync(GetSelectedFileItems(), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
						e.Handled = true;
					}

					break;

				case Key.F2:
					if (!typing)
					{
						var toRename = GetSingleSelectedItem();
						if (toRename != null)
						{
							// Inline editing over the row's own name label.
							StartRename(toRename);
							e.Handled = true;
						}
					}

					break;

				case Key.F5:
					if (!typing)
					{
						_viewModel.ReloadAsync();
						e.Handled = true;
					}

					break;

				case Key.L:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						SetAddressEditMode(true);
						e.Handled = true;
					}

					break;

				case Key.O:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						_ = PickFolderAsync();
						e.Handled = true;
					}

					break;

				case Key.T:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						CreateNewTab();
						e.Handled = true;
					}

					break;

				case Key.W:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && _activeTab != null)
					{
						CloseTab(_activeTab);
						e.Handled = true;
					}

					break;

				case Key.N:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
						Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
					{
						NewFolderButton_Click(this, new RoutedEventArgs());
						e.Handled = true;
					}

					break;

				case Key.Back:
					if (!typing)
					{
						_ = _viewModel.GoUpAsync();
						e.Handled = true;
					}

					break;

				case Key.Left:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
					{
						_ = _viewModel.GoBackAsync();
						e.Handled = true;
					}

					break;

				case Key.Up:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
					{
						_ = _viewModel.GoUpAsync();
						e.Handled = true;
					}

					break;

				case Key.Right:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
					{
						_ = _viewModel.GoForwardAsync();
						e.Handled = true;
					}

					break;

				case Key.Enter:
					if (!typing && FileList.IsKeyboardFocusWithin)
					{
						OpenSelectedItem();
						e.Handled = true;
					}

					break;
			}
		}

		private static bool PathEquals(string left, string right) =>
			string.Equals(
				Path.TrimEndingDirectorySeparator(left),
				Path.TrimEndingDirectorySeparator(right),
				StringComparison.OrdinalIgnoreCase);

		private void CaptureViewDefaults()
		{
			_detailsView ??= FileList.View as GridView;
		}

		private void InitializeViewModes()
		{
			CaptureViewDefaults();
			ApplyViewMode(_viewModel.ViewMode);
			UpdateViewChecks(_viewModel.ViewMode);
			UpdateStatusViewLabel(_viewModel.ViewMode);
		}

		/// <summary>
		/// Swaps the item container style, item template and list layout for the selected
		/// mode.
		/// </summary>
		private void ApplyViewMode(ViewMode mode)
		{
			CaptureViewDefaults();

			FileList.View = mode == ViewMode.Details ? _detailsView : null;
			FileList.ItemContainerStyle = (Style)FindResource(mode switch
			{
				ViewMode.Details => "DetailsItemStyle",
				ViewMode.Content => "ContentItemStyle",
				ViewMode.List or ViewMode.Tiles => "TileItemStyle",
				_ => "IconItemStyle"
			});
			FileList.ItemTemplate = mode switch
			{
				ViewMode.Details => null,
				ViewMode.Tiles => (DataTemplate)FindResource("TilesItemTemplate"),
				ViewMode.Content => (DataTemplate)FindResource("ContentItemTemplate"),
				ViewMode.List => (DataTemplate)FindResource("ListItemTemplate"),
				_ => (DataTemplate)FindResource("IconItemTemplate")
			};

			// Details and Content share the row panel; the list and the tile modes each
			// get their own.
			if (mode == ViewMode.Details || mode == ViewMode.Content)
			{
				FileList.ItemsPanel = (ItemsPanelTemplate)FindResource("DetailsItemsPanel");
			}
			else
			{
				FileList.ItemsPanel = (ItemsPanelTemplate)FindResource(
					mode == ViewMode.List ? "ListItemsPanel" : "TileItemsPanel");
			}

			ViewMetrics.SetIconSize(FileList, ViewModeInfo.IconSize(mode));

			var (tileWidth, tileHeight) = ViewModeInfo.CellSize(mode);
			ViewMetrics.SetTileWidth(FileList, tileWidth);
			ViewMetrics.SetTileHeight(FileList, tileHeight);
			FileList.InvalidateMeasure();
		}

		private void SetViewMode(ViewMode mode)
		{
			if (_viewModel.ViewMode == mode)
			{
				UpdateViewChecks(mode);
				return;
			}

			_viewModel.ViewMode = mode;
		}

		private void ViewMode_Click(object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem item && item.Tag is string tag &&
				Enum.TryParse<ViewMode>(tag, true, out var mode))
			{
				SetViewMode(mode);
			}
		}

		/// <summary>
		/// Opens the view menu above the status-bar button.
		/// </summary>
		private void StatusViewButton_Click(object sender, RoutedEventArgs e)
		{
			ViewContextMenu.PlacementTarget = StatusViewButton;
			ViewContextMenu.Placement = PlacementMode.Top;
			ViewContextMenu.IsOpen = true;
		}

		/// <summary>
		/// Keeps the radio marks in both view menus in step with the current mode.
		/// </summary>
		private void UpdateViewChecks(ViewMode mode)
		{
			ApplyMenuChecks(ViewContextMenu, mode);
			ApplyMenuChecks(AutoHideViewMenu, mode);
		}

		private static void ApplyMenuChecks(ItemsControl menu, ViewMode mode)
		{
			foreach (var candidate in menu.Items)
			{
				if (candidate is MenuItem item && item.Tag is string tag &&
					Enum.TryParse<ViewMode>(tag, true, out var itemMode))
				{
					item.IsChecked = itemMode == mode;
				}
			}
		}

		private void UpdateStatusViewLabel(ViewMode mode) =>
			StatusViewLabel.Text = ViewModeInfo.DisplayName(mode);

		/// <summary>
		/// Ctrl+Shift+number (1-8) selects the view mode at the matching position.
		/// </summary>
		private bool TryHandleViewShortcut(KeyEventArgs e)
		{
			if (((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) ||
				((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift))
			{
				return false;
			}

			if (e.Key < Key.D1 || e.Key > Key.D8) return false;

			SetViewMode((ViewMode)((int)e.Key - (int)Key.D1));
			e.Handled = true;
			return true;
		}

		private bool TryHandleViewNavigation(Key key)
		{
			if (key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return false;
			if (!FileList.IsKeyboardFocusWithin) return false;
			if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) != 0)
			{
				return false;
			}

			var mode = _viewModel.ViewMode;
			if (mode is ViewMode.Details or ViewMode.Content) return false;

			int count = FileList.Items.Count;
			if (count == 0) return false;

			int current = Math.Max(0, FileList.SelectedIndex);
			bool isList = mode == ViewMode.List;
			int columns = Math.Max(1, GetPanelCount(panel => panel.ColumnCount));
			int rowsPerColumn = Math.Max(1, GetPanelCount(panel => panel.RowCount));

			int next = key switch
			{
				Key.Left => isList ? current - rowsPerColumn : current - 1,
				Key.Right => isList ? current + rowsPerColumn : current + 1,
				Key.Up => isList ? current - 1 : current - columns,
				Key.Down => isList ? current + 1 : current + columns,
				_ => current
			};

			next = Math.Clamp(next, 0, count - 1);
			SelectFileIndex(next);
			return true;
		}

		private void SelectFileIndex(int index)
		{
			if (index < 0 || index >= FileList.Items.Count) return;

			FileList.SelectedIndex = index;
			FileList.ScrollIntoView(FileList.Items[index]);
			// Make sure the focus follows the selection.
			FileList.UpdateLayout();
			var container = FileList.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
			container?.Focus();
		}
	}
}
