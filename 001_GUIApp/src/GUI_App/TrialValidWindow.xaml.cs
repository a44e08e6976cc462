/*
 * A dialog that shows a "Name:" line and a count of remaining days, then closes on OK. The name
 * line is collapsed when the name is null or empty. A fixed list of brush keys is copied from the
 * caller's resource dictionary into the window's own resources.
 */
using System.Windows;

namespace GUI_App
{
    public partial class TrialValidWindow : Window
    {
        public TrialValidWindow(int remainingDays, string displayName, ResourceDictionary resources)
        {
            InitializeComponent();

            if (!string.IsNullOrEmpty(displayName))
            {
                NameTextBlock.Text = $"Name: {displayName}";
            }
            else
            {
                NameTextBlock.Visibility = Visibility.Collapsed;
            }

            if (RemainingDaysTextBlock != null)
            {
                RemainingDaysTextBlock.Text = $"{remainingDays} day(s) remaining";
            }

            ApplyTheme(resources);
        }

        private void ApplyTheme(ResourceDictionary resources)
        {
            try
            {
                var keys = new[]
                {
                    "WindowBackgroundBrush", "ForegroundBrush", "SubtleForegroundBrush",
                    "TextBoxBackgroundBrush", "TextBoxBorderBrush",
                    "AccentBrush", "MenuBackgroundBrush", "MenuBorderBrush"
                };
                foreach (var key in keys)
                {
                    // Keys missing from the given dictionary are skipped, so those brushes keep
                    // this window's own values. Any error while copying is ignored.
                    if (resources.Contains(key))
                        Resources[key] = resources[key];
                }
            }
            catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
