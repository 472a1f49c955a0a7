using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    /// <summary>
    /// The "Materials" section: a searchable material list with an editable detail panel
    /// (identity, graphics, appearance) and a 3D preview of the material's appearance.
    /// </summary>
    public partial class MaterialsSectionView : ValnoTecPanelSectionUserControl
    {
        // Tracked so OnDataContextChanged can rewire PropertyChanged + ColorPickerRequested exactly
        // once per VM.
        private MaterialsViewModel? _wiredVm;
        private AppearanceViewModel? _wiredAppearance;

        private MaterialsViewModel? VM => DataContext as MaterialsViewModel;

        public override Expander Expander => MaterialsExpander;

        public MaterialsSectionView()
        {
            InitializeComponent();
            // Built once and frozen; radius 1.19 with 40 stacks and 40 slices gives 41×41 = 1681
            // vertices and 40×40×2 = 3200 triangles.
            PreviewGeometryModel.Geometry = CreateSphereMesh(1.19, 40, 40);

            // Wire up panel sub-controls with back-reference to top-level host
            IdentityPanelControl.Owner = this;
            GraphicsPanelControl.Owner = this;
            AppearancePanelControl.Owner = this;

            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are detached from the previous VM first, so a VM swap never leaves
            // duplicate or stale subscriptions.
            if (_wiredVm != null)
            {
                _wiredVm.PropertyChanged -= OnViewModelPropertyChanged;
                _wiredVm.ColorPickerRequested -= OnGraphicsColorPickerRequested;
            }
            _wiredVm = e.NewValue as MaterialsViewModel;
            // The appearance handlers follow the new VM, and are cleared when the DataContext is
            // not a MaterialsViewModel.
            RewireAppearance(_wiredVm?.Appearance);
            if (_wiredVm != null)
            {
                _wiredVm.PropertyChanged += OnViewModelPropertyChanged;
                _wiredVm.ColorPickerRequested += OnGraphicsColorPickerRequested;
            }
        }

        // Graphics-tab color: opens the picker with the color supplied by the VM and stores the pick.
        private void OnGraphicsColorPickerRequested(string tag, Color initialColor)
        {
            if (TryPickColor(initialColor, out var picked))
                VM?.SetGraphicsColor(tag, picked);
        }

        // Opens the color picker dialog and reports whether the user accepted a color.
        internal bool TryPickColor(Color initialColor, out Color picked)
        {
            var dialog = new ColorPickerDialog(initialColor);
            bool accepted = HostPanel.ShowDialogWithOwner(dialog);
            // SelectedColor is read even on cancel; callers use it only when accepted is true.
            picked = dialog.SelectedColor;
            return accepted;
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-render the preview when the Render Appearance toggle flips.
            if (e.PropertyName == nameof(MaterialsViewModel.UseRenderAppearance))
                UpdateAppearancePreview();
        }

        private void RewireAppearance(AppearanceViewModel? appearance)
        {
            if (_wiredAppearance != null)
            {
                _wiredAppearance.ColorPickerRequested -= OnAppearanceColorPickerRequested;
                _wiredAppearance.AppearanceDataChanged -= OnAppearanceDataChanged;
            }
            _wiredAppearance = appearance;
            if (_wiredAppearance != null)
            {
                _wiredAppearance.ColorPickerRequested += OnAppearanceColorPickerRequested;
                _wiredAppearance.AppearanceDataChanged += OnAppearanceDataChanged;
            }
        }

        private void OnAppearanceDataChanged(object? sender, EventArgs e) => UpdateAppearancePreview();

        // Appearance color swatch click: opens the picker and stores the chosen color.
        private void OnAppearanceColorPickerRequested(string tag, Color initialColor)
        {
            if (TryPickColor(initialColor, out var picked))
                VM?.Appearance.SetAppearColor(tag, picked);
        }

        // Hands the loaded detail to the VM and redraws the preview only if it was accepted.
        internal void OnMaterialDetailLoaded(MaterialDetailModel detail)
        {
            var vm = VM;
            if (vm == null) return;
            // The preview is left unchanged when the VM rejects the detail.
            if (vm.OnMaterialDetailLoaded(detail))
                UpdateAppearancePreview();
        }

        // Opens the keynote picker with the loaded entries; a pick sets the keynote and
        // applies the material edits.
        internal void ShowKeynotePicker()
        {
            var vm = VM;
            if (vm == null) return;

            var dialog = new KeynotePickerDialog();
            dialog.LoadEntries(vm.KeynoteEntries);
            // A cancelled dialog changes nothing.
            if (!HostPanel.ShowDialogWithOwner(dialog)) return;

            if (!string.IsNullOrEmpty(dialog.SelectedKey))
            {
                vm.EditKeynote = dialog.SelectedKey;
                // The edits are applied straight away, but only if the command currently allows
                // it; otherwise the keynote stays as an unapplied edit.
                if (vm.ApplyMaterialEditsCommand.CanExecute(null))
                    vm.ApplyMaterialEditsCommand.Execute(null);
            }
        }

        private const double SphereBrightnessFactor = 1.5;
        /// <summary>
        /// The centre 30% of the image in each direction, from 0.35 to 0.65 of the width and
        /// height.
        /// </summary>
        private static readonly Rect FlatTextureViewbox = new Rect(0.35, 0.35, 0.3, 0.3);

        /// <summary>
        /// Re-skins the preview visuals (flat fill and 3D sphere) with the material's current
        /// color or render appearance, transparency and glossiness. Visual only; nothing is saved.
        /// </summary>
        private void UpdateAppearancePreview()
        {
            var vm = VM;
            if (vm == null) return;

            byte r, g, b;
            string? imagePath;
            if (vm.UseRenderAppearance)
            {
                // Render Appearance: generic appearance color and image, blended with the tint
                // color when tint is enabled.
                r = vm.Appearance.AppearGenericR;
                g = vm.Appearance.AppearGenericG;
                b = vm.Appearance.AppearGenericB;
                imagePath = vm.Appearance.AppearGenericImagePath;
                if (vm.Appearance.TintEnabled)
                {
                    // A 60/40 blend of base and tint; for example, base R 200 with tint R 100
                    // gives 200×0.6 + 100×0.4 = 160. The sum never exceeds 255, so the cast cannot
                    // wrap.
                    r = (byte)(r * 0.6 + vm.Appearance.TintColor.R * 0.4);
                    g = (byte)(g * 0.6 + vm.Appearance.TintColor.G * 0.4);
                    b = (byte)(b * 0.6 + vm.Appearance.TintColor.B * 0.4);
                }
            }
            else
            {
                r = vm.SelectedColor.R;
                g = vm.SelectedColor.G;
                b = vm.SelectedColor.B;
                imagePath = null;
            }
            byte alpha = 255;
            // Transparency drives the preview's alpha; the floor of 20 keeps the tile visible
            // when fully transparent.
            if (vm.Appearance.TransparencyEnabled)
                alpha = (byte)Math.Max(20, 255 * (1 - vm.Appearance.TransparencyAmount / 100.0));

            // Flat preview: image cropped to the center viewbox; fall back to a solid brush
            // when there's no local image to draw.
            var flatBrush = TryGetImageBrush(imagePath, alpha, false, FlatTextureViewbox) ?? CreateSolidDiffuseBrush(alpha, r, g, b);
            FlatPreviewBorder.Background = flatBrush;

            // The sphere uses the whole image, brightened by SphereBrightnessFactor, where the
            // flat tile uses the plain cropped image.
            var brightenedImageBrush = TryGetImageBrush(imagePath, alpha, true, null);
            var diffuseBrush = brightenedImageBrush ?? CreateSolidDiffuseBrush(alpha, r, g, b);
            CubeDiffuse.Brush = diffuseBrush;

            double gloss = vm.Appearance.AppearGlossiness / 100.0;
            // Glossiness is read as 0 to 100. The power runs from 2 at gloss 0 to 202 at gloss 1;
            // for example, gloss 0.25 gives 2 + 0.125×200 = 27.
            CubeSpecular.SpecularPower = 2 + Math.Pow(gloss, SphereBrightnessFactor) * 200;
            // Specular alpha grows with glossiness; metals take the highlight in their own color.
            byte specAlpha = (byte)Math.Clamp((gloss * 220) + 30, 30, 250);
            var specBrushS = new SolidColorBrush(vm.Appearance.AppearIsMetal
                ? Color.FromArgb(specAlpha, r, g, b)
                : Color.FromArgb(specAlpha, 255, 255, 255));
            specBrushS.Freeze();
            CubeSpecular.Brush = specBrushS;
        }

        private static SolidColorBrush CreateSolidDiffuseBrush(byte alpha, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
            brush.Freeze();
            return brush;
        }

        // Returns null when the material has no loadable image, so callers fall back to a
        // solid-color brush. viewbox=null -> the whole image; a non-null Rect -> that part of it.
        private Brush? TryGetImageBrush(string? imagePath, byte alpha, bool brightened, Rect? viewbox)
        {
            // IsLoadableTexturePath has already screened the path, so the null-forgiving operator
            // below relies on that check.
            if (!TextureImageCache.IsLoadableTexturePath(imagePath)) return null;
            var image = brightened
                ? TextureImageCache.GetOrLoadBrightened(imagePath!, SphereBrightnessFactor)
                : TextureImageCache.GetOrLoad(imagePath!);
            if (image == null) return null;

            // The image's alpha is applied through Opacity, because an image brush takes no colour
            // alpha.
            var brush = new ImageBrush(image) { Opacity = alpha / 255.0 };
            if (viewbox.HasValue)
            {
                brush.Viewbox = viewbox.Value;
            }
            brush.Freeze();
            return brush;
        }

        // Walks up the visual tree from the clicked element to the element tagged
        // "Color4Swatch" whose DataContext is a Color4 appearance property row.
        internal static AppearancePropertyRowViewModel? TryFindColor4SwatchRow(DependencyObject element)
        {
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                // The Kind check skips a row that carries the swatch tag but is not a Color4
                // property.
                if (current is FrameworkElement fe && fe.Tag as string == "Color4Swatch"
                    && fe.DataContext is AppearancePropertyRowViewModel color4Row
                    && color4Row.Kind == Domain.Materials.AppearancePropertyKind.Color4)
                    return color4Row;
            }
            return null;
        }

        // Opens FillPatternPickerDialog with the already-fetched pattern list, then writes the
        // selection to whichever Graphics-tab entry was clicked. "None" writes the id -1.
        internal void ShowPatternPicker()
        {
            var vm = VM;
            if (vm == null) return;

            var dialog = new FillPatternPickerDialog();
            dialog.LoadPatterns(vm.AllFillPatterns);
            if (!HostPanel.ShowDialogWithOwner(dialog)) return;

            if (dialog.ClearedPattern)
            {
                // The id -1 stands for "no pattern", stored with the localized "None" label.
                vm.SetGraphicsPattern(vm.PendingPatternTag, -1L, UiStrings.MaterialsPatternNone);
            }
            else if (dialog.SelectedPattern != null)
            {
                vm.SetGraphicsPattern(vm.PendingPatternTag, dialog.SelectedPattern.Id, dialog.SelectedPattern.Name);
            }
        }

        // Clicking empty space in the material list clears the selection.
        private void SwatchBackground_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = VM;
            if (vm == null) return;
            if (e.OriginalSource is not DependencyObject source) return;
            // The walk stops at the sender, so only clicks outside every swatch row and scrollbar
            // clear the selection.
            if (IsInsideSwatchItem(source, sender as DependencyObject))
                return;
            vm.SelectedSwatch = null;
        }

        // Walk from the original click source up to (but not including) the ScrollViewer
        // itself; any interactive item (a real material row, or the list's own ScrollBar)
        // along the way means the click landed on usable UI, not empty space.
        private static bool IsInsideSwatchItem(DependencyObject start, DependencyObject? boundary)
        {
            for (var current = start; current != null && !ReferenceEquals(current, boundary); current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement fe && fe.DataContext is MaterialSwatchViewModel)
                    return true;
                // Without this check, dragging the list's scrollbar would count as an empty-space
                // click and clear the selection.
                if (current is System.Windows.Controls.Primitives.ScrollBar)
                    return true;
            }
            return false;
        }

        // Shows the inline clear "x" only while the swatch-search box has any typed text.
        private static void SyncSearchClearButton(string text, UIElement? clearBtn)
        {
            if (clearBtn is not null)
                clearBtn.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SwatchSearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => SyncSearchClearButton(SwatchSearchBox.Text, SwatchSearchClearBtn);

        private void SwatchSearchClear_Click(object sender, RoutedEventArgs e) => SwatchSearchBox.Clear();

        private static MeshGeometry3D CreateSphereMesh(double radius, int stacks, int slices)
        {
            var mesh = new MeshGeometry3D();

            // The loops run to <= so the seam and the pole rows get duplicate vertices, letting
            // the texture u coordinate reach 1 at the wrap.
            for (int i = 0; i <= stacks; i++)
            {
                double phi = Math.PI * i / stacks;
                double cosPhi = Math.Cos(phi);
                double sinPhi = Math.Sin(phi);

                for (int j = 0; j <= slices; j++)
                {
                    double theta = 2 * Math.PI * j / slices;
                    double x = sinPhi * Math.Cos(theta);
                    double y = sinPhi * Math.Sin(theta);
                    double z = cosPhi;

                    // The sphere is turned so the poles lie on the WPF Y axis, which points up; a
                    // turn, unlike swapping y and z, keeps the winding below facing out.
                    mesh.Positions.Add(new Point3D(x * radius, z * radius, -y * radius));
                    // On a sphere centred at the origin, the unit position is also the normal.
                    mesh.Normals.Add(new Vector3D(x, z, -y));
                    mesh.TextureCoordinates.Add(new Point((double)j / slices, (double)i / stacks));
                }
            }

            for (int i = 0; i < stacks; i++)
            {
                // Each ring holds slices + 1 vertices because of the duplicated seam vertex.
                int row1 = i * (slices + 1);
                int row2 = (i + 1) * (slices + 1);

                for (int j = 0; j < slices; j++)
                {
                    // The winding order sets which side faces out; reversing it would turn the
                    // faces inward.
                    mesh.TriangleIndices.Add(row1 + j);
                    mesh.TriangleIndices.Add(row2 + j);
                    mesh.TriangleIndices.Add(row1 + j + 1);

                    mesh.TriangleIndices.Add(row1 + j + 1);
                    mesh.TriangleIndices.Add(row2 + j);
                    mesh.TriangleIndices.Add(row2 + j + 1);
                }
            }

            mesh.Freeze();
            return mesh;
        }
    }
}
