/*
 * Checks the settings round trip: values set on a RevitImportSettings loaded for a document are
 * written by Save and come back from the next Load. The level fields are set from
 * ImportLevelChoice.SettingsFor, which picks the mode and decides which level name to keep. A file
 * edited by hand with values outside ImportSettingLimits is clamped on Load. Each change is then
 * listed in Corrections, and CorrectionNotice turns that list into a notice, or null when it is
 * empty. The tests share the static SettingsPath, so they sit in the "Import" collection, which
 * xUnit does not run in parallel.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Xunit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

namespace Brimeto.Tests.Startup
{
    /// <summary>
    /// What the settings dialog writes on Save (its level choice and fields, ImportSettingsDialog.OkButton_Click)
    /// is what the next import loads; a file edited out of range is pulled back to the setting limits.
    /// The window needs WPF: the test starts where it hands the values over.
    /// </summary>
    [Collection("Import")]
    public class ImportSettingsTests
    {
        /// <summary>
        /// Points the static SettingsPath at a new file under the temp folder, named with a fresh
        /// Guid, so no test reads a file another test wrote. The returned document is what Load is
        /// called with.
        /// </summary>
        private static Document UseFreshSettingsFile()
        {
            RevitImportSettings.SettingsPath = Path.Combine(Path.GetTempPath(), $"import-settings-{Guid.NewGuid():N}.json");
            return new Document("settings");
        }

        [Fact]
        public void WhatTheDialogSavesLoadsBack()
        {
            var document = UseFreshSettingsFile();
            var settings = RevitImportSettings.Load(document);

            // Not by elevation, the picked "Level 2" replaces the saved name and the mode is
            // SingleLevel, as the assertions after the reload show.
            ImportLevelSettings level = ImportLevelChoice.SettingsFor(byElevation: false, "Level 2", settings.ImportLevelName);
            settings.ImportLevelName = level.ImportLevelName;
            settings.CurtainWallTypeName = "Storefront";
            settings.MaxFacesForFloorProcessing = 1200;
            settings.MaxShapesPerFamily = 40;
            settings.seperateLayer = false;
            // The assertion compares with the same expression, so the value must survive the file
            // unchanged to pass.
            settings.DefaultSeparateLayerThickness = 30 / 304.8;
            settings.TextureCacheLimitGb = 8;
            settings.LevelAssignmentMode = level.Mode;
            settings.Save();

            var loaded = RevitImportSettings.Load(document);
            Assert.Equal("Level 2", loaded.ImportLevelName);
            Assert.Equal(LevelAssignmentMode.SingleLevel, loaded.LevelAssignmentMode);
            Assert.Equal("Storefront", loaded.CurtainWallTypeName);
            Assert.Equal(1200, loaded.MaxFacesForFloorProcessing);
            Assert.Equal(40, loaded.MaxShapesPerFamily);
            Assert.False(loaded.seperateLayer);
            Assert.Equal(30 / 304.8, loaded.DefaultSeparateLayerThickness);
            Assert.Equal(8, loaded.TextureCacheLimitGb);
            // All values are in range, so nothing is corrected and CorrectionNotice gives null for
            // the empty list.
            Assert.Empty(loaded.Corrections);
            Assert.Null(RevitImportSettings.CorrectionNotice(loaded.Corrections));
            // The texture cache limit can also be read from the file without a document, and it
            // gives the saved 8.
            Assert.Equal(8, RevitImportSettings.ReadTextureCacheLimitGb());
        }

        [Fact]
        public void ByElevationKeepsTheSavedLevelName()
        {
            var document = UseFreshSettingsFile();
            var settings = RevitImportSettings.Load(document);
            settings.ImportLevelName = "Level 2";
            settings.Save();

            settings = RevitImportSettings.Load(document);
            // By elevation, the picked "Level 3" is dropped and the saved "Level 2" is kept.
            ImportLevelSettings level = ImportLevelChoice.SettingsFor(byElevation: true, "Level 3", settings.ImportLevelName);
            settings.ImportLevelName = level.ImportLevelName;
            settings.LevelAssignmentMode = level.Mode;
            settings.LevelElevationToleranceMm = 450;
            settings.Save();

            var loaded = RevitImportSettings.Load(document);
            Assert.Equal(LevelAssignmentMode.ByElevation, loaded.LevelAssignmentMode);
            Assert.Equal("Level 2", loaded.ImportLevelName);
            Assert.Equal(450, loaded.LevelElevationToleranceMm);
        }

        [Fact]
        public void AnOutOfRangeFileValueIsCorrectedToTheLimitAndNoticed()
        {
            var document = UseFreshSettingsFile();
            // Raw JSON with camelCase keys: 9000 is above the family limit and 0 is below the face
            // minimum.
            File.WriteAllText(RevitImportSettings.SettingsPath,
                "{ \"maxShapesPerFamily\": 9000, \"maxFacesForFloorProcessing\": 0, \"levelAssignmentMode\": \"SingleLevel\" }");

            var loaded = RevitImportSettings.Load(document);

            Assert.Equal(ImportSettingLimits.MaxShapesPerFamily, loaded.MaxShapesPerFamily);
            Assert.Equal(ImportSettingLimits.MinFacesForFloorProcessing, loaded.MaxFacesForFloorProcessing);
            // Corrections come in this order, not the order of the keys in the file. Each stores
            // the key, the file's text and the applied limit as text: 0 becomes "1" and 9000
            // becomes "5000".
            Assert.Collection(loaded.Corrections,
                c => Assert.Equal(("maxFacesForFloorProcessing", "0", "1"), (c.Key, c.FileValue, c.AppliedValue)),
                c => Assert.Equal(("maxShapesPerFamily", "9000", "5000"), (c.Key, c.FileValue, c.AppliedValue)));
            Assert.All(loaded.Corrections, c => Assert.Equal(SettingCorrectionKind.OutOfRange, c.Kind));
            Assert.NotNull(RevitImportSettings.CorrectionNotice(loaded.Corrections));
        }
    }
}
