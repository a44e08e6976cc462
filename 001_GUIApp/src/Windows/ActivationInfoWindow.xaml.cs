using System.Windows;

namespace GUI_App
{
    /// <summary>
    /// Shows the activated user's name and activation code.
    /// </summary>
    public partial class ActivationInfoWindow : Window
    {
        public ActivationInfoWindow(string userName, string activationCode, ResourceDictionary resources)
        {
            InitializeComponent();

            UserNameTextBlock.Text = userName;
            ActivationCodeTextBlock.Text = activationCode;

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
                        Resources[key] = resources[key];
                    }
                }
            }
            catch
            {
                // Fallback to default theme if resources fail to load
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
