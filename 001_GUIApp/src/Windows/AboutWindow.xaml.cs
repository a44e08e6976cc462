using System.Reflection;
using System.Windows;

namespace GUI_App
{
    /// <summary>
    /// Shows the app's name and version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(ResourceDictionary resources)
        {
            InitializeComponent();

            Title = $"About {AppConfig.APP_NAME}";
            AppNameTextBlock.Text = AppConfig.APP_NAME;
            VersionTextBlock.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}";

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
