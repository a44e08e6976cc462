/*
 * Sets a navigation Image's Source to a 16-pixel icon for the path attached through Path, using a
 * Tag token so that only the latest request's result is applied. There is no cancellation: an
 * earlier lookup runs to the end, and its result is dropped if Tag has changed by then. Images are
 * tracked weakly once they reach Reload, so RefreshPath and RefreshAll can redo them.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GUI_App.Core.Shell
{
    /// <summary>
    /// Attached behavior that loads the shell icon for a navigation row's path;
    /// the user's home folder gets its shell item icon.
    /// The actual icon lookup is done on a background thread.
    /// </summary>
    public static class NavIconBehavior
    {
        /// <summary>
        /// Shell name passed to GetShellItemIcon when the path is the user profile folder.
        /// </summary>
        const string HomeShellName = "shell:::{f874310e-b6b7-47dc-bc84-b9e6b38f5903}";


        public static readonly DependencyProperty PathProperty =
            DependencyProperty.RegisterAttached(
                "Path",
                typeof(string),
                typeof(NavIconBehavior),
                new PropertyMetadata(null, OnPathChanged));

        /// <summary>
        /// The values are placeholders; the table serves only as a weak set of images seen by
        /// Reload.
        /// </summary>
        private static readonly ConditionalWeakTable<Image, object> Requests = new();

        public static void SetPath(DependencyObject element, string value)
            => element.SetValue(PathProperty, value);

        public static string? GetPath(DependencyObject element)
            => (string?)element.GetValue(PathProperty);

        private static void OnPathChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Uses the new value from the event arguments rather than reading it back from the
            // element.
            Reload(sender, e.NewValue as string);
        }

        public static void RefreshPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            var images = new System.Collections.Generic.List<Image>();
            foreach (var item in Requests)
            {
                string? current = GetPath(item.Key);
                if (!string.IsNullOrEmpty(current) && SamePath(current, path))
                    images.Add(item.Key);
            }

            foreach (var image in images)
                Reload(image, GetPath(image));
        }

        public static void RefreshAll()
        {
            var images = new System.Collections.Generic.List<Image>();
            foreach (var item in Requests)
                images.Add(item.Key);

            foreach (var image in images)
                Reload(image, GetPath(image));
        }

        private static bool SamePath(string left, string right)
            => string.Equals(
                System.IO.Path.TrimEndingDirectorySeparator(left),
                System.IO.Path.TrimEndingDirectorySeparator(right),
                System.StringComparison.OrdinalIgnoreCase);

        private static async void Reload(DependencyObject sender, string? path)
        {
            if (sender is not Image image)
                return;

            // Registers the image before the empty-path check, so images with a cleared path stay
            // in the set and are still visited by RefreshAll.
            Requests.GetValue(image, _ => new object());

            if (string.IsNullOrEmpty(path))
            {
                image.Tag = null;
                image.Source = null;
                return;
            }

            bool isHome = IsHomeFolder(path);
            // Differently cased or separator-terminated spellings of the profile path share one
            // token, so switching between them keeps the current icon.
            string token = isHome ? "nav:home" : "nav:" + path;
            if (!Equals(image.Tag, token))
                image.Source = null;

            image.Tag = token;

            System.Windows.Media.Imaging.BitmapSource? icon = null;
            try
            {
                icon = await Task.Run(() =>
                {
                    // The home folder first tries the shell item icon; every path then falls back
                    // to its path icon and finally to the generic "folder" icon.
                    if (isHome)
                    {
                        var shellIcon = ShellIconCache.GetShellItemIcon(HomeShellName, 16);
                        if (shellIcon != null)
                            return shellIcon;
                    }

                    return ShellIconCache.GetPathIcon(path, 16)
                        ?? ShellIconCache.GetIcon("folder", true, 16);
                });
            }
            catch { }

            if (icon != null && Equals(image.Tag, token))
                image.Source = icon;
        }

        /// <summary>
        /// True only when a profile folder path is known and path matches it, ignoring case and a
        /// trailing separator.
        /// </summary>
        private static bool IsHomeFolder(string path)
        {
            string profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            return !string.IsNullOrEmpty(profile)
                && string.Equals(
                    System.IO.Path.TrimEndingDirectorySeparator(path),
                    System.IO.Path.TrimEndingDirectorySeparator(profile),
                    System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
