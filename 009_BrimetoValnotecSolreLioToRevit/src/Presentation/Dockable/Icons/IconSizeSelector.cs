/*
 * Chooses the pixel size of the icon export to load for a given DIP size and DPI scale.
 */
using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Icons;

internal static class IconSizeSelector
{
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 128, 256, 512];
    private const double Tolerance = 1e-6;

    /// Smallest export whose physical-pixel size covers the visible DIP size.
    public static int Pick(double dipSize, double dpiScale)
    {
        double needed = dipSize * dpiScale;
        if (double.IsNaN(needed) || needed <= 0) return Sizes[0];
        // The tolerance absorbs floating-point noise: 16 × 1.5 = 24 stays at 24, while 16 × 1.25 =
        // 20 rounds up to the 24 export. Needs above 512 get 512.
        double neededPixels = Math.Ceiling(needed - Tolerance);
        foreach (int candidate in Sizes)
        {
            if (candidate >= neededPixels) return candidate;
        }

        return Sizes[^1];
    }
}
