using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings
{
    /// <summary>
    /// The JSON document the import settings are stored in, read and written by the class below.
    /// </summary>
    internal sealed class SettingsJson
    {
        public string? CurtainWallTypeName { get; set; }

        public string? ImportLevelName { get; set; }

        public int MaxFacesForFloorProcessing { get; set; } = 5000;

        public int MaxShapesPerFamily { get; set; } = 75;
        
        /// <summary>
        /// This name is the JSON key after camel-casing, so renaming it drops stored values.
        /// </summary>
        public bool seperateLayer { get; set; } = true;

        public double DefaultSeparateLayerThickness { get; set; } = 0.1;

        /// <summary>
        /// The size, in gigabytes, the texture cache is kept under.
        /// </summary>
        public double TextureCacheLimitGb { get; set; } = 2.0;

        /// <summary>
        /// How an import chooses the levels its sections land on. Nullable so a value that
        /// cannot be read comes back as null and is corrected to
        /// <see cref="Domain.LevelAssignmentMode.SingleLevel"/>.
        /// </summary>
        [JsonConverter(typeof(LevelAssignmentModeJsonConverter))]
        public LevelAssignmentMode? LevelAssignmentMode { get; set; } =
            global::Brimeto.Valnotec.SolreLioToRevit.Domain.LevelAssignmentMode.SingleLevel;

        /// <summary>
        /// How far a marker elevation may lie from a level's, in millimetres.
        /// </summary>
        public int LevelElevationToleranceMm { get; set; } = 300;

        /// <summary>
        /// Every correction the last read made to the document; not written to the file.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<SettingCorrection> Corrections { get; set; } = Array.Empty<SettingCorrection>();
    }

    /// <summary>
    /// The import settings, persisted as a small JSON document (see <see cref="SettingsJson"/>).
    /// </summary>
    public sealed class RevitImportSettings : IImportSettings
    {
        /// <summary>
        /// Camel case means a key is stored as, for example, "maxShapesPerFamily"; the correction
        /// keys below use the same spelling.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        /// <summary>
        /// The file that holds the import settings.
        /// </summary>
        internal static string SettingsPath { get; set; } = ProductFolders.UserDataFile("import-settings.json");

        private readonly Document _document;

        private string? _curtainWallTypeName;
        private string? _importLevelName;
        private int _maxFacesForFloorProcessing;
        private int _maxShapesPerFamily;
        private bool _seperateLayer;
        /// <summary>
        /// The initialiser is overwritten by the constructor; it only matters if a constructor ever
        /// skips this field.
        /// </summary>
        private double _defaultSeparateLayerThickness = FallbackDefaultSeparateLayerThickness;
        private double _textureCacheLimitGb = 2.0;
        private LevelAssignmentMode _levelAssignmentMode;
        private int _levelElevationToleranceMm;
        private readonly IReadOnlyList<SettingCorrection> _corrections;
        private long _curtainWallTypeElementId;
        private long _importLevelElementId;

        public static RevitImportSettings Load(Document document)
        {
            return new RevitImportSettings(document, ReadSettingsJson());
        }

        /// <summary>
        /// The texture cache limit from the settings file, or the default when the file cannot be read.
        /// </summary>
        public static double ReadTextureCacheLimitGb()
        {
            // ReadSettingsJson already catches its own failures; this catch covers anything thrown
            // past it.
            try
            {
                return ReadSettingsJson().TextureCacheLimitGb;
            }
            catch (Exception)
            {
                // The default below is the answer when the file cannot be read.
                return 2.0;
            }
        }

        /// <summary>
        /// Keeps the texture cache limit within 0.5–500 GB. A value that is not a number falls back
        /// to the default.
        /// </summary>
        internal static double ClampTextureCacheLimitGb(double value)
        {
            // NaN passes through Math.Clamp unchanged, so it is caught first; infinities clamp to
            // 0.5 or 500.
            return double.IsNaN(value) ? 2.0 : Math.Clamp(value, 0.5, 500.0);
        }

        private RevitImportSettings(Document document, SettingsJson data)
        {
            _document = document;
            _curtainWallTypeName = data.CurtainWallTypeName;
            _importLevelName = data.ImportLevelName;
            _maxFacesForFloorProcessing = data.MaxFacesForFloorProcessing;
            _maxShapesPerFamily = data.MaxShapesPerFamily;
            _seperateLayer = data.seperateLayer;
            // A null mode becomes the enum's default value, which depends on the enum's
            // declaration order rather than on SingleLevel.
            _levelAssignmentMode = data.LevelAssignmentMode.GetValueOrDefault();
            _levelElevationToleranceMm = data.LevelElevationToleranceMm;
            _defaultSeparateLayerThickness = data.DefaultSeparateLayerThickness;
            _textureCacheLimitGb = data.TextureCacheLimitGb;
            _corrections = data.Corrections;
        }

        /// <summary>
        /// Every way the settings this session loaded had to be repaired before they deserialized,
        /// in the order the file lists them.
        /// </summary>
        public IReadOnlyList<SettingCorrection> Corrections => _corrections;

        /// <summary>
        /// One notice reading every repaired setting, one line each. Null when the stored settings
        /// loaded untouched.
        /// </summary>
        internal static string? CorrectionNotice(IReadOnlyList<SettingCorrection> corrections)
        {
            return corrections.Count == 0
                ? null
                : string.Join(
                    Environment.NewLine,
                    corrections.Select(static correction => correction.Kind switch
                    {
                        SettingCorrectionKind.OutOfRange => UiStrings.SettingOutOfRangeNotice(
                            correction.Key, correction.FileValue, correction.AppliedValue),
                        SettingCorrectionKind.UnknownValue => UiStrings.SettingUnknownValueNotice(
                            correction.Key, correction.AppliedValue),
                        _ => UiStrings.SettingsFileUnreadableNotice
                    }));
        }

        // The separate layer thickness bounds. A thickness cannot be zero, and a missing or
        // unusable setting falls back to 0.1.
        private const double MinDefaultSeparateLayerThickness = 0.000001;
        private const double FallbackDefaultSeparateLayerThickness = 0.1;

        /// <summary>
        /// The separate layer thickness to use for no (0) or negative values. Cannot be zero.
        /// </summary>
        private static double SetDefaultSeparateLayerThickness(double value)
        {
            // A NaN comparison is always false, so NaN needs its own check to reach the fallback;
            // 0 and negatives fall back to 0.1, not to the minimum.
            if (double.IsNaN(value) || value < MinDefaultSeparateLayerThickness)
            {
                return FallbackDefaultSeparateLayerThickness;
            }

            return value;
        }

        // The correction notices always read the same, whatever culture the machine runs.
        private static string InvariantText(int value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string InvariantText(double value)
        {
            // "R" prints a round-trippable value, so the notice shows 0.30000000000000004 rather
            // than 0.3.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The allowed range a notice prints.
        /// </summary>
        private static string RangeText(double min, double max)
        {
            // Prints, for example, "0.5-500"; integers print without decimals, as "1-5000".
            return string.Create(CultureInfo.InvariantCulture, $"{min}-{max}");
        }

        /// <summary>
        /// Pulls every setting the file could hold back into the ranges the application reads at:
        /// the same clamps the typed setters apply.
        /// </summary>
        /// <returns>
        /// One entry per setting changed; empty when the file was already in range.
        /// </returns>
        private static List<SettingCorrection> CorrectSettings(SettingsJson s)
        {
            List<SettingCorrection> corrections = new List<SettingCorrection>();

            // The key strings must match the camel-cased JSON names so the notice names the key
            // the user sees in the file.
            void CorrectInt(string key, int fileValue, int applied, string rule)
            {
                if (applied != fileValue)
                {
                    corrections.Add(new SettingCorrection(
                        SettingCorrectionKind.OutOfRange, key, InvariantText(fileValue), InvariantText(applied),
                        rule));
                }
            }

            void CorrectDouble(string key, double fileValue, double applied, string rule)
            {
                // Equals rather than == so NaN compares equal to NaN; the thickness and cache
                // clamps never return NaN, so NaN in the file is always reported.
                if (!applied.Equals(fileValue))
                {
                    corrections.Add(new SettingCorrection(
                        SettingCorrectionKind.OutOfRange, key, InvariantText(fileValue), InvariantText(applied),
                        rule));
                }
            }

            // Each setting is checked against its original file value before being overwritten, so
            // the order check, then assign, matters.
            int clampedFaces = Math.Clamp(s.MaxFacesForFloorProcessing, 1, 5000);
            CorrectInt("maxFacesForFloorProcessing", s.MaxFacesForFloorProcessing, clampedFaces, RangeText(1, 5000));
            s.MaxFacesForFloorProcessing = clampedFaces;

            int clampedShapes = Math.Clamp(s.MaxShapesPerFamily, 1, 5000);
            CorrectInt("maxShapesPerFamily", s.MaxShapesPerFamily, clampedShapes, RangeText(1, 5000));
            s.MaxShapesPerFamily = clampedShapes;

            double clampedCacheLimit = ClampTextureCacheLimitGb(s.TextureCacheLimitGb);
            CorrectDouble("textureCacheLimitGb", s.TextureCacheLimitGb, clampedCacheLimit, RangeText(0.5, 500));
            s.TextureCacheLimitGb = clampedCacheLimit;

            // The reported range 0-1000 is only text; the actual bounds are whatever
            // ClampToleranceMm applies.
            int clampedTolerance = LevelAssignment.ClampToleranceMm(s.LevelElevationToleranceMm);
            CorrectInt(
                "levelElevationToleranceMm", s.LevelElevationToleranceMm, clampedTolerance, RangeText(0, 1000));
            s.LevelElevationToleranceMm = clampedTolerance;

            double clampedThickness = SetDefaultSeparateLayerThickness(s.DefaultSeparateLayerThickness);
            CorrectDouble(
                "defaultSeparateLayerThickness", s.DefaultSeparateLayerThickness, clampedThickness,
                "at least 0.000001");
            s.DefaultSeparateLayerThickness = clampedThickness;

            // An unknown or unreadable mode falls back to SingleLevel.
            if (s.LevelAssignmentMode is not { } mode || !Enum.IsDefined(mode))
            {
                s.LevelAssignmentMode = global::Brimeto.Valnotec.SolreLioToRevit.Domain.LevelAssignmentMode.SingleLevel;
                // The file value is reported empty, since the unreadable original is not kept.
                corrections.Add(new SettingCorrection(
                    SettingCorrectionKind.UnknownValue, "levelAssignmentMode", "", "SingleLevel",
                    "SingleLevel or ByElevation"));
            }

            return corrections;
        }

        // Default settings with one entry marking that the file could not be read at all.
        private static SettingsJson UnreadableSettings()
        {
            // Every other property keeps its initialiser default, so an unreadable file loads as
            // defaults plus one notice.
            return new SettingsJson
            {
                Corrections =
                [
                    new SettingCorrection(SettingCorrectionKind.FileUnreadable, string.Empty, string.Empty, string.Empty,
                        string.Empty)
                ]
            };
        }

        /// <summary>
        /// The settings from the external file, or a default instance when the file does not
        /// exist or cannot be read.
        /// </summary>
        internal static SettingsJson ReadSettingsJson()
        {
            try
            {
                string path = SettingsPath;
                // A missing file is not an error: defaults load with no corrections and so no
                // notice.
                if (!File.Exists(path))
                {
                    return new SettingsJson();
                }

                // Deserialize returns null for the JSON literal null, which falls through to the
                // unreadable result.
                SettingsJson? data = JsonSerializer.Deserialize<SettingsJson>(File.ReadAllText(path), s_jsonOptions);
                if (data != null)
                {
                    // Corrections mutate data in place, so the returned values are already in
                    // range.
                    data.Corrections = CorrectSettings(data);
                    return data;
                }

                Log.Warning("Could not load SolreLio import settings: the file holds no settings.");
            }
            catch (Exception ex)
            {
                Log.Warning($"Could not load SolreLio import settings: {ex.Message}");
            }

            // Reached both for a null document and for any read or parse failure.
            return UnreadableSettings();
        }

        /// <summary>
        /// Integer limits are clamped here, but cache limit and tolerance rely on
        /// WriteSettingsJson's correction pass.
        /// </summary>
        public void Save()
        {
            // A value set directly on this instance (the backing fields bypass
            // the setter clamp) is clamped once more before it is persisted.
            _maxFacesForFloorProcessing = Math.Clamp(_maxFacesForFloorProcessing, 1, 5000);
            _maxShapesPerFamily = Math.Clamp(_maxShapesPerFamily, 1, 5000);
            _defaultSeparateLayerThickness = SetDefaultSeparateLayerThickness(_defaultSeparateLayerThickness);
            WriteSettingsJson(new SettingsJson
            {
                CurtainWallTypeName = _curtainWallTypeName,
                ImportLevelName = _importLevelName,
                MaxFacesForFloorProcessing = _maxFacesForFloorProcessing,
                MaxShapesPerFamily = _maxShapesPerFamily,
                seperateLayer = _seperateLayer,
                DefaultSeparateLayerThickness = _defaultSeparateLayerThickness,
                TextureCacheLimitGb = _textureCacheLimitGb,
                LevelAssignmentMode = _levelAssignmentMode,
                LevelElevationToleranceMm = _levelElevationToleranceMm
            });
        }

        /// <summary>
        /// Writes the settings payload to the external file, creating its directory when
        /// needed. Out-of-range values are corrected first, so the file always holds values
        /// the application reads the same way.
        /// </summary>
        internal static void WriteSettingsJson(SettingsJson payload)
        {
            // Corrections modify the payload in place before serialising; they are only logged
            // here, not returned.
            List<SettingCorrection> corrections = CorrectSettings(payload);
            foreach (SettingCorrection correction in corrections)
            {
                Log.Warning(
                    $"[SETTINGS] corrected {correction.Key} before saving: allowed {correction.Rule}, " +
                    $"saved {correction.AppliedValue}");
            }

            string path = SettingsPath;
            string? folder = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the working directory.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(payload, s_jsonOptions));
        }

        public string? CurtainWallTypeName
        {
            get => _curtainWallTypeName;
            set => _curtainWallTypeName = value;
        }

        public string? ImportLevelName
        {
            get => _importLevelName;
            set => _importLevelName = value;
        }

        /// <summary>
        /// The maximum number of faces for floor processing.
        /// </summary>
        public int MaxFacesForFloorProcessing
        {
            get => _maxFacesForFloorProcessing;
            set => _maxFacesForFloorProcessing = value;
        }

        /// <summary>
        /// The maximum number of shapes per family.
        /// </summary>
        public int MaxShapesPerFamily
        {
            get => _maxShapesPerFamily;
            set => _maxShapesPerFamily = value;
        }

        public bool seperateLayer
        {
            get => _seperateLayer;
            set => _seperateLayer = value;
        }

        /// <summary>
        /// The default thickness of a separate layer.
        /// </summary>
        public double DefaultSeparateLayerThickness
        {
            get => _defaultSeparateLayerThickness;
            // Setting 0 or a negative stores 0.1, not the value given.
            set => _defaultSeparateLayerThickness = SetDefaultSeparateLayerThickness(value);
        }

        /// <summary>
        /// The texture cache limit, in gigabytes.
        /// </summary>
        public double TextureCacheLimitGb
        {
            get => _textureCacheLimitGb;
            // Setting NaN stores 2.0.
            set => _textureCacheLimitGb = ClampTextureCacheLimitGb(value);
        }

        /// <summary>
        /// The way an import chooses the levels its sections land on.
        /// </summary>
        public LevelAssignmentMode LevelAssignmentMode
        {
            get => _levelAssignmentMode;
            set => _levelAssignmentMode = value;
        }

        /// <summary>
        /// How far a marker elevation may lie from a level's, in millimetres.
        /// </summary>
        public int LevelElevationToleranceMm
        {
            get => _levelElevationToleranceMm;
            set => _levelElevationToleranceMm = value;
        }

        /// <summary>
        /// Id of the wall type chosen for imported elements.
        /// </summary>
        public long CurtainWallTypeElementId => _curtainWallTypeElementId;

        /// <summary>
        /// Id of the level chosen for imported elements.
        /// </summary>
        public long ImportLevelElementId => _importLevelElementId;

        /// <summary>
        /// Resolves the stored names against the current document. The curtain wall type is
        /// matched by name, else the first one is taken. Fails when no curtain wall types or
        /// levels exist, or no import level can be chosen.
        /// </summary>
        /// <param name="errorMessage">The import stop message when it fails.</param>
        public bool TryResolve(out string? errorMessage)
        {
            // The id fields below keep their last values when resolution fails part-way, so the
            // curtain wall id may be set while the level id is not.
            List<WallType> wallTypes = RevitUtils.GetCurtainWallTypes(_document);
            if (wallTypes.Count == 0)
            {
                errorMessage = UiStrings.ImportSettingsNoCurtainWallTypes;
                return false;
            }

            // An unmatched stored name falls back to the first type silently; no error is raised.
            WallType chosenWallType = null;
            if (!string.IsNullOrEmpty(_curtainWallTypeName))
            {
                chosenWallType = wallTypes.FirstOrDefault(t => t.Name == _curtainWallTypeName);
            }

            // Name matching is exact and case-sensitive, so a renamed type also falls back to the
            // first.
            chosenWallType ??= wallTypes[0];
            _curtainWallTypeElementId = chosenWallType.Id.Value;

            List<Level> levels = RevitUtils.GetProjectLevels(_document);
            if (levels.Count == 0)
            {
                errorMessage = UiStrings.ImportSettingsNoLevels;
                return false;
            }

            Level chosenLevel = RevitUtils.SelectImportLevel(levels, _importLevelName);
            if (chosenLevel == null)
            {
                errorMessage = UiStrings.ImportSettingsNoLevels;
                return false;
            }

            _importLevelElementId = chosenLevel.Id.Value;
            errorMessage = null;
            return true;
        }
    }

    /// <summary>
    /// Reads and writes <see cref="LevelAssignmentMode"/> as a JSON string ("ByElevation" or
    /// "SingleLevel"), while a stored enum number still reads. Any other value reads as null.
    /// </summary>
    internal sealed class LevelAssignmentModeJsonConverter : JsonConverter<LevelAssignmentMode?>
    {
        public override LevelAssignmentMode? Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                // Parsing ignores case, and the IsDefined check rejects numeric strings such as
                // "7" that TryParse would accept.
                case JsonTokenType.String when
                    Enum.TryParse(reader.GetString(), true, out LevelAssignmentMode parsed) &&
                    Enum.IsDefined(parsed):
                    return parsed;
                // A number that is not a member, or does not fit an int, reads as null.
                case JsonTokenType.Number when
                    reader.TryGetInt32(out int value) && Enum.IsDefined((LevelAssignmentMode)value):
                    return (LevelAssignmentMode)value;
                // Skipping the whole value leaves the reader past its end; without it,
                // deserialising would fail on the leftover tokens.
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }

            return null;
        }

        public override void Write(Utf8JsonWriter writer, LevelAssignmentMode? value, JsonSerializerOptions options)
        {
            // A null value writes an empty string, which reads back as null and is then corrected
            // to SingleLevel.
            writer.WriteStringValue(value.ToString());
        }
    }
}
