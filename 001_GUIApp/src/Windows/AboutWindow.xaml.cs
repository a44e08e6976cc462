/*
 * A dialog that shows the app name from AppConfig and the running assembly's version, using dialog
 * brushes copied from the caller's resources.
 */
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
            // The version is read from the executing assembly's name, so it changes only when the
            // assembly itself is rebuilt with a new version.
            VersionTextBlock.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}";

            ThemeEngine.CopyDialogBrushes(resources, Resources);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
