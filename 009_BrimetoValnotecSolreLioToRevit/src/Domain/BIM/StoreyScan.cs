using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Reads the import's storeys — their names and where they stand — from the decoded model.
/// </summary>
/// <remarks>
/// A storey's written elevation is used when it is present, non-zero and finite; otherwise the
/// height of its placement is used.
/// </remarks>
public static class StoreyScan
{
    private const string StoreyClassName = "IFCBUILDINGSTOREY";

    private const string StoreyPropertySet = "IfcBuildingStorey";

    private const string ElevationProperty = "Elevation";

    /// <summary>
    /// Used to turn the written elevation, read in millimetres, into feet.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>
    /// Every storey under the roots, with its written elevation in feet, or the placement's where the storey has none.
    /// </summary>
    public static IReadOnlyList<StoreyHeight> Find(IEnumerable<IElement> roots)
    {
        List<StoreyHeight> storeys = [];

        foreach (IElement root in roots)
        {
            // Storeys are collected depth-first in tree order; nothing is sorted or deduplicated,
            // so a storey reachable under two roots is listed twice.
            Collect(root, storeys);
        }

        return storeys;
    }

    private static void Collect(IElement element, List<StoreyHeight> storeys)
    {
        // The class name is matched without regard to case.
        if (string.Equals(element.IfcClassName, StoreyClassName, StringComparison.OrdinalIgnoreCase))
        {
            storeys.Add(HeightOf(element));
        }

        foreach (IElement child in element.Children)
        {
            Collect(child, storeys);
        }
    }

    private static StoreyHeight HeightOf(IElement storey)
    {
        // A storey with no name gets an empty label rather than null.
        string name = storey.Name ?? string.Empty;

        // A written elevation of exactly zero falls through to the placement, so a storey truly at
        // zero takes its placement height instead; NaN and infinities also fall through.
        if (WrittenElevationMillimetres(storey) is { } written
             && written != 0
             && double.IsFinite(written))
        {
            return new StoreyHeight(name, written / MillimetresPerFoot, FromWrittenElevation: true);
        }

        // The placement Z is used as it is, with no unit conversion.
        return new StoreyHeight(name, storey.GlobalPlacement.Origin.Z, FromWrittenElevation: false);
    }

    private static double? WrittenElevationMillimetres(IElement storey)
    {
        // Without the property set there is no written elevation, and the caller falls back to the
        // placement.
        if (!storey.Properties.TryGetValue(StoreyPropertySet, out Brimeto.Technology.SolreLio.Tools.AttributeStorage.IPropertySet? properties))
        {
            return null;
        }

        foreach (Brimeto.Technology.SolreLio.Tools.AttributeStorage.Property property in properties.Properties)
        {
            // Only a length measure named Elevation counts, matched without regard to case; the
            // first match wins.
            if (property is Brimeto.Technology.SolreLio.Tools.AttributeStorage.PropertyLengthMeasure lengthMeasure
                && string.Equals(property.Name, ElevationProperty, StringComparison.OrdinalIgnoreCase))
            {
                return lengthMeasure.LengthAsMillimeters;
            }
        }

        return null;
    }
}
