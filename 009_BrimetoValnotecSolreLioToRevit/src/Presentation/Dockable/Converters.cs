namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>
/// ValueConverter: bool -> Visibility (inverted)
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // True collapses, false or a non-bool (including null) shows.
        return value is bool b && (b ? 1 : 0) != 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is Visibility v && v == Visibility.Collapsed;
    }
}

/// <summary>
/// ValueConverter: enum value -> index (for ExportTarget and similar enum ComboBox bindings).
/// The value is just Convert.ToInt32(Enum).
/// </summary>
public class EnumToIndexConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-enum input maps to index 0, so a null binding selects the first item.
        return value is Enum e ? System.Convert.ToInt32(e) : 0;
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything but an int for an enum target leaves the source untouched.
        return value is int index && targetType.IsEnum
            ? Enum.ToObject(targetType, index)
            : System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// ValueConverter: Color -> SolidColorBrush (Revit category color).
///
/// The brush is cached per color and frozen.
/// </summary>
public class ColorToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not System.Windows.Media.Color c)
            return System.Windows.Media.Brushes.Transparent;

        // Frozen brushes can be shared across threads and bindings; the cache grows by one entry
        // per distinct color and is never trimmed.
        if (s_cache.TryGetValue(c, out var brush))
            return brush;

        var created = new SolidColorBrush(c);
        created.Freeze();
        s_cache[c] = created;
        return created;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }

    private static readonly Dictionary<System.Windows.Media.Color, SolidColorBrush> s_cache = new();
}

/// <summary>
/// ValueConverter: object -> bool (value matches the parameter value),
/// or Visibility when the binding target is a Visibility.
/// </summary>
public class ValueEqualConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        var equal = object.Equals(value, parameter);
        // With a Visibility target, a match shows the element and a mismatch collapses it; null
        // equals only a null parameter.
        if (targetType == typeof(Visibility))
            return equal ? Visibility.Visible : Visibility.Collapsed;
        return equal;
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// ValueConverter: bool -> a freely chosen value pair (TrueValue/FalseValue as
/// properties, so the mapping is set up in XAML).
/// </summary>
public class BoolToPairConverter : IValueConverter
{
    public object? TrueValue { get; set; }

    public object? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-bool, including null, yields FalseValue.
        return value is bool b && (b ? 1 : 0) != 0 ? TrueValue : FalseValue;
    }

    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// ValueConverter: bool -> int (0 = false, 1 = true, e.g. TabControl SelectedIndex).
/// </summary>
public class BoolToIndexConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b && (b ? 1 : 0) != 0 ? 1 : 0;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only index 1 reads back as true; any other int or non-int is false.
        return value is int i && i == 1;
    }
}

/// <summary>
/// ValueConverter: Color (WPF) -> "RGB R G B" text (for the Revit category chip label).
/// </summary>
public class ColorToRgbTextConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is System.Windows.Media.Color c)
            return $"RGB {c.R} {c.G} {c.B}";
        // A non-color value shows as black text rather than an empty chip label.
        return "RGB 0 0 0";
    }

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// ValueConverter: double -> culture-aware UI text (ConverterParameter = format string
/// for <see cref="UiFormat.Number"/>, default "G6") and back via parse.
/// Back-conversion failures return UnsetValue, never a throw.
/// </summary>
public class UiNumberTextConverter : IValueConverter
{
    private const string DefaultFormat = "G6";

    public object Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        return value is double d
            ? UiFormat.Number(d, parameter as string ?? DefaultFormat)
            : string.Empty;
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        // Returning UnsetValue instead of throwing marks the entry as invalid and leaves the
        // source value unchanged.
        return UiFormat.TryParseDouble(value as string, out var d)
            ? (object)d
            : DependencyProperty.UnsetValue;
    }
}
