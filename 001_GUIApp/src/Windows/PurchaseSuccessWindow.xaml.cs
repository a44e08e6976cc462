/*
 * Shows the activation code after a purchase, with a button that copies it to the clipboard and
 * shows "✓ Copied!" for two seconds. Theme brushes are copied from the caller's resources using
 * the same key list as the message dialog.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace GUI_App
{
    /// <summary>
    /// Interaction logic for PurchaseSuccessWindow.xaml
    /// </summary>
    public partial class PurchaseSuccessWindow : Window
    {
        private string _activationCode;

        public PurchaseSuccessWindow(string activationCode, ResourceDictionary resources)
        {
            InitializeComponent();
            _activationCode = activationCode;
            
            // The code is stored in the field whether or not the text block exists, so copying
            // still works without it.
            if (ActivationCodeTextBlock != null)
            {
                ActivationCodeTextBlock.Text = activationCode;
            }

            ApplyTheme(resources);
        }

        private void ApplyTheme(ResourceDictionary resources)
        {
            try
            {
                var brushKeys = new[]
                {
                    "WindowBackgroundBrush",
                    "ForegroundBrush",
                    "SubtleForegroundBrush",
                    "TextBoxBackgroundBrush",
                    "TextBoxBorderBrush",
                    "AccentBrush",
                    "MenuBackgroundBrush",
                    "MenuBorderBrush"
                };

                foreach (var key in brushKeys)
                {
                    if (resources.Contains(key))
                    {
                        this.Resources[key] = resources[key];
                    }
                }
            }
            catch
            {
                // Fallback to default theme if resources fail to load
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SetText throws for a null code, and it can also throw when another process holds
                // the clipboard; both cases end in the warning box.
                Clipboard.SetText(_activationCode);
                
                // The caption is saved before it is replaced, with "Copy Code" used when Content
                // is null, so it can be restored afterwards.
                var originalContent = CopyButton.Content?.ToString() ?? "Copy Code";
                CopyButton.Content = "✓ Copied!";
                
                // System.Timers.Timer fires on a thread-pool thread, so the caption reset is
                // marshaled back through Dispatcher.Invoke. With AutoReset false the timer fires
                // once and then disposes itself.
                var timer = new System.Timers.Timer(2000);
                timer.AutoReset = false;
                timer.Elapsed += (_, _) =>
                {
                    Dispatcher.Invoke(() => CopyButton.Content = originalContent);
                    timer.Dispose();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Failed to copy to clipboard: {ex.Message}", 
                               "Copy Error", 
                               MessageBoxButton.OK, 
                               MessageBoxImage.Warning);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
