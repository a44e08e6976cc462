/*
 * A dialog that copies a fixed set of brush resources from a caller-supplied dictionary into its
 * own resources, then closes on OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUI_App
{
    public partial class MaintenanceNoticeWindow : Window
    {
        public MaintenanceNoticeWindow(ResourceDictionary resources)
        {
            InitializeComponent();
            // Copying after InitializeComponent lets these brushes replace same-keyed ones loaded
            // from the markup.
            ApplyTheme(resources);
        }

        private void ApplyTheme(ResourceDictionary resources)
        {
            try
            {
                string[] brushKeys = new[]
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

                foreach (string key in brushKeys)
                {
                    // Keys absent from the caller's dictionary are skipped, keeping this window's
                    // existing value.
                    if (resources.Contains(key))
                        this.Resources[key] = resources[key];
                }
            }
            catch { }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
