/*
 * Code-behind for the appearance panel: it forwards swatch clicks to the view model's appearance
 * command and lets the owning section view pick new colors for Color4 swatch rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public partial class MaterialsAppearancePanel : UserControl
{
    /// <summary>
    /// Set by the host section view; while it is null, color picking through row clicks does
    /// nothing.
    /// </summary>
    internal MaterialsSectionView? Owner { get; set; }

    public MaterialsAppearancePanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a MaterialsViewModel, and then swatch clicks are ignored.
    /// </summary>
    private MaterialsViewModel? VM => DataContext as MaterialsViewModel;

    private void AppearColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag })
            VM?.Appearance.AppearColorSwatchCommand.Execute(tag);
    }

    private void AppearanceSections_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The preview (tunneling) handler receives the click before the inner controls. Rows are
        // found from the element actually clicked, and clicks outside a Color4 swatch row return
        // early.
        var row = MaterialsSectionView.TryFindColor4SwatchRow(e.OriginalSource as DependencyObject);
        if (row == null)
            return;

        // The row is updated only when the picker returns a color; a cancelled pick leaves it
        // unchanged.
        if (Owner is not null && Owner.TryPickColor(row.Color, out var c))
            row.SetColor(c.R, c.G, c.B);
    }
}
