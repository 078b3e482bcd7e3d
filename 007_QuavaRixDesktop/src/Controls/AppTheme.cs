/*
 * Gives code-behind the same embedded fonts and packaged images that markup uses: two font
 * families read from the application's font folder, a bold-weight alias, and a loader for images
 * by file name.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuavaRix.Desktop.Controls;

//for the code behind and dynamic logic
public static class AppFonts
{
    public static readonly FontFamily Poppins = new(new Uri("pack://application:,,,/QuavaRix;component/"), "./Assets/Fonts/#Poppins");
    public static readonly FontFamily Inter = new(new Uri("pack://application:,,,/QuavaRix;component/"), "./Assets/Fonts/#Inter");
    public static readonly FontWeight HeritageExtraBold = FontWeights.Bold;
}

public static class AppImages
{
    public static BitmapImage Load(string name)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri($"pack://application:,,,/QuavaRix;component/Assets/Images/{name}");
        // OnLoad reads the whole image during EndInit. Freeze then makes it immutable, so the
        // bitmap it returns can be shared between elements and threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
