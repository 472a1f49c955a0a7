using System;

using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;
using Visibility = System.Windows.Visibility;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs
{
    /// <summary>
    /// Settings dialog showing the currently stored import limits and allowing the user to modify
    /// and save them from Revit. Changes are applied when the dialog is confirmed; the texture cache
    /// limit takes effect at once, the rest for the next import operation.
    /// </summary>
    public partial class ImportSettingsDialog : Window
    {
        private const string InvalidTag = "Invalid";
        private const double TooltipMaxWidth = 340;

        /// <summary>
        /// The palette provides light and dark resource sets; WpfTheme.Apply picks between them
        /// after the XAML is loaded.
        /// </summary>
        internal static readonly ThemeExtension Palette = new ThemeExtension(
            "Presentation/Dialogs/ImportSettings/ImportSettings.Palette.Light.xaml",
            "Presentation/Dialogs/ImportSettings/ImportSettings.Palette.Dark.xaml");

        private readonly IImportSettings _settings;
        private readonly bool _canSelectCurtainWall;
        private readonly bool _canSelectLevel;

        public ImportSettingsDialog(Document document)
        {
            // This runs before InitializeComponent, so the culture is already in place while the
            // XAML is built.
            WpfCulture.Apply(this);
            _settings = RevitImportSettings.Load(document);

            InitializeComponent();

            WpfTheme.Apply(this, Palette, ThemeExtensions.PanelControls);

            // A null notice means the settings loaded without corrections, and the banner stays
            // collapsed.
            string correctionNotice = RevitImportSettings.CorrectionNotice(_settings.Corrections);
            if (correctionNotice != null)
            {
                SettingsFileNoteText.Text = correctionNotice;
                SettingsFileNoteBanner.Visibility = Visibility.Visible;
            }

            // On short displays nudge the height instead of cropping the dialog under the taskbar
            // (#506). The Window Height is left alone, so SizeToContent keeps fitting the content and
            // growing it back when there is room; MaxHeight only caps it within the available work area.
            double available = SystemParameters.WorkArea.Height;
            // On a work area of 40 or less, MaxHeight is left unset rather than given a zero or
            // negative cap.
            if (available > ScreenMargin)
            {
                MaxHeight = available - ScreenMargin;
            }
            SizeChanged += KeepInsideWorkArea;

            // With no levels, the dropdown is disabled and a note explains why. No option is
            // built, and saving leaves the level settings unchanged.
            var levels = RevitUtils.GetProjectLevels(document);
            _canSelectLevel = levels.Count > 0;
            ImportLevels.IsEnabled = _canSelectLevel;
            ImportLevelNoteText.Visibility = _canSelectLevel ? Visibility.Collapsed : Visibility.Visible;
            if (_canSelectLevel)
            {
                IReadOnlyList<string> levelNames = ImportLevelChoice.DisplayNames(
                    levels.Select(level => level.Name).ToList());
                // Names are matched to levels by position, which relies on DisplayNames returning
                // one name per level in the same order.
                var options = levels.Select((level, i) => ImportLevelOption.For(level, levelNames[i])).ToList();
                ImportLevelOption byElevation = ImportLevelOption.ByElevation();
                // The by-elevation entry is always the last option and exists only when the
                // project has at least one level.
                options.Add(byElevation);
                ImportLevels.ItemsSource = options;

                // A stored level name that no longer exists in the project falls back to the first
                // level.
                Level selectedLevel = RevitUtils.SelectImportLevel(levels, _settings.ImportLevelName)
                    ?? levels[0];
                // By-elevation mode wins over any stored level name. Otherwise the lookup cannot
                // miss, because selectedLevel always comes from the same list the options were
                // built from.
                ImportLevels.SelectedItem = _settings.LevelAssignmentMode == LevelAssignmentMode.ByElevation
                    ? byElevation
                    : options.First(option => option.Level == selectedLevel);
            }

            // With no curtain wall types, the dropdown is empty and disabled. Saving then keeps
            // the stored type name.
            var curtainWallTypes = RevitUtils.GetCurtainWallTypes(document);
            CurtainWallTypes.ItemsSource = curtainWallTypes;
            _canSelectCurtainWall = curtainWallTypes.Count > 0;
            CurtainWallTypes.IsEnabled = _canSelectCurtainWall;
            if (_canSelectCurtainWall)
            {
                // A stored curtain wall type that is missing from the project falls back to the
                // first available type.
                Autodesk.Revit.DB.WallType selectedType = curtainWallTypes.FirstOrDefault(
                        t => t.Name == _settings.CurtainWallTypeName)
                    ?? curtainWallTypes.First();
                CurtainWallTypes.SelectedItem = selectedType;
            }
            else
            {
                CurtainWallNoteText.Text = UiStrings.ImportSettingsNoCurtainWallTypesDialogNote;
                CurtainWallNoteBanner.Visibility = Visibility.Visible;
            }
            FloorFaceLimitTextBox.Text = UiFormat.Number(_settings.MaxFacesForFloorProcessing);
            MaxShapesPerFamilyTextBox.Text = UiFormat.Number(_settings.MaxShapesPerFamily);
            SeperateLayerCheckBox.IsChecked = _settings.seperateLayer;
            // This must be set before the field's Text, because assigning Text fires TextChanged,
            // and validation compares the field against this value.
            _shownDefaultThickness = DefaultThicknessDisplayText(_settings.DefaultSeparateLayerThickness);
            DefaultSeparateLayerThicknessTextBox.Text = _shownDefaultThickness;
            // The round-trip format shows the stored value in full, unlike the two-decimal format
            // used in the messages.
            TextureLimitTextBox.Text = UiFormat.Number(_settings.TextureCacheLimitGb, "R");
            LevelToleranceTextBox.Text = UiFormat.Number(_settings.LevelElevationToleranceMm);

            // Section headers in the panel's caps (#1128).
            ModelHeaderText.Text = Upper(UiStrings.ImportSettingsSectionModel);
            LimitsHeaderText.Text = Upper(UiStrings.ImportSettingsSectionLimits);
            WallsHeaderText.Text = Upper(UiStrings.ImportSettingsSectionWalls);

            // The small info glyphs carry the help text; the tooltip is an explicit TextBlock so it
            // wraps inside a bounded width instead of stretching across the whole dialog (#1128).
            SetInfo(ImportLevelInfoButton, UiStrings.ImportSettingsLevelHeader,
                UiStrings.ImportSettingsLevelTooltip);
            // The 0 and 1000 here repeat the range given in the tolerance error message. Both must
            // change if LevelAssignment.IsValidToleranceMm changes.
            SetInfo(LevelToleranceInfoButton, UiStrings.ImportSettingsLevelToleranceHeader,
                UiStrings.ImportSettingsLevelToleranceDescription(UiFormat.Number(300), UiFormat.Number(0), UiFormat.Number(1000)));
            SetInfo(CurtainWallInfoButton, UiStrings.ImportSettingsCurtainWallHeader,
                UiStrings.ImportSettingsCurtainWallNote);
            SetInfo(FloorFaceLimitInfoButton, UiStrings.ImportSettingsFloorFaceLimitHeader,
                UiStrings.ImportSettingsFloorFaceLimitDescription(UiFormat.Number(1), UiFormat.Number(5000)));
            SetInfo(MaxShapesInfoButton, UiStrings.ImportSettingsMaxShapesHeader,
                UiStrings.ImportSettingsMaxShapesDescription(UiFormat.Number(1), UiFormat.Number(5000)));
            SetInfo(TextureLimitInfoButton, UiStrings.ImportSettingsTextureLimitHeader,
                UiStrings.ImportSettingsTextureLimitDescription(UiFormat.Number(2, LimitFormat),
                    UiFormat.Number(0.5, LimitFormat),
                    UiFormat.Number(500, LimitFormat)));
            SetInfo(SeparateLayersInfoButton, UiStrings.ImportSettingsSeparateLayersLabel,
                UiStrings.ImportSettingsSeparateLayersTooltip);
            SetInfo(ThicknessInfoButton, UiStrings.ImportSettingsDefaultThicknessHeader,
                UiStrings.ImportSettingsDefaultThicknessDescription(UiFormat.Number(DefaultThicknessExampleMm)));

            // The Text assignments above each fire TextChanged while later fields are still empty,
            // so they can briefly show errors. This final pass validates all loaded values
            // together and decides whether Save starts enabled.
            RefreshDialogValidation();
        }

        /// <summary>
        /// This upper-cases with the UI language's rules rather than the thread culture, so headers
        /// follow the dialog language.
        /// </summary>
        private static string Upper(string text) => text.ToUpper(UiCulture.Language);

        /// <summary>A small info glyph whose tooltip wraps at a readable width.</summary>
        private static void SetInfo(Button button, string setting, string help)
        {
            // A plain string tooltip would size itself to the text. A TextBlock with MaxWidth
            // wraps it at 340.
            button.ToolTip = new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, MaxWidth = TooltipMaxWidth };
            AutomationProperties.SetName(button, UiStrings.ImportSettingsInfoName(setting));
            // The help text is also set as the automation help, so screen readers get it without
            // opening the tooltip.
            AutomationProperties.SetHelpText(button, help);
        }

        /// <summary>
        /// Marks a settings input as invalid (reliable.md "Invalid Tag Signals Errors") from the one place
        /// that decides it - no name-based field lookup, no scattered value tests. The style builds the
        /// red frame from this tag, so previously committed values fade without any per-event bookkeeping.
        /// </summary>
        private static void MarkInvalid(TextBox box, bool invalid) => box.Tag = invalid ? InvalidTag : null;

        // Validates the level elevation tolerance from the dialog fields, reporting per-field messages
        // (dialog-modeless.md "Input Validation"). Static so the logic is unit-testable.
        internal static bool TryParseLevelTolerance(string? text, out int value, out string? errorMessage)
        {
            value = 0;
            errorMessage = null;

            // Null text is treated as empty and reported as a missing number rather than thrown
            // on.
            string trimmed = text?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterNumber;
                return false;
            }

            if (!UiFormat.TryParseInt(trimmed, out value))
            {
                errorMessage = UiStrings.ImportSettingsEnterWholeNumber;
                return false;
            }

            if (!LevelAssignment.IsValidToleranceMm(value))
            {
                errorMessage = UiStrings.ImportSettingsEnterNumberInRange(UiFormat.Number(0), UiFormat.Number(1000));
                return false;
            }

            return true;
        }

        // Validates the texture cache limit from the dialog field (#1168): a number of gigabytes from
        // half a gigabyte to 500.
        internal static bool TryParseTextureLimit(string? text, out double value,
            out string? errorMessage)
        {
            value = 0;
            errorMessage = null;

            string trimmed = text?.Trim() ?? string.Empty;
            // NaN and infinities are rejected alongside unparsable text. The value is reset
            // because a failed parse may leave something in it.
            if (trimmed.Length == 0 || !UiFormat.TryParseDouble(trimmed, out value) || !double.IsFinite(value))
            {
                value = 0;
                errorMessage = UiStrings.ImportSettingsEnterNumber;
                return false;
            }

            // Both ends are inclusive, so exactly 0.5 and 500 are accepted.
            if (value < 0.5 || value > 500)
            {
                errorMessage = UiStrings.ImportSettingsEnterTextureLimit(
                    UiFormat.Number(0.5, LimitFormat),
                    UiFormat.Number(500, LimitFormat));
                return false;
            }

            return true;
        }

        // True when the chosen Level follows the geometry's y-up elevation, which carries a tolerance
        // (dialog-modeless.md "Input Validation").
        private bool LevelAssignmentIsByElevation
        {
            get
            {
                // This is always false when the project has no levels, because then the dropdown
                // holds no options.
                return _canSelectLevel && ImportLevels.SelectedItem is ImportLevelOption option
                    && option.IsByElevation;
            }
        }

        /// <summary>
        /// The floor face limit must be a whole number from 1 to 5000. Zero and negatives get the
        /// positive-number message, and larger values get the range message.
        /// </summary>
        private bool TryGetFloorFaceLimit(out int value, out string? errorMessage)
        {
            value = 0;
            errorMessage = null;

            string trimmed = FloorFaceLimitTextBox.Text?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterNumber;
                return false;
            }

            if (!UiFormat.TryParseInt(trimmed, out value))
            {
                errorMessage = UiStrings.ImportSettingsEnterWholeNumber;
                return false;
            }

            if (value <= 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterPositiveWholeNumber;
                return false;
            }

            if (value > 5000)
            {
                errorMessage = UiStrings.ImportSettingsEnterNumberInRange(UiFormat.Number(1), UiFormat.Number(5000));
                return false;
            }

            return true;
        }

        private void FloorFaceLimitTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void FloorFaceLimitTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshDialogValidation();
        }

        /// <summary>
        /// The same rules as the floor face limit apply: a whole number from 1 to 5000.
        /// </summary>
        private bool TryGetMaxShapesPerFamily(out int value, out string? errorMessage)
        {
            value = 0;
            errorMessage = null;

            string trimmed = MaxShapesPerFamilyTextBox.Text?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterNumber;
                return false;
            }

            if (!UiFormat.TryParseInt(trimmed, out value))
            {
                errorMessage = UiStrings.ImportSettingsEnterWholeNumber;
                return false;
            }

            if (value <= 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterPositiveWholeNumber;
                return false;
            }

            if (value > 5000)
            {
                errorMessage = UiStrings.ImportSettingsEnterNumberInRange(UiFormat.Number(1), UiFormat.Number(5000));
                return false;
            }

            return true;
        }

        private void MaxShapesPerFamilyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void MaxShapesPerFamilyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private bool TryGetLevelTolerance(out int value, out string? errorMessage)
        {
            // The tolerance is unused unless the geometry is assigned by elevation, so it does not
            // gate Save then (dialog-modeless.md "Input Validation").
            if (!LevelAssignmentIsByElevation)
            {
                value = 0;
                errorMessage = null;
                return true;
            }

            return TryParseLevelTolerance(LevelToleranceTextBox.Text, out value, out errorMessage);
        }

        // Format in which the default separate-layer thickness and the texture limits are displayed -
        // at most two decimals (#1125).
        private const string LimitFormat = "0.##";

        // The smallest thickness, in millimetres, a user may enter.
        private const double MinDefaultThicknessMm = 0.001;

        // The thickness the dialog sketches as an example value.
        private const int DefaultThicknessExampleMm = 30;

        // The thickness exactly as the dialog last showed it (#1125). Set once the dialog's values are
        // settled, so a field still holding this text lets Save keep the stored foot value unchanged.
        private string _shownDefaultThickness = string.Empty;

        // A breathing gap between the dialog and a screen that is too short for it - the native title
        // bar does not read as crowded next to the taskbar or the top of the screen.
        private const double ScreenMargin = 40;

        /// <summary>
        /// Displays a stored thickness in millimetres with at most two decimals (#1125).
        /// </summary>
        internal static string DefaultThicknessDisplayText(double feet)
        {
            // This converts feet to millimetres; for example, 0.1 ft × 304.8 = 30.48 mm, shown as
            // "30.48".
            return UiFormat.Number(feet * UnitConversion.MillimetresPerFoot, LimitFormat);
        }

        /// <summary>
        /// Validates the default separate-layer thickness from the dialog, reporting a per-field
        /// message when it is missing or non-positive. The field is meaningful only while Separate
        /// Layers is on, but its value is read regardless: the control is disabled rather than its
        /// input discarded, so a saved value survives the checkbox being cleared (#1125). A field
        /// still holding the previously shown value keeps that stored foot value, so opening and
        /// saving is a no-op; any edited value is taken at face value.
        /// </summary>
        internal static bool TryReadDefaultThickness(string text, string shownText,
            double storedFeet, out double feet, out string? errorMessage)
        {
            feet = 0;
            errorMessage = null;

            string trimmed = text?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                errorMessage = UiStrings.ImportSettingsEnterDefaultThickness;
                return false;
            }

            // Comparing against the text the dialog itself produced avoids a lossy round trip: a
            // stored 0.0328 ft shows as "10", and re-parsing "10" would store 0.032808 ft. An
            // untouched field therefore keeps the exact stored foot value.
            if (trimmed == shownText)
            {
                feet = storedFeet;
                return true;
            }

            if (!UiFormat.TryParseDouble(trimmed, out double millimetres) || !double.IsFinite(millimetres))
            {
                errorMessage = UiStrings.ImportSettingsEnterNumericValueExample(
                    UiFormat.Number(DefaultThicknessExampleMm));
                return false;
            }

            // Zero and negatives are rejected by the 0.001 mm floor; 0.001 mm is about 0.00000328
            // ft.
            if (millimetres < MinDefaultThicknessMm)
            {
                errorMessage = UiStrings.ImportSettingsEnterPositiveValue;
                return false;
            }

            // This converts millimetres to feet; for example, 30 mm / 304.8 ≈ 0.0984 ft.
            feet = millimetres / UnitConversion.MillimetresPerFoot;
            return true;
        }

        /// <summary>
        /// The stored foot value is passed in so an untouched field saves it unchanged.
        /// </summary>
        private bool TryGetDefaultSeparateLayerThickness(out double value, out string? errorMessage)
        {
            return TryReadDefaultThickness(DefaultSeparateLayerThicknessTextBox.Text,
                _shownDefaultThickness, _settings.DefaultSeparateLayerThickness, out value,
                out errorMessage);
        }

        private bool RefreshTextureLimitValidation()
        {
            bool isValid = TryParseTextureLimit(TextureLimitTextBox.Text, out _, out string? errorMessage);

            if (isValid)
            {
                TextureLimitErrorText.Visibility = Visibility.Collapsed;
                TextureLimitErrorText.Text = string.Empty;
            }
            else
            {
                TextureLimitErrorText.Text = errorMessage ?? string.Empty;
                TextureLimitErrorText.Visibility = Visibility.Visible;
            }

            return isValid;
        }

        private bool RefreshFloorFaceLimitValidation()
        {
            bool isValid = TryGetFloorFaceLimit(out _, out string? errorMessage);

            if (isValid)
            {
                FloorFaceLimitErrorText.Visibility = Visibility.Collapsed;
                FloorFaceLimitErrorText.Text = string.Empty;
            }
            else
            {
                FloorFaceLimitErrorText.Text = errorMessage ?? string.Empty;
                FloorFaceLimitErrorText.Visibility = Visibility.Visible;
            }

            return isValid;
        }

        private bool RefreshMaxShapesPerFamilyValidation()
        {
            bool isValid = TryGetMaxShapesPerFamily(out _, out string? errorMessage);

            if (isValid)
            {
                MaxShapesPerFamilyErrorText.Visibility = Visibility.Collapsed;
                MaxShapesPerFamilyErrorText.Text = string.Empty;
            }
            else
            {
                MaxShapesPerFamilyErrorText.Text = errorMessage ?? string.Empty;
                MaxShapesPerFamilyErrorText.Visibility = Visibility.Visible;
            }

            return isValid;
        }

        private bool RefreshLevelToleranceValidation()
        {
            bool isValid = TryGetLevelTolerance(out _, out string? errorMessage);

            if (isValid)
            {
                LevelToleranceErrorText.Visibility = Visibility.Collapsed;
                LevelToleranceErrorText.Text = string.Empty;
            }
            else
            {
                LevelToleranceErrorText.Text = errorMessage ?? string.Empty;
                LevelToleranceErrorText.Visibility = Visibility.Visible;
            }

            return isValid;
        }

        private bool RefreshDefaultSeparateLayerThicknessValidation()
        {
            bool isValid = TryGetDefaultSeparateLayerThickness(out _, out string? errorMessage);

            if (isValid)
            {
                DefaultSeparateLayerThicknessErrorText.Visibility = Visibility.Collapsed;
                DefaultSeparateLayerThicknessErrorText.Text = string.Empty;
            }
            else
            {
                DefaultSeparateLayerThicknessErrorText.Text = errorMessage ?? string.Empty;
                DefaultSeparateLayerThicknessErrorText.Visibility = Visibility.Visible;
            }

            return isValid;
        }

        /// <summary>
        /// Every refresh runs before the results are combined, so each field shows its own message.
        /// Folding the calls into one &amp;&amp; chain would stop at the first failure and leave
        /// the other messages stale.
        /// </summary>
        private void RefreshDialogValidation()
        {
            bool floorFaceLimitValid = RefreshFloorFaceLimitValidation();
            bool maxShapesValid = RefreshMaxShapesPerFamilyValidation();
            bool thicknessValid = RefreshDefaultSeparateLayerThicknessValidation();
            bool toleranceValid = RefreshLevelToleranceValidation();
            bool textureLimitValid = RefreshTextureLimitValidation();
            MarkInvalid(FloorFaceLimitTextBox, !floorFaceLimitValid);
            MarkInvalid(MaxShapesPerFamilyTextBox, !maxShapesValid);
            MarkInvalid(TextureLimitTextBox, !textureLimitValid);
            MarkInvalid(DefaultSeparateLayerThicknessTextBox, !thicknessValid);
            MarkInvalid(LevelToleranceTextBox, !toleranceValid);

            // Save is enabled only when all five fields pass.
            OkButton.IsEnabled = floorFaceLimitValid && maxShapesValid && thicknessValid
                && toleranceValid && textureLimitValid;
        }

        private void SeperateLayerCheckBox_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // The checkbox only enables or disables the thickness panel, while the thickness is
            // validated either way. The re-check keeps the messages in step.
            RefreshDialogValidation();
        }

        private void ImportLevels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tolerance field is shown only for by-elevation placement. Validation is re-run
            // because whether the tolerance gates Save depends on this choice.
            LevelToleranceSection.Visibility = LevelAssignmentIsByElevation
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshDialogValidation();
        }

        // SizeToContent alone keeps the dialog inside the screen only while there is Height to shed.
        // A screen already at MinHeight leaves no room to shrink, and the bottom buttons sit below the
        // visible area (#1128). Pull the top inside the work area whenever the height changes;
        // SizeToContent has finished resizing by then.
        private void KeepInsideWorkArea(object sender, SizeChangedEventArgs e)
        {
            // Size changes raised during initial layout come before the window has been positioned
            // by the owner, so they are ignored.
            if (!IsLoaded)
            {
                return;
            }

            Rect area = SystemParameters.WorkArea;
            // A top edge above the work area, or at or below its bottom, is left untouched.
            if (Top < area.Top || Top >= area.Bottom)
            {
                // Only touch the window the height change moved off the screen: a deliberate top
                // outside the visible area is placement, not an overflow (#1177).
                return;
            }

            // This clamps the window so its bottom edge stays on screen. When the window is taller
            // than the work area, the outer Max wins and Top becomes area.Top, keeping the title
            // bar reachable.
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - ActualHeight));
        }

        private void LevelToleranceTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void LevelToleranceTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void TextureLimitTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void TextureLimitTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void DefaultSeparateLayerThicknessTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void DefaultSeparateLayerThicknessTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RefreshDialogValidation();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Each field is parsed again because the text may have changed since the last refresh.
            // On any failure the messages are repainted and the dialog stays open without saving.
            if (!TryGetFloorFaceLimit(
                    out int floorFaceLimit,
                    out string? floorFaceLimitErrorMessage))
            {
                RefreshDialogValidation();
                return;
            }

            if (!TryGetMaxShapesPerFamily(
                    out int maxShapesPerFamily,
                    out string? maxShapesPerFamilyErrorMessage))
            {
                RefreshDialogValidation();
                return;
            }

            if (!TryGetDefaultSeparateLayerThickness(
                    out double defaultSeparateLayerThickness,
                    out string? defaultSeparateLayerThicknessErrorMessage))
            {
                RefreshDialogValidation();
                return;
            }

            if (!TryGetLevelTolerance(
                    out int levelToleranceMm,
                    out string? levelToleranceErrorMessage))
            {
                RefreshDialogValidation();
                return;
            }

            if (!TryParseTextureLimit(
                    TextureLimitTextBox.Text,
                    out double textureCacheLimitGb,
                    out _))
            {
                RefreshDialogValidation();
                return;
            }

            // Snapshot the previous values for change reporting (data-reporting.md "What to Report").
            var previousImportLevelName = _settings.ImportLevelName;
            var previousSeperateLayer = _settings.seperateLayer;
            var previousThickness = _settings.DefaultSeparateLayerThickness;
            var previousTextureCacheLimitGb = _settings.TextureCacheLimitGb;
            ImportLevelSettings? importLevelSettings = null;
            if (_canSelectLevel)
            {
                // Without a selection the click is ignored and nothing is saved, though the first
                // fields were already parsed.
                if (ImportLevels.SelectedItem is not ImportLevelOption selected)
                {
                    return;
                }

                // The current stored name is passed along so a by-elevation choice, whose Level is
                // null, can keep it.
                importLevelSettings = ImportLevelChoice.SettingsFor(
                    selected.IsByElevation,
                    selected.Level?.Name,
                    _settings.ImportLevelName);
                _settings.ImportLevelName = importLevelSettings.Value.ImportLevelName;
            }
            var previousCurtainWallTypeName = _settings.CurtainWallTypeName;
            var previousMaxFacesForFloorProcessing = _settings.MaxFacesForFloorProcessing;
            var previousMaxShapesPerFamily = _settings.MaxShapesPerFamily;
            var previousLevelAssignmentMode = _settings.LevelAssignmentMode;
            var previousLevelToleranceMm = _settings.LevelElevationToleranceMm;

            if (_canSelectCurtainWall)
            {
                // As with the level selection, a missing selection leaves the dialog open and
                // nothing is saved.
                if (CurtainWallTypes.SelectedItem is not Autodesk.Revit.DB.WallType selected)
                {
                    return;
                }

                _settings.CurtainWallTypeName = selected.Name;
            }
            _settings.MaxFacesForFloorProcessing = floorFaceLimit;
            _settings.MaxShapesPerFamily = maxShapesPerFamily;
            // An indeterminate checkbox counts as off.
            _settings.seperateLayer = SeperateLayerCheckBox.IsChecked ?? false;
            // The thickness is saved even when separate layers are off, so the value survives the
            // checkbox being cleared.
            _settings.DefaultSeparateLayerThickness = defaultSeparateLayerThickness;
            _settings.TextureCacheLimitGb = textureCacheLimitGb;
            if (importLevelSettings is ImportLevelSettings assignment)
            {
                // The dropdown selection is the project's whole Level choice (reliable.md "Do Not Widen
                // Selections"): by elevation follows y-up height (#17), while a named Level or
                // Building/Basement pins every ValnoTec level to that one Revit Level, so other
                // stories of a multi-story model no longer follow their elevation (#1323). Elevation ->
                // pin, pin -> elevation and switching the pin's Level all re-set the choice.
                _settings.LevelAssignmentMode = assignment.Mode;
                // The tolerance is written only for by-elevation placement. In pinned mode the
                // field may be hidden and unvalidated, so the stored tolerance is left as it was.
                if (assignment.Mode == LevelAssignmentMode.ByElevation)
                {
                    _settings.LevelElevationToleranceMm = levelToleranceMm;
                }
            }

            // Saving comes before trimming and reporting, so a failure in either can no longer
            // lose the user's settings.
            _settings.Save();
            // Apply the cache limit now: a smaller one trims what is already cached instead of waiting
            // for the next import (#1168). Trimming reads files, so off the UI thread.
            TextureStore.Default.MaxBytes = TextureStore.GigabytesToBytes(_settings.TextureCacheLimitGb);
            // The trim task is not awaited, so the dialog closes without waiting for it. Any
            // exception it throws is not observed here.
            _ = Task.Run(TextureStore.Default.TrimToLimit);

            // Values are rendered with the invariant culture so old and new strings compare equal
            // regardless of the UI culture. A null name is reported as an empty string.
            TryReportSettingChanges(new[]
            {
                ("curtain_wall_type", previousCurtainWallTypeName ?? string.Empty, _settings.CurtainWallTypeName ?? string.Empty),
                ("import_level", previousImportLevelName ?? string.Empty, _settings.ImportLevelName ?? string.Empty),
                ("max_faces_for_floor_processing", previousMaxFacesForFloorProcessing.ToString(global::System.Globalization.CultureInfo.InvariantCulture), floorFaceLimit.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                ("max_shapes_per_family", previousMaxShapesPerFamily.ToString(global::System.Globalization.CultureInfo.InvariantCulture
                ), maxShapesPerFamily.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                ("level_assignment_mode", previousLevelAssignmentMode.ToString(), _settings.LevelAssignmentMode.ToString()),
                ("level_elevation_tolerance_mm", previousLevelToleranceMm.ToString(global::System.Globalization.CultureInfo.InvariantCulture), _settings.LevelElevationToleranceMm.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                ("separate_layers", previousSeperateLayer ? "true" : "false", _settings.seperateLayer ? "true" : "false"),
                ("default_separate_layer_thickness", previousThickness.ToString(global::System.Globalization.CultureInfo.InvariantCulture), _settings.DefaultSeparateLayerThickness.ToString(global::System.Globalization.CultureInfo.InvariantCulture)),
                ("texture_cache_limit_gb", previousTextureCacheLimitGb.ToString(global::System.Globalization.CultureInfo.InvariantCulture), _settings.TextureCacheLimitGb.ToString(global::System.Globalization.CultureInfo.InvariantCulture))
            });

            // Setting a true result closes the modal dialog and tells the caller the settings were
            // saved.
            DialogResult = true;
        }

        private static void TryReportSettingChanges(IReadOnlyList<(string Key, string PreviousValue, string NewValue)> settings)
        {
            try
            {
                var analytics = Infrastructure.DependencyInjection.ServiceContainer.AuthenticationServiceProvider()
                    .GetService<Domain.Analytics.IAnalyticsService>();
                if (analytics == null)
                {
                    return;
                }

                foreach (var (key, previousValue, newValue) in settings)
                {
                    // Only settings whose text actually differs are reported; ordinal comparison
                    // treats a change in case as a change.
                    if (!string.Equals(previousValue, newValue, StringComparison.Ordinal))
                    {
                        // AIP identifiers are snake_case (analytics.md "Event and Parameter Naming").
                        analytics.TrackSettingChanged(key, newValue);
                    }
                }
            }
            catch (Exception)
            {
                // Analytics must never affect the settings dialog (analytics.md).
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing through the header button is the same as Cancel: the result is false and
            // nothing is saved.
            DialogResult = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only OkButton_Click saves, so cancelling leaves the stored settings as they were.
            DialogResult = false;
        }
    }
}
