/*
 * Attached property that loads an Image's picture from a URL off the UI thread. Setting SourceUrl
 * shows the fallback image at once, stamps the Image with a fresh request number, then loads the
 * bitmap through Task.Run. When the await resumes, the result is applied only if the Image still
 * carries that number, so a slower earlier load cannot overwrite a newer URL. Load failures go
 * back to the fallback image under the same check and are logged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SecurityChat.Client.Services.Local;

namespace SecurityChat.Client.Helpers;

public static class AsyncImageLoader
{
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.RegisterAttached(
            "SourceUrl",
            typeof(string),
            typeof(AsyncImageLoader),
            new PropertyMetadata(string.Empty, OnSourceUrlChanged));

    private static readonly LogService LogService = new();

    /// <summary>
    /// Process-wide counter shared by every Image. Interlocked.Increment gives each URL change a
    /// distinct, growing number.
    /// </summary>
    private static long _requestVersion;
    private static readonly DependencyProperty RequestVersionProperty =
        DependencyProperty.RegisterAttached(
            "RequestVersion",
            typeof(long),
            typeof(AsyncImageLoader),
            new PropertyMetadata(0L));

    public static string GetSourceUrl(Image image)
    {
        return (string)image.GetValue(SourceUrlProperty);
    }

    public static void SetSourceUrl(Image image, string value)
    {
        image.SetValue(SourceUrlProperty, value);
    }

    private static async void OnSourceUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image)
        {
            return;
        }

        var sourceUrl = e.NewValue as string;
        var version = Interlocked.Increment(ref _requestVersion);
        // The stamp is taken before any await. For example, URL A gets 5 and URL B then gets 6, so
        // A's later result sees 6, not 5, and is dropped.
        image.SetValue(RequestVersionProperty, version);
        image.Source = ImageUrlToSourceConverter.LoadFallbackImage();

        if (string.IsNullOrWhiteSpace(sourceUrl))
        {
            _ = LogService.WriteAsync("INFO", "IMAGE", "Skip image load because source url is empty.");
            return;
        }

        try
        {
            var bitmap = await Task.Run(() => ImageUrlToSourceConverter.LoadImage(sourceUrl));
            if ((long)image.GetValue(RequestVersionProperty) != version)
            {
                return;
            }

            image.Source = bitmap;
            _ = LogService.WriteAsync("INFO", "IMAGE", $"Image loaded, url={sourceUrl}");
        }
        catch (Exception ex)
        {
            if ((long)image.GetValue(RequestVersionProperty) == version)
            {
                image.Source = ImageUrlToSourceConverter.LoadFallbackImage();
            }

            _ = LogService.WriteAsync("WARN", "IMAGE", $"Image load failed, url={sourceUrl}", ex);
        }
    }
}
