/*
 * A single shared, observable set of file-view options. Each backing field takes its starting
 * value from AppSettings when Instance is first built. Each setter goes through SetOption, which
 * ignores an unchanged value, writes the new one to its matching setting, saves the settings and
 * then raises PropertyChanged, so bound views update after the value is stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GUI_App.UI
{
    /// <summary>
    /// Observable UI options for the Explorer-style file view.
    /// </summary>
    public sealed class ExplorerOptions : INotifyPropertyChanged
    {
        private bool _showFileExtensions = AppSettings.ShowFileExtensions;
        private bool _showHiddenItems = AppSettings.ShowHiddenItems;
        private bool _hideProtectedOperatingSystemFiles = AppSettings.HideProtectedOperatingSystemFiles;
        private bool _alwaysShowIcons = AppSettings.AlwaysShowIcons;
        private bool _showFullPathInAddressBar = AppSettings.ShowFullPathInAddressBar;

        /// <summary>
        /// The constructor is private, so Instance is the only object of this type.
        /// </summary>
        private ExplorerOptions()
        {
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool ShowFileExtensions
        {
            get => _showFileExtensions;
            set => SetOption(ref _showFileExtensions, value);
        }

        public bool ShowHiddenItems
        {
            get => _showHiddenItems;
            set => SetOption(ref _showHiddenItems, value);
        }

        public bool HideProtectedOperatingSystemFiles
        {
            get => _hideProtectedOperatingSystemFiles;
            set => SetOption(ref _hideProtectedOperatingSystemFiles, value);
        }

        public bool AlwaysShowIcons
        {
            get => _alwaysShowIcons;
            set => SetOption(ref _alwaysShowIcons, value);
        }

        public bool ShowFullPathInAddressBar
        {
            get => _showFullPathInAddressBar;
            set => SetOption(ref _showFullPathInAddressBar, value);
        }

        /// <summary>
        /// CallerMemberName passes the calling property's name, which picks the setting to write
        /// and the name used in PropertyChanged.
        /// </summary>
        private void SetOption(ref bool field, bool value, [CallerMemberName] string propertyName = "")
        {
            // Setting the same value again neither saves nor notifies.
            if (field == value) return;
            field = value;

            // Persist
            switch (propertyName)
            {
                case nameof(ShowFileExtensions):
                    AppSettings.ShowFileExtensions = value; break;
                case nameof(ShowHiddenItems):
                    AppSettings.ShowHiddenItems = value; break;
                case nameof(HideProtectedOperatingSystemFiles):
                    AppSettings.HideProtectedOperatingSystemFiles = value; break;
                case nameof(AlwaysShowIcons):
                    AppSettings.AlwaysShowIcons = value; break;
                case nameof(ShowFullPathInAddressBar):
                    AppSettings.ShowFullPathInAddressBar = value; break;
            }
            // Every change saves the whole settings store right away.
            AppSettings.Save();

            // Raised after the value is stored, so PropertyChanged handlers that read AppSettings
            // get the new value.
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public static ExplorerOptions Instance { get; } = new();
    }
}
