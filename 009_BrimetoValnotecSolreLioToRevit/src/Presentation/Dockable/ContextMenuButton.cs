namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
/// Attached behavior that opens a button's <see cref="FrameworkElement.ContextMenu"/>
/// on a plain left click, so ordinary buttons pop their menu without needing a
/// dedicated WPF <see cref="Button"/> subclass (or a right click).
/// </summary>
public static class ContextMenuButton
{
    public static readonly DependencyProperty OpenOnClickProperty =
        DependencyProperty.RegisterAttached(
            "OpenOnClick",
            typeof(bool),
            typeof(ContextMenuButton),
            new PropertyMetadata(false, OnOpenOnClickChanged));

    public static void SetOpenOnClick(DependencyObject element, bool value)
    {
        element.SetValue(OpenOnClickProperty, value);
    }

    public static bool GetOpenOnClick(DependencyObject element)
    {
        return (bool)element.GetValue(OpenOnClickProperty);
    }

    /// <summary>
    /// The handler is always removed first, so setting the property to true twice never attaches it
    /// twice.
    /// </summary>
    private static void OnOpenOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonBase button)
            return;

        button.Click -= OnClick;

        if (e.NewValue is bool b && b)
            button.Click += OnClick;
    }

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.ContextMenu == null)
            return;

        // The placement target is set so the menu opens at the button rather than at the mouse or
        // the screen origin.
        element.ContextMenu.PlacementTarget = element;
        element.ContextMenu.IsOpen = true;
    }
}
