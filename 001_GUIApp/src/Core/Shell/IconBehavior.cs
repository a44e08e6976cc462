/*
 * Keeps a WPF Image's Source in step with an attached file-system item, display size and thumbnail
 * flag, doing the loading off the UI thread. A change to any of the three attached properties
 * calls Reload. Reload builds a token string from the item and settings and stores it in the
 * image's Tag, loads a shell icon on a worker thread and then, when allowed, a thumbnail that
 * replaces the icon. After each await it checks that Tag still holds the same token, so a load
 * that finishes after a newer request never overwrites it. A weakly held RequestState per image
 * cancels the previous load on each new request and on Unloaded, and restarts a cancelled load on
 * Loaded.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GUI_App.Core.Models;
using GUI_App.Core.Shell;
using GUI_App.UI;

namespace GUI_App.Core.Shell
{
    public static class IconBehavior
    {
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.RegisterAttached(
                "Item",
                typeof(FileSystemItem),
                typeof(IconBehavior),
                new PropertyMetadata(null, OnItemChanged));

        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.RegisterAttached(
                "Size",
                typeof(double),
                typeof(IconBehavior),
                new PropertyMetadata(16d, OnSizeChanged));

        public static readonly DependencyProperty AllowThumbnailsProperty =
            DependencyProperty.RegisterAttached(
                "AllowThumbnails",
                typeof(bool),
                typeof(IconBehavior),
                new PropertyMetadata(false, OnAllowThumbnailsChanged));

        /// <summary>
        /// Holds the cancellation source for the image's current load, plus a flag so the Loaded
        /// and Unloaded handlers are attached only once per image.
        /// </summary>
        private sealed class RequestState
        {
            public CancellationTokenSource Cancellation { get; private set; } = new();
            public bool LoadHooksAttached { get; set; }

            /// <summary>
            /// Cancels and disposes the previous request's source before handing out a fresh token,
            /// so at most one load per image stays live; a task still holding the old token sees it
            /// cancelled.
            /// </summary>
            public CancellationToken Reset()
            {
                Cancellation.Cancel();
                Cancellation.Dispose();
                Cancellation = new CancellationTokenSource();
                return Cancellation.Token;
            }

            /// <summary>
            /// Called from Unloaded; a source already disposed by Reset is ignored.
            /// </summary>
            public void Cancel()
            {
                try { Cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Weakly keyed by Image, so tracking does not keep an image alive; only images that
        /// reached BeginRequest appear here, and that is the set RefreshAll and RefreshPath walk.
        /// </summary>
        private static readonly ConditionalWeakTable<Image, RequestState> Requests = new();

        public static void SetItem(DependencyObject element, FileSystemItem value)
            => element.SetValue(ItemProperty, value);

        public static FileSystemItem GetItem(DependencyObject element)
            => (FileSystemItem)element.GetValue(ItemProperty);

        public static void SetSize(DependencyObject element, double value)
            => element.SetValue(SizeProperty, value);

        public static double GetSize(DependencyObject element)
            => (double)element.GetValue(SizeProperty);

        public static void SetAllowThumbnails(DependencyObject element, bool value)
            => element.SetValue(AllowThumbnailsProperty, value);

        public static bool GetAllowThumbnails(DependencyObject element)
            => (bool)element.GetValue(AllowThumbnailsProperty);

        private static void OnItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
            => Reload(sender);

        private static void OnSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
            => Reload(sender);

        private static void OnAllowThumbnailsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
            => Reload(sender);

        public static void RefreshAll()
        {
            // Keys are copied first so Reload runs outside the enumeration of the table.
            var images = new System.Collections.Generic.List<Image>();
            foreach (var item in Requests)
                images.Add(item.Key);

            foreach (var image in images)
                Reload(image);
        }

        /// <summary>
        /// Reloads only images whose item FullPath matches path under SamePath; a null, empty or
        /// whitespace path does nothing.
        /// </summary>
        public static void RefreshPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            var images = new System.Collections.Generic.List<Image>();
            foreach (var item in Requests)
            {
                var row = GetItem(item.Key);
                if (row != null && SamePath(row.FullPath, path))
                    images.Add(item.Key);
            }

            foreach (var image in images)
                Reload(image);
        }

        /// <summary>
        /// Ignores case and a trailing separator, so "C:\Data\" and "c:\data" match.
        /// </summary>
        private static bool SamePath(string left, string right)
            => string.Equals(
                Path.TrimEndingDirectorySeparator(left),
                Path.TrimEndingDirectorySeparator(right),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Snaps the requested size to a cache bucket: 200 or more gives 256, 100 gives 96, 64
        /// gives 48, 30 gives 32, and anything below 24 gives 16.
        /// </summary>
        private static int ToCacheSize(double requested)
        {
            if (requested >= 192) return 256;
            if (requested >= 72) return 96;
            if (requested >= 40) return 48;
            if (requested >= 24) return 32;
            return 16;
        }

        private static async void Reload(DependencyObject sender)
        {
            if (sender is not Image image)
                return;

            var item = GetItem(image);
            // With no item, both Tag and Source are cleared, so a later stale load cannot match
            // the cleared Tag.
            if (item == null)
            {
                image.Tag = null;
                image.Source = null;
                return;
            }

            int size = ToCacheSize(GetSize(image));
            bool thumbnails = GetAllowThumbnails(image) && ThumbnailsEnabled(item, size);
            // The token changes whenever path, icon key, cache size, modification time or
            // thumbnail mode changes; a 96-pixel thumbnail request looks like
            // "path|key|96|ticks|t".
            string token = $"{item.FullPath}|{item.IconKey}|{size}|{item.Modified.Ticks}|{(thumbnails ? 't' : 'i')}";
            // An identical token leaves the current picture visible while it reloads; a different
            // one clears it so the previous item's picture is not shown in the meantime.
            if (!Equals(image.Tag, token))
                image.Source = null;

            image.Tag = token;
            var cancellation = BeginRequest(image);

            BitmapSource? icon = null;
            try
            {
                // Passing the token to Task.Run makes an already cancelled request throw
                // OperationCanceledException without running LoadIcon.
                icon = await Task.Run(() => LoadIcon(item, size), cancellation);
            }
            catch (OperationCanceledException)
            {
                // A newer request or an unload replaced this one, and the newer Reload now owns
                // the image.
                return;
            }
            catch
            {
            }

            // The icon is shown as soon as it loads; in thumbnail mode the thumbnail below
            // replaces it.
            if (icon != null && Equals(image.Tag, token))
                image.Source = icon;

            if (!thumbnails)
                return;

            BitmapSource? thumbnail = null;
            try
            {
                // The same token goes to the cache call, so a replaced request can stop the
                // thumbnail work as well.
                thumbnail = await Task.Run(() => ThumbnailCache.GetThumbnail(
                    item.FullPath,
                    size,
                    item.Modified.Ticks,
                    cancellation), cancellation);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }

            if (thumbnail != null && Equals(image.Tag, token))
                image.Source = thumbnail;
        }


        /// <summary>
        /// Thumbnails apply only to files at a cache size of 48 or more while the always-show-icons
        /// option is off; directories, drives and items flagged UsePathIcon keep their icon.
        /// </summary>
        private static bool ThumbnailsEnabled(FileSystemItem item, int size)
        {
            return size >= 48
                && !ExplorerOptions.Instance.AlwaysShowIcons
                && !item.IsDirectory
                && !item.IsDrive
                && !item.UsePathIcon;
        }

        /// <summary>
        /// Ordinary files try the image-factory icon, then the icon for IconKey; directories and
        /// UsePathIcon items use the path's own icon. Any null result falls back to the IconKey
        /// icon, and any exception gives null.
        /// </summary>
        private static BitmapSource? LoadIcon(FileSystemItem item, int size)
        {
            try
            {
                BitmapSource? icon = !item.IsDirectory && !item.UsePathIcon
                    ? ShellIconCache.GetImageFactoryIcon(item.FullPath, size)
                        ?? ShellIconCache.GetIcon(item.IconKey, item.IsDirectory, size)
                    : ShellIconCache.GetPathIcon(item.FullPath, size);

                return icon
                    ?? ShellIconCache.GetIcon(item.IconKey, item.IsDirectory, size);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attaches the lifetime handlers on the first request for an image, then cancels the
        /// previous request and returns the new one's token.
        /// </summary>
        private static CancellationToken BeginRequest(Image image)
        {
            var state = Requests.GetValue(image, _ => new RequestState());
            if (!state.LoadHooksAttached)
            {
                state.LoadHooksAttached = true;
                // Unloaded cancels an in-flight load; Loaded reruns Reload only if the current
                // request was cancelled, so an image unloaded mid-load finishes loading when it
                // comes back.
                image.Unloaded += (_, _) => state.Cancel();
                image.Loaded += (_, _) =>
                {
                    if (state.Cancellation.IsCancellationRequested)
                        Reload(image);
                };
            }

            return state.Reset();
        }
    }
}
