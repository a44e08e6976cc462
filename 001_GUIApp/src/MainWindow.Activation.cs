/*
 * Runs the window's licensing flow from JSON replies that PipeClient returns.
 * ProcessValidationResponse routes a license check to one of several outcomes: the activated view,
 * trial dialogs, a maintenance notice, onboarding for a new user, or the offline activation form.
 * SubmitButton_Click creates a user, and ActivateButton_Click opens the activation form. The
 * fields isActivated, trialValid and userExists are shared by these handlers.
 * ShowOfflineActivationForm reads trialValid and isActivated to decide whether a cancelled or
 * failed activation closes the app, so callers must set them before calling it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GUI_App
{
    public partial class MainWindow : Window
    {
        private void ProcessValidationResponse(JObject response)
        {
            // Every boolean key is read with ?? false, so a missing or null key counts as false; a
            // reply without "success" takes this failure branch.
            if (!(response["success"]?.Value<bool>() ?? false))
            {
                string error = response["error"]?.ToString() ?? "Unknown error";
                ThemedMessageBox.Show(
                    "Failed to check license!\n\nError: " + error,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                // After a failed check the user is sent straight to the activation form, with
                // trialValid and isActivated unchanged.
                ShowOfflineActivationForm();
                return;
            }

            // Activation is tested before any trial key, so an activated reply ignores
            // trial_checked and the expiry fields.
            if (response["is_activated"]?.Value<bool>() ?? false)
            {
                isActivated = true;
                string activationCode = response["activation_code"]?.ToString();

                StatusLabel.Text = $"Software activated. Full version!";
                HideMainWindow();
            }
            else if (response["trial_checked"]?.Value<bool>() ?? false)
            {

                // Stored for later handlers; SubmitButton_Click sets it to true after creating an
                // account.
                userExists = response["user_exists"]?.Value<bool>() ?? false;
                if (userExists)
                {
                    // Existing users get the Activate button whether their trial is expired or
                    // still running.
                    ActivateButton.Visibility = Visibility.Visible;

                    if (response["is_expired"]?.Value<bool>() ?? false)
                    {
                        // The maintenance branch returns early, so the expired dialog, the status
                        // text and the activation form are all skipped.
                        if (response["maintenance_mode"]?.Value<bool>() ?? false)
                        {
                            var notice = new MaintenanceNoticeWindow(Resources);
                            // WPF will not accept as Owner a window that has never been shown, so
                            // before load the dialog opens unowned.
                            if (IsLoaded)
                                notice.Owner = this;
                            notice.ShowDialog();

                            trialValid = true; // Allow use while in maintenance mode
                            return;
                        }

                        // Show trial expired window as a dialog
                        int daysExpired = response["days_expired"]?.Value<int>() ?? 0;
                        // A missing days_expired shows as 0.
                        var trialExpiredWindow = new TrialExpiredWindow(daysExpired, Resources);
                        if (IsLoaded)
                            trialExpiredWindow.Owner = this;
                        trialExpiredWindow.ShowDialog();
                        StatusLabel.Text = "Trial expired. Click 'Activate' to continue.";

                        // Cleared before the activation form opens, so cancelling that form leads
                        // to shutdown unless activation succeeds.
                        trialValid = false;
                        ShowOfflineActivationForm();
                    }
                    else
                    {
                        // Show trial valid window as a dialog
                        int remainingDays = response["remaining_days"]?.Value<int>() ?? 0;

                        string name = "User";
                        // HasValues is false for a plain value such as "sam", which replaces the
                        // default; an object like {"first":"x"} has child values, so "User" is
                        // kept.
                        if (response["name_entered"] is JToken nameToken && !nameToken.HasValues)
                            name = nameToken.ToString();

                        var trialValidWindow = new TrialValidWindow(remainingDays, name, Resources);
                        if (IsLoaded)
                            trialValidWindow.Owner = this;
                        trialValidWindow.ShowDialog();
                        StatusLabel.Text = $"Trial valid - {remainingDays} days remaining. Upgrade anytime!";

                        // Marks the trial as valid, so a later cancelled activation only updates
                        // the status instead of closing the app.
                        trialValid = true;
                    }
                }
                else
                {
                    // New user - show username entry in main window

                    ShowMainWindow();
                }
            }
        }

        /// <summary>
        /// Despite its name, this shows the onboarding controls, hides Activate and re-enables the
        /// inputs that SubmitButton_Click disables.
        /// </summary>
        private void ShowMainWindow()
        {
            OnboardingPanel.Visibility = Visibility.Visible;
            UsernameTextBox.Visibility = Visibility.Visible;
            SubmitButton.Visibility = Visibility.Visible;
            ActivateButton.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "Please enter your username:";
            UsernameTextBox.IsEnabled = true;
            SubmitButton.IsEnabled = true;
        }

        /// <summary>
        /// Only onboarding controls are hidden, and the menu entries are swapped to their activated
        /// variants; the window itself stays visible.
        /// </summary>
        private void HideMainWindow()
        {
            OnboardingPanel.Visibility = Visibility.Collapsed;
            UsernameTextBox.Visibility = Visibility.Collapsed;
            SubmitButton.Visibility = Visibility.Collapsed;

            MenuActivated.Visibility = Visibility.Visible;
            MenuActivateItem.Visibility = Visibility.Collapsed;
            MoreMenuActivated.Visibility = Visibility.Visible;
            MoreMenuActivateItem.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Input is trimmed, so a username made only of whitespace is rejected before any pipe
        /// call.
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(username))
            {
                ThemedMessageBox.Show(
                    "Please enter a username!",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            StatusLabel.Text = "Creating user account...";
            // The controls stay disabled while the request is pending, which also stops Enter in
            // the box from starting a second request.
            UsernameTextBox.IsEnabled = false;
            SubmitButton.IsEnabled = false;


            JObject response = await PipeClient.CreateUserAsync(username);

            if (response["success"]?.Value<bool>() ?? false)
            {
                // If the reply has no trial_days, the message shows 3.
                int trialDays = response["trial_days"]?.Value<int>() ?? 3;

                ThemedMessageBox.Show(
                    $"User account created successfully!\n\nTrial Period: {trialDays} days\n\nClick OK to continue.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                userExists = true;
                trialValid = true;
                HideMainWindow();
                StatusLabel.Text = "Trial is valid. Enjoy using the app!";
            }
            else
            {
                string error = response["error"]?.ToString() ?? "Unknown error";
                ThemedMessageBox.Show(
                    "Failed to create user!\n\nError: " + error,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                // Re-enabled so the user can correct the name and try again.
                UsernameTextBox.IsEnabled = true;
                SubmitButton.IsEnabled = true;
                StatusLabel.Text = "Please enter your username:";
            }
        }

        private void UsernameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Reuses the click handler; being async void, it returns at its first await.
                SubmitButton_Click(sender, e);
            }
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOfflineActivationForm();
        }

        /// <summary>
        /// Uses Win32 EnableWindow on the HWND rather than WPF IsEnabled; before the window has a
        /// handle, the handle is zero and nothing happens.
        /// </summary>
        private void DisableWindowInteraction()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                NativeMethods.EnableWindow(hwnd, false);
            }
        }

        /// <summary>
        /// Re-enables the window and then pulls it to the front, because a dialog shown elsewhere
        /// may own the foreground by then.
        /// </summary>
        private void EnableWindowInteraction()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                NativeMethods.EnableWindow(hwnd, true);

                try
                {
                    IntPtr foreground = NativeMethods.GetForegroundWindow();
                    uint foregroundThread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
                    uint thisThread = NativeMethods.GetCurrentThreadId();

                    // Windows limits SetForegroundWindow when another thread owns the foreground,
                    // so that thread's input is briefly attached to ours and detached right after.
                    // A zero thread id means no foreground window, and the call is made directly.
                    if (foregroundThread != 0 && foregroundThread != thisThread)
                    {
                        NativeMethods.AttachThreadInput(foregroundThread, thisThread, true);
                        NativeMethods.SetForegroundWindow(hwnd);
                        NativeMethods.AttachThreadInput(foregroundThread, thisThread, false);
                    }
                    else
                    {
                        NativeMethods.SetForegroundWindow(hwnd);
                    }
                }
                catch
                {
                }

                // Keyboard focus is set on our handle whether or not the foreground call
                // succeeded.
                NativeMethods.SetFocus(hwnd);
            }

            try
            {
                // WPF Activate is a further attempt, made even without a handle; any exception is
                // ignored.
                Activate();
            }
            catch
            {
            }

            try
            {
                // Switching Topmost on and off raises the window to the top of the z-order and
                // then restores normal stacking.
                Topmost = true;
                Topmost = false;
            }
            catch
            {
            }
        }
        /// <summary>
        /// async void, so synchronous callers such as ProcessValidationResponse carry on as soon as
        /// the first await starts, without waiting for the result.
        /// </summary>
        private async void ShowOfflineActivationForm()
        {
            DisableWindowInteraction();

            // The window stays disabled until the pipe reply arrives; its handle is passed along
            // with the request.
            JObject response = await PipeClient.ShowOfflineActivationDialogAsync(new WindowInteropHelper(this).Handle);

            EnableWindowInteraction();

            if (response["success"]?.Value<bool>() ?? false)
            {
                // The code is only shown for a purchase; a missing code becomes an empty string.
                string activationCode = response["activation_code"]?.ToString() ?? "";
                bool wasPurchase = response["was_purchase"]?.Value<bool>() ?? false;

                if (wasPurchase)
                {
                    var purchaseSuccessWindow = new PurchaseSuccessWindow(activationCode, Resources);
                    if (IsLoaded)
                        purchaseSuccessWindow.Owner = this;
                    purchaseSuccessWindow.ShowDialog();
                }
                else
                {
                    ThemedMessageBox.Show(
                        $"Activation Successful!\n\nYour software has been activated and is ready to use.\n\nThank you for choosing our software.",
                        "Activation Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }

                isActivated = true;
                // Activation sets the same UI state that an activated license check sets.
                HideMainWindow();
                StatusLabel.Text = "Software activated. Full version!";
            }
            else
            {
                if (response["cancelled"]?.Value<bool>() ?? false)
                {
                    // Cancelling closes the app only when there is neither a valid trial nor an
                    // activation; otherwise only the status changes.
                    if (!trialValid && !isActivated)
                    {
                        // Validation is stopped before Shutdown in both closing paths.
                        await AppValidateManager.StopAppValidateAsync();
                        WindowManager.Shutdown(0);
                    }
                    else
                    {
                        StatusLabel.Text = "Activation cancelled.";
                    }
                }
                else
                {
                    string error = response["error"]?.ToString() ?? "Unknown error";
                    if (!trialValid && !isActivated)
                    {
                        await AppValidateManager.StopAppValidateAsync();
                        // Sets _validationBlocked and disables the window again before showing the
                        // modal error. The app then exits as soon as that dialog is dismissed.
                        _validationBlocked = true;
                        DisableWindowInteraction();

                        var msgWindow = new MessageDialogWindow(Resources, "Application Cannot Start", $"The application is closing because the validation service reported an error:\n\nActivation failed and no valid trial exists.\n" + error);
                        if (IsLoaded)
                            msgWindow.Owner = this;
                        msgWindow.ShowDialog();
                        WindowManager.Shutdown(0);
                    }
                    else
                    {
                        ThemedMessageBox.Show(
                            $"Activation failed.\n\nError: " + error,
                            "Activation Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                    }
                }
            }
        }
    }
}
