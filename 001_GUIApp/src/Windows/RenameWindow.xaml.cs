/*
 * Asks for a new name for one file or folder, with the box prefilled with the current name. Enter
 * or OK sets DialogResult to true, and Escape or Cancel sets it to false. The caller reads NewName
 * after the dialog closes.
 */
using System.Windows;
using System.Windows.Input;

namespace GUI_App
{
    /// <summary>
    /// Modal dialog used to rename a single file or folder.
    /// </summary>
    public partial class RenameWindow : Window
    {
        public RenameWindow(string currentName)
        {
            InitializeComponent();

            CurrentNameLabel.Text = currentName;
            NameBox.Text = currentName;
        }

        /// <summary>The name the user entered, trimmed.</summary>
        public string NewName => NameBox.Text.Trim();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NameBox.Focus();
            // Selecting all the text lets the first keystroke replace the whole name.
            NameBox.SelectAll();
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled stops other handlers from acting on it. Setting
                // DialogResult closes a window opened with ShowDialog.
                e.Handled = true;
                DialogResult = true;
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
