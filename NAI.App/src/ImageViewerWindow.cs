using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAI.App.Services;

namespace NAI.App;

/// <summary>A plain window that shows one whole image.</summary>
public sealed class ImageViewerWindow : Window
{
    private ImageViewerWindow(ImageSource image, string path)
    {
        Title = Path.GetFileName(path);
        Content = new Image { Source = image, Stretch = Stretch.Uniform };
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>Opens the viewer owned by <paramref name="owner"/>; returns the error, opening nothing, when the image cannot be loaded.</summary>
    public static string? Open(Window owner, string path)
    {
        var image = ImageLoader.TryLoad(path, 0, out var error);
        if (image is null) return error;

        new ImageViewerWindow(image, path) { Owner = owner }.Show();
        return null;
    }
}
