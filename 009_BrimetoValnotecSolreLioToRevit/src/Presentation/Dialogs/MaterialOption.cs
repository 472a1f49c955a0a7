using System.Windows.Media;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Represents a material option with color for UI display.
/// </summary>
public class MaterialOption
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Same grey default as the mapping row swatches, so options without a known colour look alike.
    /// </summary>
    public SolidColorBrush ColorBrush { get; set; } = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
}
