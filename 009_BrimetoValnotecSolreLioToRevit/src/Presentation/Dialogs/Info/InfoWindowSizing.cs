using System;
using System.Windows;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// What an accommodation of the Info window decided: the size to apply and, when there is a
/// position to apply, where to put the window.
/// </summary>
internal readonly record struct InfoWindowPlacement(Size Size, System.Windows.Point? TopLeft);

/// <summary>
/// Shrinks the Info window to a screen's working area, and puts it back inside one.
/// </summary>
/// <remarks>
/// The window was designed at 800 by 600, so on a screen with room for that it is exactly its
/// design size. Only on a smaller one does it shrink to fit, with a fixed margin.
///
/// A pure calculation over plain <see cref="Size"/>/<see cref="Rect"/>, so the geometry is
/// testable on any thread.
/// </remarks>
internal static class InfoWindowSizing
{
    /// <summary>The width the pages and the footer were laid out at.</summary>
    public const double DesignWidth = 800;

    /// <summary>The height the pages and the footer were laid out at.</summary>
    public const double DesignHeight = 600;

    /// <summary>
    /// How much room is kept clear between the window and the working area: 40 units.
    /// </summary>
    public const double ScreenMargin = 40;

    /// <summary>
    /// <paramref name="margin"/> (default <see cref="ScreenMargin"/>) is what is kept clear between
    /// the window and the working area, when the design size does not already fit.
    /// </summary>
    public static Size Fit(Rect workArea, double margin = ScreenMargin)
    {
        // With no room at all under the margin the window keeps its design size.
        static double FitAxis(double design, double available, double margin)
        {
            // Shrinks only when the design size does not fit, and only by the margin: with 700
            // units of height, 600 stays; with 500, it becomes 460. A margin of 40 or less of room
            // keeps the design size.
            return available > margin ? Math.Min(design, available - margin) : design;
        }

        return new Size(
            FitAxis(DesignWidth, workArea.Width, margin),
            FitAxis(DesignHeight, workArea.Height, margin));
    }

    /// <summary>Centred in <paramref name="workArea"/>, which is where WPF puts a centred top-level window.</summary>
    public static System.Windows.Point CenterIn(Rect workArea, Size size) =>
        new(
            workArea.Left + ((workArea.Width - size.Width) / 2),
            workArea.Top + ((workArea.Height - size.Height) / 2));

    /// <summary>Held fully inside <paramref name="workArea"/>; position is preserved when there is room.</summary>
    public static System.Windows.Point KeepInside(System.Windows.Point topLeft, Size size, Rect workArea) =>
        new(
            Math.Max(workArea.Left, Math.Min(topLeft.X, workArea.Right - size.Width)),
            Math.Max(workArea.Top, Math.Min(topLeft.Y, workArea.Bottom - size.Height)));

    /// <summary>What an accommodation ought to do, given where the window is now.</summary>
    /// <remarks>
    /// Centred, when the fitted size is smaller than the window is now: that covers both the first
    /// shrink, where there is no position to keep, and a window being brought onto a smaller
    /// monitor, where keeping the position would leave half of it off-screen.
    /// Otherwise the position the user has chosen is kept. Either way the position is brought
    /// fully inside the working area.
    /// </remarks>
    public static InfoWindowPlacement Place(
        Rect workArea, Size currentSize, System.Windows.Point? currentTopLeft)
    {
        var fitted = Fit(workArea, ScreenMargin);
        // Centred when either axis shrank below the current size; otherwise the current position,
        // which may be null, is kept.
        var target = fitted.Width < currentSize.Width || fitted.Height < currentSize.Height
            ? CenterIn(workArea, fitted)
            : currentTopLeft;

        return new InfoWindowPlacement(
            fitted,
            target is { } topLeft ? KeepInside(topLeft, fitted, workArea) : null);
    }
}
