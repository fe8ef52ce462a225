using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SecurityChat.Client.Helpers;

/// <summary>
/// Image loading behind AsyncImageLoader. Absolute http(s) URLs are downloaded, server-relative
/// URLs are resolved against the API base address, and local file paths (avatar previews) are
/// read from disk. LoadImage runs on a thread-pool thread, so every image it returns is frozen.
/// </summary>
public static class ImageUrlToSourceConverter
{
    private static readonly HttpClient HttpClient = new();
    private static readonly ImageSource FallbackImage = CreateFallbackImage();
    private static volatile Uri? _apiBaseUri;

    /// <summary>
    /// Called again on every address change, so relative URLs follow the current server. A value
    /// that is not an absolute URL leaves relative URLs unresolvable until a valid one is set.
    /// </summary>
    public static void SetApiBaseUrl(string apiBaseUrl)
    {
        _apiBaseUri = Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// Loads the whole image before returning, so nothing is read later on another thread. Throws
    /// when the image cannot be read; the caller then shows the fallback.
    /// </summary>
    public static ImageSource LoadImage(string url)
    {
        var uri = ResolveUri(url);
        var bytes = uri.IsFile
            ? File.ReadAllBytes(uri.LocalPath)
            : HttpClient.GetByteArrayAsync(uri).GetAwaiter().GetResult();

        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the stream can be disposed right after.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public static ImageSource LoadFallbackImage()
    {
        return FallbackImage;
    }

    private static Uri ResolveUri(string url)
    {
        // A full local path such as C:\Users\me\a.png; checked first because it also parses as an
        // absolute file URI.
        if (Path.IsPathFullyQualified(url))
        {
            return new Uri(url);
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        // Server-relative, e.g. /files/abc.png.
        var apiBaseUri = _apiBaseUri ?? throw new InvalidOperationException("API base URL is not set.");
        return new Uri(apiBaseUri, url);
    }

    /// <summary>
    /// A plain grey square, drawn once and shared by every image.
    /// </summary>
    private static ImageSource CreateFallbackImage()
    {
        var image = new DrawingImage(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            null,
            new RectangleGeometry(new Rect(0, 0, 64, 64))));
        image.Freeze();
        return image;
    }
}
