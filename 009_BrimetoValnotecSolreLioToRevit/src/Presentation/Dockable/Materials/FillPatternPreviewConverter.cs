/*
 * Draws a fill pattern model as a 56 by 36 pixel vector swatch for WPF bindings. Each grid becomes
 * a set of parallel lines, solid or dashed, turned to the grid's angle, spaced by its offset and
 * clipped to the swatch. A grey border goes on top. A single scale, taken from the smallest
 * positive offset, is used for all grids. Finished images are frozen and kept in a static cache
 * keyed by Id and Name, which every converter instance shares. Anything that is not a model, has
 * no grids, or fails gets the light grey solid swatch.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Renders a small in-memory swatch for a pattern via WPF drawing primitives.
/// </summary>
public class FillPatternPreviewConverter : IValueConverter
{
    private const double PreviewW = 56, PreviewH = 36;

    private static readonly Dictionary<(long Id, string Name), DrawingImage> s_cache = new();
    private static readonly DrawingImage s_solidPreview = BuildSolidPreview();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not FillPatternModel m || m.Grids.Count == 0)
            return s_solidPreview;

        // A model that changes but keeps its Id and Name gets the swatch already stored under that
        // key.
        var key = (m.Id, m.Name);
        if (s_cache.TryGetValue(key, out var cached)) return cached;

        try
        {
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, PreviewW, PreviewH))));

            double minOffset = double.MaxValue;
            foreach (var g in m.Grids)
                if (g.Offset > 1e-9) minOffset = Math.Min(minOffset, g.Offset);

            // Example: a smallest offset of 0.01 gives 7.2 / 0.01 = 720, so the densest grid is
            // spaced 7.2 pixels apart. Offsets below 0.00144 hit the 5000 cap. With no positive
            // offset, the scale falls back to 200.
            double scale = minOffset < double.MaxValue ? Math.Min(7.2 / minOffset, 5000.0) : 200.0;
            var linePen = new Pen(Brushes.Black, 0.8);

            foreach (var grid in m.Grids)
            {
                double offset = grid.Offset * scale;
                // Spacing is kept at least half a pixel, so the line count below stays bounded for
                // tiny offsets.
                if (offset < 0.5) offset = 0.5;

                // The pattern's angle turns counterclockwise with y up; the swatch's y runs down.
                double cos = Math.Cos(grid.Angle), sin = -Math.Sin(grid.Angle);
                double diag = Math.Sqrt(PreviewW * PreviewW + PreviewH * PreviewH);
                // The swatch diagonal is about 66.6, so a 7.2 pixel spacing gives 9 + 2 = 11 lines
                // on each side of the centre. That is enough to cover every corner at any angle.
                int lines = (int)(diag / offset) + 2;
                double cx = PreviewW / 2.0, cy = PreviewH / 2.0;

                var clip = new RectangleGeometry(new Rect(0, 0, PreviewW, PreviewH));
                var lineGroup = new DrawingGroup { ClipGeometry = clip };

                for (int i = -lines; i <= lines; i++)
                {
                    double perpX = -sin, perpY = cos;
                    double ox = cx + perpX * offset * i;
                    double oy = cy + perpY * offset * i;

                    // Each line runs one diagonal length either way from its origin, so it crosses
                    // the whole swatch; the clip trims the excess.
                    double dx = cos * diag, dy = sin * diag;

                    if (grid.Segments.Count == 0)
                    {
                        lineGroup.Children.Add(new GeometryDrawing(null, linePen,
                            new LineGeometry(new Point(ox - dx, oy - dy), new Point(ox + dx, oy + dy))));
                    }
                    else
                    {
                        double totalSeg = 0;
                        foreach (var s in grid.Segments) totalSeg += Math.Abs(s);
                        // Segments summing to zero draw no line at all for this grid.
                        if (totalSeg < 1e-9) continue;

                        var dashes = new DoubleCollection();
                        foreach (var s in grid.Segments)
                            dashes.Add(Math.Abs(s) * scale / linePen.Thickness);

                        var dashPen = new Pen(Brushes.Black, linePen.Thickness)
                        {
                            DashStyle = new DashStyle(dashes, 0)
                        };
                        lineGroup.Children.Add(new GeometryDrawing(null, dashPen,
                            new LineGeometry(new Point(ox - dx, oy - dy), new Point(ox + dx, oy + dy))));
                    }
                }

                group.Children.Add(lineGroup);
            }

            // Added last so the border sits above the lines.
            group.Children.Add(new GeometryDrawing(null,
                new Pen(new SolidColorBrush(Color.FromRgb(200, 200, 200)), 0.5),
                new RectangleGeometry(new Rect(0.25, 0.25, PreviewW - 0.5, PreviewH - 0.5))));

            var image = new DrawingImage(group);
            // Freezing makes the image immutable, so one instance can be handed out from the
            // cache.
            image.Freeze();
            s_cache[key] = image;
            return image;
        }
        catch (Exception)
        {
            // A failure returns the solid swatch without caching, so a later call builds it again.
            return s_solidPreview;
        }
    }

    private static DrawingImage BuildSolidPreview()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, PreviewW, PreviewH))));
        group.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(0, 0, PreviewW, PreviewH))));
        group.Children.Add(new GeometryDrawing(null,
            new Pen(new SolidColorBrush(Color.FromRgb(200, 200, 200)), 0.5),
            new RectangleGeometry(new Rect(0.25, 0.25, PreviewW - 0.5, PreviewH - 0.5))));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
