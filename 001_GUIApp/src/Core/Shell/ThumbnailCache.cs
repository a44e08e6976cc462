using System.Threading;
using System.Windows.Media.Imaging;

namespace GUI_App.Core.Shell;

/// <summary>Shell thumbnails (pictures, videos, documents), cached by path, size and last change.</summary>
public static class ThumbnailCache
{
    private const int SiigbfThumbnailOnly = 8;

    /// <summary>The file's thumbnail, or null when the shell has none for it.</summary>
    public static BitmapSource? GetThumbnail(string path, int size, long modifiedTicks, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        return ShellIconCache.Cached($"thumb|{path}|{size}|{modifiedTicks}",
            () => ShellIconCache.FactoryImage(path, size, SiigbfThumbnailOnly));
    }
}
