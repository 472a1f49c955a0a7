using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// Shows a page only when its own index is the current one, so the carousel holds one page only and
/// a keyboard cannot move onto an element that is scrolled out of sight.
/// </summary>
public sealed class IndexToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter comes from XAML as text; a missing or non-numeric one never matches, so
        // the page stays collapsed.
        var matches = value is int index
            && int.TryParse(parameter?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var target)
            && index == target;
        return matches ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: a visibility cannot be turned back into an index.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
