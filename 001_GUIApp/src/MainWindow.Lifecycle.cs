/*
 * Runs the main window's life from construction to close. The constructor applies the saved theme,
 * sets up the shell, restores the saved bounds or cascades the window, and registers it with
 * WindowManager. On load, the window whose plan requests startup validation runs the integrity
 * check, starts the validation service and asks the pipe client about terms, activation and trial.
 * Other windows just mark themselves valid. Shared flags (_initializationStarted, _isInitializing,
 * isActivated, trialValid, _validationBlocked, _lastVisibleMaximized) connect the load, close,
 * tray-restore and state-change handlers, while themes persist under the app's HKCU registry key.
 */
using GUI_App.Core.Shell;
using GUI_App.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace GUI_App
{
    public partial class MainWindow : Window
    {
        // ── Virtualized panel helpers (VirtualizingWrapPanel) ───────────────────
        private int GetPanelCount(Func<UI.VirtualizingWrapPanel, int> selector)
        {
            // Falls back to 1 rather than 0 when FileList's visual tree holds no
            // VirtualizingWrapPanel yet, for example before its template has been applied.
            var panel = FindChild<UI.VirtualizingWrapPanel>(FileList);
            return panel != null ? selector(panel) : 1;
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, so the
        /// first match in that order wins. Root itself is never tested, and null comes back when
        /// nothing below root matches.
        /// </summary>
        private static T FindChild<T>(DependencyObject root) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;
                var found = FindChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        public string WindowTitle => $"Pelnetia File Manager - Trial Version";

        /// <summary>
        /// Delegates to the plan-taking constructor with a single-window plan created from a null
        /// argument.
        /// </summary>
        public MainWindow() : this(WindowLaunchPlanner.CreateSingleWindowPlan(null)) { }

        private FileBrowserViewModel _viewModel = new FileBrowserViewModel();
        private readonly NavigationViewModel _navigationViewModel = new NavigationViewModel();
        private readonly ObservableCollection<FileTab> _tabs = new();
        private readonly List<(FileBrowserViewModel ViewModel, string Path)> _startupTabs = new();
        public ObservableCollection<BreadcrumbSegment> VisibleBreadcrumbs { get; } = new();
        private string _currentTheme = "Dark";
        /// <summary>
        /// InitializeComponent must run before ApplySavedTheme, because that method sets IsChecked
        /// on the ThemeDark/ThemeGrey/ThemeLight menu items defined in XAML. Registration with
        /// WindowManager happens last, after the window has been sized and placed.
        /// </summary>
        public MainWindow(WindowLaunchPlan launchPlan)
        {
            _launchPlan = launchPlan;
            InitializeComponent();
            this.Title = WindowTitle;
            // Window_Closing cancels this token source, so work started with it stops when the
            // window really closes rather than hiding to the tray.
            cancellationTokenSource = new CancellationTokenSource();
            ApplySavedTheme();
            InitializeShell();
            // Window_Loaded reads this flag so that a restored position is not replaced by
            // CenterScreen.
            _restoredWindowPlacement = TryRestoreWindowPlacement();
            if (!_restoredWindowPlacement) PositionWindow();

            WindowManager.Register(this);
        }

        private bool TryRestoreWindowPlacement()
        {
            // Saved bounds apply only to the first window (CascadeIndex 0), only when saving
            // placement is enabled and only when a placement was stored. Cascaded windows are
            // placed by PositionWindow instead.
            if (!AppSettings.SaveWindowPlacement || _launchPlan.CascadeIndex > 0 ||
                !AppSettings.HasSavedWindowPlacement)
                return false;

            // Saved sizes are raised to the minimum size. If MinWidth were 600 and the saved width
            // 200, the window would open 600 wide.
            double width = Math.Max(MinWidth, AppSettings.SavedWindowWidth);
            double height = Math.Max(MinHeight, AppSettings.SavedWindowHeight);
            Rect restoredBounds = PlaceOnVisibleScreen(new Rect(
                AppSettings.SavedWindowLeft,
                AppSettings.SavedWindowTop,
                width,
                height));

            // Left and Top are only honoured with Manual startup location, so this must be set
            // before applying them.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = restoredBounds.Width;
            Height = restoredBounds.Height;
            Left = restoredBounds.Left;
            Top = restoredBounds.Top;
            // Seeding _lastVisibleMaximized from the saved flag lets RestoreFromTray and
            // CaptureWindowPlacement know the window was maximized even if it starts minimized or
            // hidden.
            _lastVisibleMaximized = AppSettings.SavedWindowMaximized;
            if (AppSettings.SavedWindowMaximized)
                WindowState = WindowState.Maximized;
            return true;
        }

        private static Rect PlaceOnVisibleScreen(Rect bounds)
        {
            // Works in the virtual-screen space that spans all monitors, so saved coordinates on a
            // secondary monitor left of the primary one can be negative.
            double virtualLeft = SystemParameters.VirtualScreenLeft;
            double virtualTop = SystemParameters.VirtualScreenTop;
            double virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
            double virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;

            // The window is first shrunk to fit the whole virtual screen. Placement then decides
            // whether the title region is still reachable.
            double width = Math.Min(bounds.Width, SystemParameters.VirtualScreenWidth);
            double height = Math.Min(bounds.Height, SystemParameters.VirtualScreenHeight);
            // The title region counts as visible when more than 80 px of its width overlap the
            // desktop horizontally, the top edge is no more than 8 px above the desktop top, and
            // at least 32 px remain above the bottom. With a 0..1920 desktop, left 1900 and width
            // 800, the test 1900 < 1840 fails.
            bool headerIsVisible = bounds.Left + width > virtualLeft + 80 &&
                                   bounds.Left < virtualRight - 80 &&
                                   bounds.Top >= virtualTop - 8 &&
                                   bounds.Top < virtualBottom - 32;

            if (!headerIsVisible)
            {
                // An unreachable rectangle is centred instead. In the 1920 px example, left
                // becomes (1920 − 800) / 2 = 560, and Max(0, …) keeps an oversized window at the
                // desktop edge.
                return new Rect(
                    virtualLeft + Math.Max(0, (SystemParameters.VirtualScreenWidth - width) / 2),
                    virtualTop + Math.Max(0, (SystemParameters.VirtualScreenHeight - height) / 2),
                    width,
                    height);
            }

            // A reachable rectangle is only nudged: left stays between virtualLeft − width + 80
            // and virtualRight − 80, so at least 80 px remain on screen. A top of −5 is raised to
            // 0.
            double left = Math.Clamp(bounds.Left, virtualLeft - width + 80, virtualRight - 80);
            double top = Math.Clamp(bounds.Top, virtualTop, virtualBottom - 32);
            return new Rect(left, top, width, height);
        }

        internal void CaptureWindowPlacement()
        {
            // In Normal state the live position and actual size are used. When maximized or
            // minimized, RestoreBounds supplies the normal-state rectangle that should be
            // reopened.
            Rect bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, ActualWidth, ActualHeight)
                : RestoreBounds;
            // An empty or zero-size rectangle (Rect.Empty has negative-infinite size) falls back
            // to the window's Left/Top/Width/Height properties.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                bounds = new Rect(Left, Top, Width, Height);

            // Values are stored as whole pixels. Math.Round rounds halves to even, so 100.5
            // becomes 100 and 101.5 becomes 102.
            AppSettings.SavedWindowLeft = (int)Math.Round(bounds.Left);
            AppSettings.SavedWindowTop = (int)Math.Round(bounds.Top);
            AppSettings.SavedWindowWidth = (int)Math.Round(bounds.Width);
            AppSettings.SavedWindowHeight = (int)Math.Round(bounds.Height);
            // A window minimized from the maximized state is saved as maximized, using the state
            // tracked in Window_StateChanged.
            AppSettings.SavedWindowMaximized = WindowState == WindowState.Maximized ||
                                              (WindowState == WindowState.Minimized && _lastVisibleMaximized);
        }

        // Position this window so child windows don't overlap
        private void PositionWindow()
        {
            // Index 0 (the first window) keeps the restored or default position, and only later
            // windows are offset.
            if (_launchPlan.CascadeIndex <= 0) return;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // Offset each window by 30px from center
            double centeredLeft = (SystemParameters.WorkArea.Width - this.Width) / 2;
            double centeredTop = (SystemParameters.WorkArea.Height - this.Height) / 2;
            // Each window moves 30 px per cascade index, capped at index 8, so index 3 gives 90 px
            // and index 12 gives 240 px.
            double cascade = 30 * Math.Min(_launchPlan.CascadeIndex, 8);
            double maxLeft = SystemParameters.WorkArea.Right - this.Width;
            double maxTop = SystemParameters.WorkArea.Bottom - this.Height;
            // Math.Clamp throws when min exceeds max. The Math.Max guard keeps max at least the
            // work-area edge when the window is larger than the work area. With a 1920 px work
            // area and a 1000 px window, centred 460 + 90 = 550 stays below maxLeft 920.
            this.Left = Math.Clamp(centeredLeft + cascade, SystemParameters.WorkArea.Left,
                Math.Max(SystemParameters.WorkArea.Left, maxLeft));
            this.Top = Math.Clamp(centeredTop + cascade, SystemParameters.WorkArea.Top,
                Math.Max(SystemParameters.WorkArea.Top, maxTop));
        }

        // ── Window events ─────────────────────────────────────────────

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A window whose plan skips validation sets every initialization flag directly, so
                // Window_Closing and the activation checks treat it as ready without calling
                // InitializeApplicationAsync.
                if (!_launchPlan.RunStartupValidation)
                {
                    // Secondary windows rely on the already validated primary window.
                    _initializationStarted = true;
                    _isInitializing = false;
                    isActivated = true;
                    trialValid = true;
                    HideMainWindow();
                    WindowManager.EnableTrayMenuItems();
                    return;
                }

                // The shared start-hidden flag is read once here and cleared below, so only this
                // first validated load acts on it.
                _wasStartedHiddenToTray = AppStartupState.StartHiddenToTray;
                // _initializationStarted is set by InitializeApplicationAsync, so a repeated
                // Loaded event takes the else branch and only re-enables interaction.
                if (!_initializationStarted)
                {
                    // While _isInitializing is true, Window_Closing cancels every close attempt.
                    // The tray icon stays hidden and input stays disabled until the activation
                    // check finishes.
                    _isInitializing = true;
                    WindowManager.SetTrayVisible(false);
                    DisableWindowInteraction();
                    // CenterScreen is used only for a visible start without restored bounds.
                    if (!AppStartupState.StartHiddenToTray && !_restoredWindowPlacement)
                        WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    AppStartupState.StartHiddenToTray = false;
                    await InitializeApplicationAsync();

                    // Run minimized: once the start is validated, every window goes to the tray
                    if (_wasStartedHiddenToTray && (isActivated || trialValid))
                    {
                        foreach (var window in Application.Current.Windows.OfType<MainWindow>())
                        {
                            window.ShowInTaskbar = false;
                            window.Hide();
                        }
                    }
                }
                else
                {
                    EnableWindowInteraction();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task InitializeApplicationAsync()
        {
            // The flag makes the method run at most once per window, whether it is called from
            // Window_Loaded or directly.
            if (_initializationStarted) return;
            _initializationStarted = true;

            try
            {
                // The integrity check must pass before the validation service is started. A
                // failure ends the app with exit code 1, the same code used when the service
                // cannot start.
                if (!await IntegrityChecker.LaunchIntegrityCheckerAsync())
                {
                    EnableTrayMenuItems();
                    WindowManager.Shutdown(1);
                    return; // Abort loading if checksum fails
                }

                // Activation and trial status are only queried once the validation service has
                // started, because CheckActivationStatusAsync talks to it through PipeClient.
                if (await AppValidateManager.StartAppValidateAsync())
                {
                    await CheckActivationStatusAsync();
                }
                else
                {
                    EnableTrayMenuItems();
                    ThemedMessageBox.Show("Failed to start validation service!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    WindowManager.Shutdown(1);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused during startup validation, so the checks cannot be cut off
            // halfway.
            if (_isInitializing) { e.Cancel = true; return; }
            bool isLastWindow = WindowManager.Count <= 1;

            // With close-to-tray enabled, closing the last remaining window just hides it. A real
            // shutdown, or closing one of several windows, goes on to tear down.
            if (!WindowManager.IsShuttingDown && AppSettings.CloseToTray && isLastWindow)
            {
                e.Cancel = true;
                this.ShowInTaskbar = false;
                this.Hide();
                return;
            }

            // Teardown cancels pending work, ends any inline rename and cancels the tabs. It then
            // unsubscribes from the static FolderChanged event, which would otherwise keep a
            // reference to this window.
            cancellationTokenSource?.Cancel();
            CloseInlineRename();
            CancelAllTabs();
            ShellFileRefresh.FolderChanged -= ShellFileRefresh_FolderChanged;

            // The session is saved only when the user closes the last window, not while
            // WindowManager is already shutting down.
            if (!WindowManager.IsShuttingDown && isLastWindow)
                WindowManager.SaveSession();
        }

        // Brings the window back from the tray to its last visible state
        internal void RestoreFromTray()
        {
            // Once a fatal validation dialog has set _validationBlocked, the tray can no longer
            // bring the window back.
            if (_validationBlocked) return;

            this.ShowInTaskbar = true;
            this.Show();
            // Show alone would leave the window in the Minimized state, so the last visible state
            // is reapplied explicitly.
            this.WindowState = _lastVisibleMaximized ? WindowState.Maximized : WindowState.Normal;
            _wasStartedHiddenToTray = false;
            EnableWindowInteraction();
            this.Activate();
        }

        internal bool IsValidationBlocked => _validationBlocked;

        /// <summary>
        /// Exit code 0 marks a normal exit, unlike the code 1 used for integrity or
        /// validation-start failures.
        /// </summary>
        private void ForceExit() => WindowManager.Shutdown(0);

        private void EnableTrayMenuItems()
        {
            WindowManager.EnableTrayMenuItems();
        }

        // ── Minimize to Tray ───────────────────────────────────────────
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Only non-minimized states update the flag, so minimizing keeps the state a later
            // restore should return to.
            if (WindowState != WindowState.Minimized)
                _lastVisibleMaximized = WindowState == WindowState.Maximized;

            UpdateMaximizeButtonIcon();

            // With minimize-to-tray on, the taskbar button is removed as well. RestoreFromTray
            // reverses both steps.
            if (WindowState == WindowState.Minimized && AppSettings.MinimizeToTray)
            {
                this.ShowInTaskbar = false;
                this.Hide();
            }
        }

        // ── Caption buttons ───────────────────────────────────────────
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount == 2)
                {
                    // Double-click on title bar = Maximize / Restore
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }
                else
                {
                    // DragMove throws when the left button is no longer pressed, and the empty
                    // catch swallows that and any other error from either branch.
                    DragMove();
                }
            }
            catch { }
        }

        private void UpdateMaximizeButtonIcon()
        {
            try
            {
                // State changes can arrive before the caption elements exist, so the method
                // returns early while either one is still null.
                if (MaximizeIcon == null || MaximizeButton == null) return;
                if (WindowState == WindowState.Maximized)
                {
                    MaximizeIcon.Text = "❐";
                    MaximizeButton.ToolTip = "Restore";
                }
                else
                {
                    MaximizeIcon.Text = "◻";
                    MaximizeButton.ToolTip = "Maximize";
                }
            }
            catch { }
        }

        // ── Menu Exit Click ───────────────────────────────────────────
        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            HideAutoHideMenu(true);
            // Exit goes straight to application shutdown, which skips the close-to-tray path in
            // Window_Closing.
            ForceExit();
        }

        // ── Settings Click ───────────────────────────────────────────
        private void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            HideAutoHideMenu(true);
            var settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;
            // ShowDialog with this window as owner blocks input to it until settings are closed.
            settingsWindow.ShowDialog();
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            HideAutoHideMenu(true);
            var aboutWindow = new AboutWindow(this.Resources);
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        // ── Theme Engine ──────────────────────────────────────────────

        private ThemeEngine.Theme StringToTheme(string themeStr) => themeStr switch
        {
            "Grey" => ThemeEngine.Theme.Grey,
            "Light" => ThemeEngine.Theme.Light,
            _ => ThemeEngine.Theme.Dark
        };

        private void ApplySavedTheme()
        {
            string saved = null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH);
                // A missing key, a non-string value or a read error leaves saved as null, which
                // selects Dark below.
                saved = key?.GetValue("Theme") as string;
            }
            catch { }

            _currentTheme = string.IsNullOrEmpty(saved) ? "Dark" : saved;
            ThemeEngine.Apply(StringToTheme(_currentTheme));

            // Update radio check state
            ThemeDark.IsChecked = _currentTheme == "Dark";
            ThemeGrey.IsChecked = _currentTheme == "Grey";
            ThemeLight.IsChecked = _currentTheme == "Light";
        }

        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            // The menu item's Tag carries the theme name, and a missing Tag selects Dark.
            SetTheme(mi.Tag?.ToString() ?? "Dark");
        }

        public string CurrentTheme => _currentTheme;

        public void SetTheme(string theme)
        {
            // Anything other than Grey or Light is stored as Dark, so only the three known names
            // reach the menu, ThemeEngine and the registry.
            _currentTheme = theme is "Grey" or "Light" ? theme : "Dark";

            // Update checkmarks
            ThemeDark.IsChecked = _currentTheme == "Dark";
            ThemeGrey.IsChecked = _currentTheme == "Grey";
            ThemeLight.IsChecked = _currentTheme == "Light";

            // Apply theme
            ThemeEngine.Apply(StringToTheme(_currentTheme));

            // Save to registry HKEY_CURRENT_USER
            try
            {
                // CreateSubKey opens the key or creates it if missing. A write failure is ignored,
                // so the theme still applies for this session even when it cannot be saved.
                using var key = Registry.CurrentUser.CreateSubKey(AppConfig.REGISTRY_PATH);
                key?.SetValue("Theme", _currentTheme, RegistryValueKind.String);
            }
            catch { }
        }

        private void MenuActivate_Click(object sender, RoutedEventArgs e)
        {
            HideAutoHideMenu(true);
            // An activated copy shows the stored user name and code, and any other state opens the
            // offline activation form.
            if (isActivated)
            {
                var infoWindow = new ActivationInfoWindow(GetActivationUserName(), GetActivationCode(), this.Resources)
                {
                    Owner = this
                };
                infoWindow.ShowDialog();
            }
            else
            {
                ShowOfflineActivationForm();
            }
        }

        private static string GetActivationUserName()
        {
            try
            {
                // Each lookup opens the key read-only and falls back to fixed placeholder text on
                // a missing key, an empty value or an error, so the info dialog always gets text.
                using var key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH, writable: false);
                var value = key?.GetValue("UserName") as string;
                if (!string.IsNullOrEmpty(value)) return value;
            }
            catch { }
            return "Unknown user";
        }

        // Activation: Only retrieve code from registry
        private static string GetActivationCode()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH, writable: false);
                var value = key?.GetValue("ActivationCode") as string;
                if (!string.IsNullOrEmpty(value)) return value;
            }
            catch { }
            return "No activation code found";
        }

        private async void MenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            HideAutoHideMenu(true);
            try
            {
                var response = await PipeClient.CheckForUpdatesAsync();

                // A missing or false "success" field counts as failure, and the service's own
                // error text is shown when present.
                if (!(response["success"]?.Value<bool>() ?? false))
                {
                    string error = response["error"]?.ToString() ?? "Could not check for updates.";
                    var errorDialog = new MessageDialogWindow(this.Resources, "Check for Updates", error);
                    // WPF throws when Owner is set to a window that has never been shown, so
                    // ownership is only assigned once this window is loaded.
                    if (this.IsLoaded) errorDialog.Owner = this;
                    errorDialog.ShowDialog();
                    return;
                }

                bool updateAvailable = response["update_available"]?.Value<bool>() ?? false;
                if (updateAvailable)
                {
                    // Fallback texts fill in when the response omits the version fields.
                    string currentVersion = response["current_version"]?.ToString() ?? "1.0.0.0";
                    string remoteVersion = response["latest_version"]?.ToString() ?? "";
                    string msg = $"A new version is available!\n\n" +
                                 $"Your current version: {currentVersion}\n" +
                                 $"Latest version: {remoteVersion}\n\n" +
                                 $"{AppConfig.GetUpdateLinksText()}\n\n" +
                                 $"{AppConfig.UPDATE_NOTES}";

                    var updateDialog = new MessageDialogWindow(this.Resources, "New Version Available", msg);
                    if (this.IsLoaded) updateDialog.Owner = this;
                    updateDialog.ShowDialog();
                }
                else
                {
                    var upToDateDialog = new MessageDialogWindow(this.Resources, "Check for Updates", "You are up to date!");
                    if (this.IsLoaded) upToDateDialog.Owner = this;
                    upToDateDialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                var errorDialog = new MessageDialogWindow(this.Resources, "Check for Updates", $"Could not check for updates.\n\n{ex.Message}");
                if (this.IsLoaded) errorDialog.Owner = this;
                errorDialog.ShowDialog();
            }
        }

        // Activation: Silently get info via IPC
        private async Task CheckActivationStatusAsync()
        {
            try
            {
                // Validation disabled: skip the validation service and start directly.
                if (!AppConfig.EnableValidation)
                {
                    // With validation turned off, this branch performs the same end-of-startup
                    // steps as the normal path: flags set, initialization ended, tray shown, menus
                    // and input enabled.
                    isActivated = true;
                    trialValid = true;
                    StatusLabel.Text = "Software activated. Full version! (Validation disabled)";
                    HideMainWindow();
                    _isInitializing = false;
                    WindowManager.SetTrayVisible(true);
                    EnableTrayMenuItems();
                    EnableWindowInteraction();
                    return;
                }

                // The native handle serves as the owner for the splash shown through PipeClient.
                IntPtr windowHandle = new WindowInteropHelper(this).Handle;

                DisableWindowInteraction();

                await PipeClient.ShowInitializingAsync(windowHandle);

                // 1. Check IPC Terms and Privacy Status
                var termsCheck = await PipeClient.CheckTermsAcceptedAsync();
                // The terms step runs only when the terms query itself succeeds. A failed query
                // goes straight to the activation check.
                if (termsCheck["success"]?.Value<bool>() ?? false)
                {
                    bool termsAccepted = termsCheck["terms_accepted"]?.Value<bool>() ?? false;
                    if (!termsAccepted)
                    {
                        // Drop the splash before the terms dialog is shown.
                        await PipeClient.HideInitializingAsync();
                        EnableWindowInteraction();
                        // Brief grace period before showing the dialog.
                        await Task.Delay(500);
                        DisableWindowInteraction();

                        var termsResult = await PipeClient.ShowTermsAndPrivacyAsync(AppConfig.TERMS_AND_PRIVACY_INFO);

                        EnableWindowInteraction();

                        // A failed or cancelled terms dialog stops the validation service and
                        // exits with code 0. An error message first blocks tray restore and is
                        // shown, while a plain cancel exits silently.
                        if (!(termsResult["success"]?.Value<bool>() ?? false) || (termsResult["cancelled"]?.Value<bool>() ?? false))
                        {
                            EnableTrayMenuItems();
                            await AppValidateManager.StopAppValidateAsync();
                            string termsError = termsResult["error"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(termsError))
                            {
                                _validationBlocked = true;
                                DisableWindowInteraction();
                                var termsDialog = new MessageDialogWindow(this.Resources, "Application Cannot Start",
                                    $"The application is closing because the validation service reported an error:\n\n{termsError}");
                                if (this.IsLoaded) termsDialog.Owner = this;
                                termsDialog.ShowDialog();
                            }
                            WindowManager.Shutdown(0);
                            return;
                        }

                        // After acceptance the splash returns for the activation query, with input
                        // disabled again.
                        DisableWindowInteraction();
                        await PipeClient.ShowInitializingAsync(windowHandle);
                        await Task.Delay(500);
                    }
                }

                // 2. Check activation & Trial
                var response = await PipeClient.CheckActivationAndTrialAsync();
                // Startup ends here, before the response is processed, so the trial and activation
                // dialogs below run with closing allowed and the tray active.
                await PipeClient.HideInitializingAsync();
                _isInitializing = false;
                WindowManager.SetTrayVisible(true);
                EnableTrayMenuItems();
                EnableWindowInteraction();
                await ProcessValidationResponseAsync(response, windowHandle);
            }
            catch (Exception ex)
            {
                // Any failure during the check gets the same end-of-startup cleanup, then an error
                // box and the offline activation form.
                await PipeClient.HideInitializingAsync();
                _isInitializing = false;
                WindowManager.SetTrayVisible(true);
                EnableTrayMenuItems();
                EnableWindowInteraction();
                ThemedMessageBox.Show($"Failed to check license!\n\nError: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ShowOfflineActivationForm();
            }
        }

        private async Task ProcessValidationResponseAsync(JObject response, IntPtr windowHandle)
        {
            // Failures split on the error text: a case-insensitive "outdated" substring closes the
            // app with update info, and any other error opens the offline activation form.
            if (!(response["success"]?.Value<bool>() ?? false))
            {
                string error = response["error"]?.ToString() ?? "Unknown error";
                if (error.Contains("outdated", StringComparison.OrdinalIgnoreCase))
                {
                    await AppValidateManager.StopAppValidateAsync();
                    _validationBlocked = true;
                    DisableWindowInteraction();
                    var updateDialog = new MessageDialogWindow(
                        this.Resources,
                        "Update Required",
                        $"{error}\n\n{AppConfig.GetUpdateLinksText()}\n\n{AppConfig.UPDATE_NOTES}\n\nThe application will now close.");
                    if (this.IsLoaded) updateDialog.Owner = this;
                    updateDialog.ShowDialog();
                    WindowManager.Shutdown(0);
                    return;
                }
                ShowOfflineActivationForm();
                return;
            }

            // An activated response ends processing. If neither activation nor "trial_checked" is
            // reported, nothing else happens and both flags keep their current values.
            bool isSoftwareActivated = response["is_activated"]?.Value<bool>() ?? false;
            if (isSoftwareActivated)
            {
                isActivated = true;
                string? code = response["activation_code"]?.ToString();
                StatusLabel.Text = $"Software activated. Full version!";
                HideMainWindow();
                return;
            }

            bool trialChecked = response["trial_checked"]?.Value<bool>() ?? false;
            if (trialChecked)
            {
                userExists = response["user_exists"]?.Value<bool>() ?? false;

                if (userExists)
                {
                    bool isExpired = response["is_expired"]?.Value<bool>() ?? false;
                    // Existing trial users always see the Activate button, whether their trial is
                    // expired or not.
                    ActivateButton.Visibility = Visibility.Visible;

                    if (isExpired)
                    {
                        bool maintenanceMode = response["maintenance_mode"]?.Value<bool>() ?? false;
                        // An expired trial in maintenance mode is still allowed to run: trialValid
                        // is set without the expired dialog or the activation form.
                        if (maintenanceMode)
                        {
                            var maintenanceDialog = new MaintenanceNoticeWindow(this.Resources);
                            if (this.IsLoaded) maintenanceDialog.Owner = this;
                            maintenanceDialog.ShowDialog();
                            trialValid = true;
                            return;
                        }
                        // days_expired and remaining_days default to 0 when absent.
                        int daysExpired = response["days_expired"]?.Value<int>() ?? 0;
                        var expiredDialog = new TrialExpiredWindow(daysExpired, this.Resources);
                        if (this.IsLoaded) expiredDialog.Owner = this;
                        expiredDialog.ShowDialog();
                        StatusLabel.Text = $"Trial expired. Click 'Activate' to continue.";
                        trialValid = false;
                        ShowOfflineActivationForm();
                    }
                    else
                    {
                        int remainingDays = response["remaining_days"]?.Value<int>() ?? 0;
                        string userName = "User";
                        // The entered name is used only when it is a single value such as a
                        // string. An object or array (HasValues true) leaves the default "User".
                        if (response["name_entered"] != null && !response["name_entered"].HasValues)
                            userName = response["name_entered"].ToString();

                        var validDialog = new TrialValidWindow(remainingDays, userName, this.Resources);
                        if (this.IsLoaded) validDialog.Owner = this;
                        validDialog.ShowDialog();
                        StatusLabel.Text = $"Trial valid - {remainingDays} days remaining. Upgrade anytime!";
                        trialValid = true;
                    }
                }
                else
                {
                    // New user: clear the stored terms acceptance
                    try
                    {
                        // The key is opened writable, and DeleteValue is told not to throw, so a
                        // missing TermsAccepted value is fine.
                        using var key = Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH, true);
                        key?.DeleteValue("TermsAccepted", false);
                    }
                    catch { }

                    await Task.Delay(300);
                    DisableWindowInteraction();
                    var termsResult = await PipeClient.ShowTermsAndPrivacyAsync(AppConfig.TERMS_AND_PRIVACY_INFO);
                    EnableWindowInteraction();

                    // A new user who declines or fails the terms dialog stops the service, is
                    // warned and exits with code 0.
                    if (!(termsResult["success"]?.Value<bool>() ?? false) || (termsResult["cancelled"]?.Value<bool>() ?? false))
                    {
                        EnableTrayMenuItems();
                        await AppValidateManager.StopAppValidateAsync();
                        ThemedMessageBox.Show("You must accept the terms to use this software.\n\nThe application will now close.", "Terms Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        WindowManager.Shutdown(0);
                        return;
                    }

                    // Re-show the splash only after the terms dialog has completed.
                    IntPtr splashOwner = windowHandle != IntPtr.Zero
                        ? windowHandle
                        : new WindowInteropHelper(this).Handle;
                    DisableWindowInteraction();
                    await PipeClient.ShowInitializingAsync(splashOwner);
                    await Task.Delay(500); // let splash transition complete

                    var retryResponse = await PipeClient.CheckActivationAndTrialAsync();
                    await PipeClient.HideInitializingAsync();
                    EnableWindowInteraction();
                    // The retry response goes through the same decision tree, and each retry that
                    // again reports a new user repeats the terms step.
                    await ProcessValidationResponseAsync(retryResponse, IntPtr.Zero);
                }
            }
        }
    }
}
