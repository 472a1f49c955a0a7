using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Carries the 'Map Revit Materials' notice modal's title and body text.
/// </summary>
internal readonly record struct MapMaterialsNotice(string Title, string Text);

/// <summary>
/// Pure factories for the 'Map Revit Materials' notice modals - testable
/// without showing a dialog.
/// </summary>
internal static class MapMaterialsNotices
{
    /// <summary>Builds the modal for a material with nothing to map, naming the alternatives.</summary>
    public static MapMaterialsNotice NothingToMap(
        string materialName,
        IReadOnlyList<string> mappableMaterials,
        int skippedMeshCount)
    {
        // Any skipped mesh wins over the alternatives list: the mesh notice is returned even when
        // mappable materials exist, so the material name and list are never shown then.
        if (skippedMeshCount > 0)
        {
            return new(UiStrings.MapMaterialsMeshNotMappableTitle, UiStrings.MapMaterialsMeshNotMappable);
        }

        // With an empty list the generic text is used, so no dangling separator or empty name list
        // reaches the user.
        var text = mappableMaterials.Count > 0
            ? UiStrings.MapMaterialsNotMappable(
                materialName,
                string.Join(UiStrings.CommonListSeparator, mappableMaterials))
            : UiStrings.MapMaterialsNothingMappable;
        return new(UiStrings.MapMaterialsNotMappableTitle, text);
    }

    /// <summary>
    /// Builds the success modal, optionally noting that edits also reach the
    /// source Revit families; when mesh instances were skipped, the
    /// mesh-skipped notice is returned instead.
    /// </summary>
    public static MapMaterialsNotice Applied(bool includesFamilyEdits, int skippedMeshCount)
    {
        // A non-null mesh notice replaces the success text entirely, so includesFamilyEdits is
        // ignored whenever meshes were skipped.
        return AppliedSkippingMeshes(skippedMeshCount) ?? new(
            UiStrings.MapMaterialsSuccessTitle,
            includesFamilyEdits
                ? UiStrings.MapMaterialsAppliedWithFamilies
                : UiStrings.MapMaterialsApplied);
    }

    /// <summary>Builds the mesh-skipped notice alone, or null when nothing was skipped.</summary>
    public static MapMaterialsNotice? AppliedSkippingMeshes(int skippedMeshCount)
    {
        // Zero or negative counts both mean nothing skipped; callers rely on null to fall back to
        // the success text.
        if (skippedMeshCount <= 0)
        {
            return null;
        }

        // Two newlines leave a blank line between the general explanation and the count, e.g. a
        // count of 3 follows the mesh text.
        var meshNote = UiStrings.MapMaterialsMeshNotMappable
                       + Environment.NewLine
                       + Environment.NewLine
                       + UiStrings.MapMaterialsMeshSkipped(skippedMeshCount);
        return new(UiStrings.MapMaterialsMeshNotMappableTitle, meshNote);
    }
}
