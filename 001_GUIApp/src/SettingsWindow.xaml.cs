/*
 * Settings dialog that copies the stored values from AppSettings and ExplorerOptions into its
 * checkboxes and combo boxes when it is built, lets the user edit them, and writes them back only
 * when Save passes its folder checks. Each combo box is matched to a setting by comparing an
 * item's string Tag with the setting's ToString(), and falls back to the first item when nothing
 * matches. Save parses those Tags back with Enum.TryParse or int.TryParse and keeps the previous
 * value whenever parsing fails. The folder rows for new tabs and for startup are visible only
 * while their combo box selects SpecificFolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GUI_App
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            // Must run before LoadSettings, because LoadSettings reads and writes the named
            // controls that InitializeComponent creates.
            InitializeComponent();
            // Runs inside the constructor, so Owner may not have been assigned yet when
            // LoadSettings reads it for the theme.
            LoadSettings();
        }

        private void LoadSettings()
        {
            ChkRunWithStartup.IsChecked = AppSettings.RunWithStartup;
            ChkRunMinimized.IsChecked = AppSettings.RunMinimized;
            ChkMinimizeToTray.IsChecked = AppSettings.MinimizeToTray;
            ChkCloseToTray.IsChecked = AppSettings.CloseToTray;
            ChkRunAsAdmin.IsChecked = AppSettings.RunAsAdmin;
            ChkSaveWindowPlacement.IsChecked = AppSettings.SaveWindowPlacement;
            ChkSkipEmptyFolders.IsChecked = AppSettings.SkipEmptyFolders;
            ChkCloseCopyDialog.IsChecked = AppSettings.CloseCopyDialogOnComplete;
            ChkConfirmPaste.IsChecked = AppSettings.ConfirmPaste;
            ChkConfirmDragDrop.IsChecked = AppSettings.ConfirmDragAndDrop;
            ChkSlowClickRename.IsChecked = AppSettings.RenameOnSlowClick;
            ChkRenameNewItems.IsChecked = AppSettings.RenameNewItemsOnCreate;
            // The selection is cleared first so the null check below can tell that no Tag matched.
            // For example, a stored delay of 500 selects the item tagged "500", while a stored 700
            // with no such item falls back to index 0.
            CmbSlowClickRenameDelay.SelectedItem = null;
            foreach (ComboBoxItem item in CmbSlowClickRenameDelay.Items)
            {
                if (item.Tag is string tag && tag == AppSettings.SlowClickRenameDelayMs.ToString())
                {
                    CmbSlowClickRenameDelay.SelectedItem = item;
                    break;
                }
            }
            if (CmbSlowClickRenameDelay.SelectedItem == null && CmbSlowClickRenameDelay.Items.Count > 0)
            {
                CmbSlowClickRenameDelay.SelectedIndex = 0;
            }
            CmbRenameMode.SelectedItem = null;
            foreach (ComboBoxItem item in CmbRenameMode.Items)
            {
                if (item.Tag is string modeTag && modeTag == AppSettings.RenameMode.ToString())
                {
                    CmbRenameMode.SelectedItem = item;
                    break;
                }
            }
            if (CmbRenameMode.SelectedItem == null && CmbRenameMode.Items.Count > 0)
            {
                CmbRenameMode.SelectedIndex = 0;
            }
            // Called after ChkSlowClickRename is set, so the delay combo box starts enabled or
            // disabled to match the loaded checkbox.
            UpdateSlowClickRenameState();
            ChkShowFullPath.IsChecked = GUI_App.UI.ExplorerOptions.Instance.ShowFullPathInAddressBar;
            ChkPinLocksPath.IsChecked = AppSettings.PinLocksTabToPath;

            // If no MainWindow owner is set, the current theme name comes from ThemeEngine
            // instead.
            string currentTheme = (Owner as MainWindow)?.CurrentTheme ?? ThemeEngine.CurrentThemeName;
            // Unlike the other combo boxes, CmbTheme is not cleared first, so any selection it
            // already has stays in place when no Tag matches.
            foreach (ComboBoxItem item in CmbTheme.Items)
            {
                if (item.Tag as string == currentTheme)
                {
                    CmbTheme.SelectedItem = item;
                    break;
                }
            }
            if (CmbTheme.SelectedItem == null && CmbTheme.Items.Count > 0)
            {
                CmbTheme.SelectedIndex = 0;
            }

            CmbNewTabLocation.SelectedItem = null;
            foreach (ComboBoxItem item in CmbNewTabLocation.Items)
            {
                if (item.Tag is string locTag && locTag == AppSettings.NewTabLocation.ToString())
                {
                    CmbNewTabLocation.SelectedItem = item;
                    break;
                }
            }
            if (CmbNewTabLocation.SelectedItem == null && CmbNewTabLocation.Items.Count > 0)
            {
                CmbNewTabLocation.SelectedIndex = 0;
            }

            TxtNewTabFolder.Text = AppSettings.NewTabFolderPath;
            // Shows or hides the folder row for the selection just restored. The same applies to
            // the startup row below.
            UpdateNewTabFolderRow();

            CmbStartupLocation.SelectedItem = null;
            foreach (ComboBoxItem item in CmbStartupLocation.Items)
            {
                if (item.Tag is string startTag && startTag == AppSettings.StartupMode.ToString())
                {
                    CmbStartupLocation.SelectedItem = item;
                    break;
                }
            }
            if (CmbStartupLocation.SelectedItem == null && CmbStartupLocation.Items.Count > 0)
            {
                CmbStartupLocation.SelectedIndex = 0;
            }

            TxtStartupFolder.Text = AppSettings.StartupFolderPath;
            UpdateStartupFolderRow();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool adminChanged = AppSettings.RunAsAdmin != (ChkRunAsAdmin.IsChecked ?? false);

            // Starts from the stored value, so a missing selection or an unparseable Tag leaves
            // the new-tab location unchanged.
            NewTabStartLocation newTabLoc = AppSettings.NewTabLocation;
            if (CmbNewTabLocation.SelectedItem is ComboBoxItem selItem &&
                selItem.Tag is string tag &&
                Enum.TryParse<NewTabStartLocation>(tag, out var parsed))
            {
                newTabLoc = parsed;
            }

            StartupLocation startupMode = AppSettings.StartupMode;
            if (CmbStartupLocation.SelectedItem is ComboBoxItem startSel &&
                startSel.Tag is string startTag &&
                Enum.TryParse<StartupLocation>(startTag, out var startParsed))
            {
                startupMode = startParsed;
            }

            // The trimmed text is both the value checked with Directory.Exists and the value
            // stored, so surrounding spaces are never saved.
            string newTabFolder = TxtNewTabFolder.Text.Trim();
            string startupFolder = TxtStartupFolder.Text.Trim();

            // Both folder checks run before any setting is written, so returning here leaves every
            // setting untouched and the dialog open for correction. A folder is required only when
            // SpecificFolder is chosen.
            if (newTabLoc == NewTabStartLocation.SpecificFolder && !Directory.Exists(newTabFolder))
            {
                ThemedMessageBox.Show(this, "Choose an existing folder for new tabs, or pick another new-tab option.",
                    "New tab folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (startupMode == StartupLocation.SpecificFolder && !Directory.Exists(startupFolder))
            {
                ThemedMessageBox.Show(this, "Choose an existing folder for the startup location, or pick another startup option.",
                    "Startup folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppSettings.RunWithStartup = ChkRunWithStartup.IsChecked ?? false;
            AppSettings.RunMinimized = ChkRunMinimized.IsChecked ?? false;
            AppSettings.MinimizeToTray = ChkMinimizeToTray.IsChecked ?? false;
            AppSettings.CloseToTray = ChkCloseToTray.IsChecked ?? false;
            AppSettings.RunAsAdmin = ChkRunAsAdmin.IsChecked ?? false;
            AppSettings.SaveWindowPlacement = ChkSaveWindowPlacement.IsChecked ?? false;
            AppSettings.SkipEmptyFolders = ChkSkipEmptyFolders.IsChecked ?? false;
            AppSettings.CloseCopyDialogOnComplete = ChkCloseCopyDialog.IsChecked ?? false;
            AppSettings.ConfirmPaste = ChkConfirmPaste.IsChecked ?? false;
            AppSettings.ConfirmDragAndDrop = ChkConfirmDragDrop.IsChecked ?? false;
            AppSettings.PinLocksTabToPath = ChkPinLocksPath.IsChecked ?? false;
            AppSettings.RenameOnSlowClick = ChkSlowClickRename.IsChecked ?? false;
            AppSettings.RenameNewItemsOnCreate = ChkRenameNewItems.IsChecked ?? false;
            // The delay is stored only if the Tag parses as an int and IsValidSlowClickRenameDelay
            // accepts it; otherwise the previous delay is kept.
            if (CmbSlowClickRenameDelay.SelectedItem is ComboBoxItem delaySelected &&
                delaySelected.Tag is string delayTag &&
                int.TryParse(delayTag, out var delay) &&
                AppSettings.IsValidSlowClickRenameDelay(delay))
            {
                AppSettings.SlowClickRenameDelayMs = delay;
            }
            if (CmbRenameMode.SelectedItem is ComboBoxItem renameModeSel &&
                renameModeSel.Tag is string renameModeTag &&
                Enum.TryParse<RenameStyle>(renameModeTag, out var renameMode))
            {
                AppSettings.RenameMode = renameMode;
            }
            GUI_App.UI.ExplorerOptions.Instance.ShowFullPathInAddressBar = ChkShowFullPath.IsChecked ?? false;

            // The theme is applied through MainWindow.SetTheme only when the owner is a
            // MainWindow, and with no owner the choice is dropped.
            if (CmbTheme.SelectedItem is ComboBoxItem selectedItem)
            {
                string themeName = selectedItem.Tag as string;
                if (themeName != null && Owner is MainWindow mw)
                {
                    mw.SetTheme(themeName);
                }
            }

            AppSettings.NewTabLocation = newTabLoc;
            AppSettings.NewTabFolderPath = newTabFolder;
            AppSettings.StartupMode = startupMode;
            AppSettings.StartupFolderPath = startupFolder;

            // Settings are persisted before the owner refreshes its pinned tab locks, so that
            // refresh sees the new PinLocksTabToPath value.
            AppSettings.Save();
            (Owner as MainWindow)?.RefreshPinnedTabLocks();

            // The restart prompt appears only after the new settings have been saved, so answering
            // No still keeps them.
            if (adminChanged)
            {
                var result = ThemedMessageBox.Show(
                    "The 'Always run as administrator' setting requires a restart to take effect.\n\nRestart now?",
                    "Restart Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The instance mutex is released before the new process starts, so the
                    // relaunched copy does not find it still held by this one.
                    App.ReleaseInstanceMutex();
                    // If MainModule or its FileName is null, an empty path is passed to
                    // Process.Start.
                    string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                    // The application shuts down here without setting DialogResult, so whoever
                    // opened the dialog does not get a result back.
                    WindowManager.Shutdown(0);
                    return;
                }
            }

            // Setting DialogResult on a modal dialog reports acceptance to the code that called
            // ShowDialog.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ChkSlowClickRename_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSlowClickRenameState();
        }

        private void UpdateSlowClickRenameState()
        {
            // Event handlers wired in XAML can fire while InitializeComponent is still building
            // the window, before this combo box exists, so a null control is skipped.
            if (CmbSlowClickRenameDelay == null) return;
            // A null IsChecked is treated as unchecked, which disables the delay choice.
            CmbSlowClickRenameDelay.IsEnabled = ChkSlowClickRename.IsChecked ?? false;
        }

        private void CmbNewTabLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNewTabFolderRow();
        }

        private void UpdateNewTabFolderRow()
        {
            // Same guard as the slow-click state. The selection-changed handler can run during
            // XAML loading before the row is created.
            if (NewTabFolderRow == null) return;
            var selected = CmbNewTabLocation?.SelectedItem as ComboBoxItem;
            // The row is visible only when the selected Tag equals the SpecificFolder name. No
            // selection, or any other Tag, collapses it.
            bool show = selected?.Tag is string tag && tag == NewTabStartLocation.SpecificFolder.ToString();
            NewTabFolderRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseNewTabFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "New tab folder",
                Multiselect = false
            };
            // The browser opens at the typed folder only if that folder exists; otherwise
            // InitialDirectory is left unset.
            if (Directory.Exists(TxtNewTabFolder.Text.Trim()))
            {
                dlg.InitialDirectory = TxtNewTabFolder.Text.Trim();
            }
            // ShowDialog returns a nullable bool, and only an explicit true copies the chosen
            // folder into the text box. Cancelling keeps the old text.
            if (dlg.ShowDialog(this) == true)
            {
                TxtNewTabFolder.Text = dlg.FolderName;
            }
        }

        private void CmbStartupLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStartupFolderRow();
        }

        private void UpdateStartupFolderRow()
        {
            if (StartupFolderRow == null) return;
            var selected = CmbStartupLocation?.SelectedItem as ComboBoxItem;
            // Compares against the StartupLocation enum name, the same Tag format that Save parses
            // with Enum.TryParse.
            bool show = selected?.Tag is string tag && tag == StartupLocation.SpecificFolder.ToString();
            StartupFolderRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseStartupFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Startup folder",
                Multiselect = false
            };
            if (Directory.Exists(TxtStartupFolder.Text.Trim()))
            {
                dlg.InitialDirectory = TxtStartupFolder.Text.Trim();
            }
            // As with the new-tab browser, the path is only written to the text box. It is
            // validated and stored when Save is clicked.
            if (dlg.ShowDialog(this) == true)
            {
                TxtStartupFolder.Text = dlg.FolderName;
            }
        }
    }
}
