/*
 * Turns mouse drags into HSV edits on the view model and moves the two cursors to match. A left
 * press on the saturation/value square or the hue strip captures the mouse and sets a drag flag.
 * While that flag is set and the button is held, each move maps the pointer through SetHsv, and
 * release clears the flag. Every SetHsv raises HsvChanged, which calls UpdateCursorPositions, so
 * the cursors follow drags and edits made elsewhere in the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public partial class ColorPickerDialog : Window
{
    private bool _draggingSv;
    private bool _draggingHue;

    public ColorPickerViewModel ViewModel { get; }

    public ColorPickerDialog(Color initialColor)
    {
        WpfCulture.Apply(this);

        InitializeComponent();

        WpfTheme.Apply(this);

        ViewModel = new ColorPickerViewModel(initialColor);

        // Handle HSV changes to update cursor positions
        ViewModel.HsvChanged += (h, s, v) =>
        {
            UpdateCursorPositions();
        };

        DataContext = ViewModel;
    }

    public Color SelectedColor => ViewModel.SelectedColor;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The view model's constructor raises HsvChanged before the handler is attached and before
        // layout gives the controls a size, so the cursors are first placed here.
        UpdateCursorPositions();
    }

    private void SvSquare_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCursorPositions();
    }

    private void SvSquare_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _draggingSv = true;
        // Capture keeps moves arriving after the pointer leaves the square, and the clamps in
        // UpdateSvFromPoint pin such points to the edge.
        SvSquare.CaptureMouse();
        UpdateSvFromPoint(e.GetPosition(SvSquare));
        e.Handled = true;
    }

    private void SvSquare_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingSv && e.LeftButton == MouseButtonState.Pressed)
        {
            UpdateSvFromPoint(e.GetPosition(SvSquare));
        }
    }

    private void SvSquare_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _draggingSv = false;
        SvSquare.ReleaseMouseCapture();
    }

    private void UpdateSvFromPoint(Point p)
    {
        double w = SvSquare.ActualWidth;
        double h = SvSquare.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Saturation grows left to right and value falls top to bottom: on a 200×200 square, the
        // point (50, 150) gives s = 0.25 and v = 0.25, while hue is kept.
        double s = Math.Clamp(p.X / w, 0.0, 1.0);
        double v = Math.Clamp(1.0 - (p.Y / h), 0.0, 1.0);

        ViewModel.SetHsv(ViewModel.CurrentHsv.h, s, v);
    }

    private void HueCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _draggingHue = true;
        HueCanvas.CaptureMouse();
        UpdateHueFromPoint(e.GetPosition(HueCanvas));
        e.Handled = true;
    }

    private void HueCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingHue && e.LeftButton == MouseButtonState.Pressed)
        {
            UpdateHueFromPoint(e.GetPosition(HueCanvas));
        }
    }

    private void HueCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _draggingHue = false;
        HueCanvas.ReleaseMouseCapture();
    }

    private void UpdateHueFromPoint(Point p)
    {
        double h = HueCanvas.ActualHeight;
        if (h <= 0) return;

        // The top of the strip is hue 0 and the bottom is 360, so at height 180 the point y = 90
        // gives hue 180.
        double hue = Math.Clamp(p.Y / h, 0.0, 1.0) * 360.0;
        var (_, s, v) = ViewModel.CurrentHsv;

        ViewModel.SetHsv(hue, s, v);
    }

    private void UpdateCursorPositions()
    {
        var (h, s, v) = ViewModel.CurrentHsv;

        double w = SvSquare.ActualWidth;
        double ht = SvSquare.ActualHeight;
        if (w > 0 && ht > 0)
        {
            // Cursors are centered on their point: with s = 0.25, width 200 and a cursor 10 wide,
            // the left edge is 45.
            Canvas.SetLeft(SvCursor, (s * w) - SvCursor.Width / 2);
            Canvas.SetTop(SvCursor, ((1.0 - v) * ht) - SvCursor.Height / 2);
        }

        double hueH = HueCanvas.ActualHeight;
        if (hueH > 0)
        {
            double hueY = (h / 360.0 * hueH) - HueCursor.Height / 2;
            // The hue cursor is also clamped so it stays fully inside the strip at hue 0 or 360.
            Canvas.SetTop(HueCursor, Math.Clamp(hueY, 0, hueH - HueCursor.Height));
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
