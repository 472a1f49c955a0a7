using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// Info — a slide carousel. A failure in it is logged as a Warning and never keeps the
/// window away from the user.
/// </summary>
public partial class InfoWindow : Window
{
    internal static readonly ThemeExtension Palette = new(
        "Presentation/Dialogs/Info/Themes/InfoWindow.Palette.Light.xaml",
        "Presentation/Dialogs/Info/Themes/InfoWindow.Palette.Dark.xaml");

    private readonly InfoWindowViewModel _viewModel;
    private int _lastIndex;
    private bool _openedReported;
    /// <summary>
    /// Stays "title_bar" unless the close button or Escape sets it first, so any other close is
    /// reported under that name.
    /// </summary>
    private string _closeMethod = "title_bar";

    public InfoWindow(InfoWindowViewModel viewModel)
    {
        // The culture is applied before InitializeComponent so the XAML's bindings format with it
        // from the start.
        WpfCulture.Apply(this);
        InitializeComponent();
        WpfTheme.Apply(this, Palette, ThemeExtensions.PanelControls);

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        // Unsubscribed in OnClosed, so the view model does not keep a closed window alive.
        viewModel.SlideChanged += OnSlideChanged;

        TrySetWindowIcon();
        // The fit needs a window handle for the screen lookup, and SourceInitialized is the first
        // point one exists.
        SourceInitialized += (_, _) => FitToScreen();
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for the same window; the flag keeps the opening event to
        // one.
        if (_openedReported)
            return;

        _openedReported = true;
        try
        {
            _viewModel.OnOpened();
        }
        catch (Exception ex)
        {
            // Analytics must never keep (or open) the window away from the user.
            Log.Warning($"[INFO] The Info window could not record its opening: {ex.Message}");
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        try
        {
            // Unsubscribing comes first, so a throw from OnClosed cannot leave the handler
            // attached.
            _viewModel.SlideChanged -= OnSlideChanged;
            _viewModel.OnClosed(_closeMethod);
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] The Info window could not record its closing: {ex.Message}");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _closeMethod = "close_button";
        Close();
    }

    // The tab list never shows nothing selected: when its selection is cleared, it goes back
    // to the current slide.
    private void Tabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.ListBox menu && menu.SelectedIndex < 0)
        {
            // Cleared selection is restored to the current slide; the binding is OneWay, so this
            // does not flow back to the view model.
            menu.SelectedIndex = _viewModel.CurrentIndex;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleKey(e.Key, Keyboard.Modifiers))
            e.Handled = true;
    }

    /// <summary>
    /// Escape closes; Left and Right step between slides — but only with nothing else held, so
    /// Alt+arrow and the rest keep their meaning. Internal so tests can drive it without sending
    /// WM_KEYDOWN to a window that is not shown.
    /// </summary>
    internal bool HandleKey(Key key, ModifierKeys modifiers)
    {
        switch (InfoWindowKeyMap.Resolve(key, modifiers))
        {
            case InfoKeyAction.Close:
                _closeMethod = "escape_key";
                Close();
                return true;
            case InfoKeyAction.NextSlide:
                // The index is passed unchecked past either end; bounds are Navigate's to handle.
                _viewModel.Navigate(_viewModel.CurrentIndex + 1, "keyboard");
                return true;
            case InfoKeyAction.PreviousSlide:
                _viewModel.Navigate(_viewModel.CurrentIndex - 1, "keyboard");
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The page comes in from the travel direction and fades in, over 180ms on a cubic ease-out.
    /// </summary>
    private void OnSlideChanged(object? sender, EventArgs e)
    {
        // Staying on the same index counts as forward, so a re-raise slides in from the right.
        var direction = _viewModel.CurrentIndex >= _lastIndex ? 1 : -1;
        _lastIndex = _viewModel.CurrentIndex;

        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
        };
        var duration = TimeSpan.FromMilliseconds(180);
        // Starts 24 units off in the travel direction and glides to 0: forward comes in from the
        // right, backward from the left.
        SlideShift.BeginAnimation(TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(24 * direction, 0, duration)
            { EasingFunction = ease });
        SlideHost.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration)
            { EasingFunction = ease });
    }

    private void FitToScreen()
    {
        // Fits the window to the working area of the screen it opens on.
        try
        {
            var helper = new WindowInteropHelper(this);
            // The owner's screen decides, when there is one, so the window fits the monitor Revit
            // is on, not wherever its own handle starts.
            var screen = System.Windows.Forms.Screen.FromHandle(
                helper.Owner != IntPtr.Zero ? helper.Owner : helper.Handle);
            var dpi = VisualTreeHelper.GetDpi(this);
            var area = screen.WorkingArea;
            // Screen reports physical pixels; dividing by the DPI scale gives WPF units. At 150%,
            // a 1920-pixel width is 1280 units.
            var workArea = new Rect(
                area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY,
                area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
            // Left and Top are NaN before the first placement, which Place treats as having no
            // position to keep.
            var chosen = InfoWindowSizing.Place(workArea,
                new Size(Width, Height),
                double.IsNaN(Left) || double.IsNaN(Top) ? null : new Point(Left, Top));

            // The maximum is lowered too, since otherwise the XAML's 800 by 600 maximum would let
            // a resize grow past the fitted size.
            MaxWidth = Width = chosen.Size.Width;
            MaxHeight = Height = chosen.Size.Height;
            if (chosen.TopLeft is { } topLeft)
            {
                Left = topLeft.X;
                Top = topLeft.Y;
            }
        }
        catch (Exception ex)
        {
            // Geometry accommodation must never keep the window away from the user.
            Log.Warning($"[INFO] The Info window could not be fitted to the screen: {ex.Message}");
        }
    }

    // The ValnoTec mark, drawn as large as it fits inside a 32x32 icon.
    private void TrySetWindowIcon()
    {
        // When the key is missing, we keep WPF's own icon rather than leaving it blank.
        try
        {
            // A zero-sized image would make the scale in RenderIcon divide by zero, so it is
            // skipped and WPF's own icon stays.
            if (TryFindResource("Img_ValnoTecMark") is ImageSource mark
                && mark.Width > 0 && mark.Height > 0)
            {
                Icon = RenderIcon(mark, 32);
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] The Info window icon could not be drawn: {ex.Message}");
        }
    }

    /// <summary>Draws an image into a transparent square at its own aspect ratio, as a frozen bitmap.</summary>
    private static System.Windows.Media.Imaging.BitmapSource RenderIcon(ImageSource source, int size)
    {
        // The smaller scale keeps the whole image inside the square: 64 by 32 at size 32 scales by
        // 0.5 to 32 by 16, with 8 units clear above and below.
        var scale = Math.Min(size / source.Width, size / source.Height);
        var width = source.Width * scale;
        var height = source.Height * scale;

        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
            context.DrawImage(source, new Rect((size - width) / 2, (size - height) / 2, width, height));

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        // Freezing makes the bitmap read-only, so it can be used from any thread.
        bitmap.Freeze();
        return bitmap;
    }
}
