using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalnoRel.App;

/// <summary>The picture a booth's profile carries, drawn as a brush for its card and the rail.</summary>
public static class ProfilePicture
{
    /// <summary>
    /// The picture, filling a square of <paramref name="size"/> pixels; null when the profile has
    /// none or its file is missing or unreadable.
    /// </summary>
    public static Brush? Brush(string directory, string? picture, int size)
    {
        if (string.IsNullOrWhiteSpace(picture)) return null;
        var path = Path.Combine(directory, picture);
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // the file stays free to replace
            image.DecodePixelWidth = size;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            return brush;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
