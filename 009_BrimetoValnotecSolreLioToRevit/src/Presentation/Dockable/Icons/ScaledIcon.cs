/*
 * An Image control that takes its bitmap from IconCatalog at the export size chosen by
 * IconSizeSelector. When the icon, width, height or theme changes, or the element's DPI changes,
 * SelectExport recomputes the pixel size and replaces Source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Icons;

/// <summary>
/// Semantic icon whose export is chosen from its size, DPI and theme. WPF's <c>UseLayoutRounding</c>
/// snaps the element to a whole physical pixel before rendering, then the selected
/// export supplies that many device pixels. No <c>RenderTransform</c> is involved,
/// so hit-testing stays rectangular.
/// </summary>
public sealed class ScaledIcon : Image
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(PanelIcon), typeof(ScaledIcon), new PropertyMetadata(PanelIcon.None));

    private const double DefaultSize = 16.0;

    static ScaledIcon()
    {
        // These metadata overrides give every instance a default size of 16 × 16 DIPs, with layout
        // rounding on.
        WidthProperty.OverrideMetadata(typeof(ScaledIcon), new FrameworkPropertyMetadata(DefaultSize));
        HeightProperty.OverrideMetadata(typeof(ScaledIcon), new FrameworkPropertyMetadata(DefaultSize));
        UseLayoutRoundingProperty.OverrideMetadata(typeof(ScaledIcon), new FrameworkPropertyMetadata(true));
    }

    public ScaledIcon()
    {
        // Nearest-neighbour scaling keeps edges sharp when the chosen export does not match the
        // rendered size exactly.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
    }

    public PanelIcon Icon
    {
        get => (PanelIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IconProperty || e.Property == WidthProperty || e.Property == HeightProperty
            || e.Property == ThemeProperties.ThemeProperty)
        {
            SelectExport(VisualTreeHelper.GetDpi(this));
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        SelectExport(newDpi);
    }

    private void SelectExport(DpiScale dpi)
    {
        try
        {
            // The smaller side and the larger DPI axis are used. For example, a 16 × 24 icon at
            // 150% scale needs 24 pixels.
            double visibleDip = Math.Min(Width, Height);
            int pixels = IconSizeSelector.Pick(visibleDip, Math.Max(dpi.DpiScaleX, dpi.DpiScaleY));
            Source = IconCatalog.TryGet(Icon, pixels, ThemeProperties.GetTheme(this));
        }
        catch (Exception ex)
        {
            // A failure is logged, and the previous Source stays in place.
            Log.Warning($"[ScaledIcon] Could not choose an export for {Icon}: {ex.Message}");
        }
    }
}
