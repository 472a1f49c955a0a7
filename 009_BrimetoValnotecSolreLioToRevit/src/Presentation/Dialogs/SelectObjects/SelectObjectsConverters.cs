/*
 * Turns booleans into view state for the object dialog: visibility for an element and the
 * expander's triangle glyph, each converter exposed as one shared static instance.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>True shows the element, false collapses it.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    /// <summary>
    /// Only a boxed true shows the element; null or any non-bool value collapses it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden maps back to false, like Collapsed.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility == Visibility.Visible;
}

/// <summary>Triangle glyph for the expander toggle: right-pointing collapsed, down-pointing expanded.</summary>
public sealed class ExpanderGlyphConverter : IValueConverter
{
    public static readonly ExpanderGlyphConverter Instance = new();

    /// <summary>
    /// Null or a non-bool value reads as collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? "▾" : "▸";

    /// <summary>
    /// One-way only; writing back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
