/*
 * A dialog that shows the user name and activation code exactly as passed in. It uses dialog
 * brushes copied from the caller's resource dictionary, and OK simply closes it.
 */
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

            ThemeEngine.CopyDialogBrushes(resources, Resources);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
