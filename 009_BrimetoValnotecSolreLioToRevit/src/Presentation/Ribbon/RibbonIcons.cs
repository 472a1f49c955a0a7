using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Ribbon;

/// <summary>
/// No ribbon icons ship with the add-in: every button gets a blank (transparent) placeholder, 32 px
/// large and 16 px small.
/// </summary>
internal static class RibbonIcons
{
    public static void SetBlank(IEnumerable<PushButton> buttons)
    {
        ImageSource large = Blank(32);
        ImageSource small = Blank(16);
        foreach (var button in buttons)
        {
            button.LargeImage = large;
            button.Image = small;
        }
    }

    private static BitmapSource Blank(int size)
    {
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
