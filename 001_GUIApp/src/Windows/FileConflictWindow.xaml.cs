/*
 * A modal dialog that lists the names a paste would collide with and the sources it leaves out,
 * and returns the chosen ConflictResolution. Ask is the only way in, since the constructor is
 * private; it reads the result from the field after ShowDialog returns. Resolution_Click takes the
 * enum name from the clicked button's Tag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GUI_App.Core.FileOperations;

namespace GUI_App
{
    /// <summary>
    /// Asks what a paste does with items that already exist at its destination.
    /// </summary>
    public partial class FileConflictWindow : Window
    {
        /// <summary>
        /// Caps how many names are listed; for example, 8 clashes show 5 names followed by "… and 3
        /// more".
        /// </summary>
        private const int ShownNames = 5;

        private ConflictResolution? _resolution;

        private FileConflictWindow(FileConflictInfo conflict)
        {
            InitializeComponent();

            var existing = conflict.ExistingPaths;
            // With no name clashes, only the left-out items remain to report, so Replace and Keep
            // both are hidden.
            if (existing.Count == 0)
            {
                TitleTextBlock.Text = "Some items cannot be pasted here";
                NamesTextBlock.Visibility = Visibility.Collapsed;
                ReplaceButton.Visibility = Visibility.Collapsed;
                KeepBothButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                var folder = DisplayName(conflict.Destination);
                TitleTextBlock.Text = existing.Count == 1
                    ? $"An item named '{Path.GetFileName(existing[0])}' is already in '{folder}'"
                    : $"{existing.Count:N0} items with the same names are already in '{folder}'";
                NamesTextBlock.Text = string.Join("\n", existing.Take(ShownNames).Select(Path.GetFileName)) +
                    (existing.Count > ShownNames ? $"\n… and {existing.Count - ShownNames:N0} more" : string.Empty);
            }

            if (conflict.IntoItself.Count == 0)
                IntoItselfTextBlock.Visibility = Visibility.Collapsed;
            else
                IntoItselfTextBlock.Text = "Left out, as the destination is inside it or it is already there: " +
                    string.Join(", ", conflict.IntoItself.Select(DisplayName));
        }

        /// <summary>Shows the conflict; returns the chosen resolution, or null when cancelled.</summary>
        public static ConflictResolution? Ask(Window owner, FileConflictInfo conflict)
        {
            var window = new FileConflictWindow(conflict) { Owner = owner };
            window.ShowDialog();
            // Stays null when the dialog is closed without a resolution button being clicked.
            return window._resolution;
        }

        private static string DisplayName(string path)
        {
            var trimmed = Path.TrimEndingDirectorySeparator(path);
            var name = Path.GetFileName(trimmed);
            // For a drive root such as "C:\", GetFileName is empty, so the root path itself is
            // shown.
            return string.IsNullOrEmpty(name) ? trimmed : name;
        }

        private void Resolution_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes the dialog, ending ShowDialog in Ask.
            _resolution = Enum.Parse<ConflictResolution>((string)((Button)sender).Tag);
            DialogResult = true;
        }
    }
}
