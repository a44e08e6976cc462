/*
 * A dialog that loads the five shared Explorer options into checkboxes when it opens and writes
 * all five back on OK. Closing it any other way changes nothing, because only Ok_Click writes to
 * the shared instance.
 */
using System.Windows;
using GUI_App.UI;

namespace GUI_App
{
    /// <summary>
    /// Edits the Explorer view options; OK applies them to <see cref="ExplorerOptions.Instance"/>.
    /// </summary>
    public partial class FolderOptionsWindow : Window
    {
        public FolderOptionsWindow()
        {
            InitializeComponent();

            var options = ExplorerOptions.Instance;
            ChkShowFileExtensions.IsChecked = options.ShowFileExtensions;
            ChkShowHiddenItems.IsChecked = options.ShowHiddenItems;
            ChkHideProtectedOsFiles.IsChecked = options.HideProtectedOperatingSystemFiles;
            ChkAlwaysShowIcons.IsChecked = options.AlwaysShowIcons;
            ChkShowFullPath.IsChecked = options.ShowFullPathInAddressBar;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var options = ExplorerOptions.Instance;
            // IsChecked is nullable, so an indeterminate box counts as off. FileBrowserViewModel
            // reloads its folder when the instance reports a change to hidden items, protected
            // files or extensions.
            options.ShowFileExtensions = ChkShowFileExtensions.IsChecked ?? false;
            options.ShowHiddenItems = ChkShowHiddenItems.IsChecked ?? false;
            options.HideProtectedOperatingSystemFiles = ChkHideProtectedOsFiles.IsChecked ?? false;
            options.AlwaysShowIcons = ChkAlwaysShowIcons.IsChecked ?? false;
            options.ShowFullPathInAddressBar = ChkShowFullPath.IsChecked ?? false;

            DialogResult = true;
        }
    }
}
