/*
 * Holds the solids of one element's fine-detail geometry and answers, for a plan point, the lowest
 * and highest Z where a vertical line runs inside them. The constructor collects solids, recursing
 * into instances, and keeps every geometry element it obtained in _owners until Dispose.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>
/// The solids of a placed element, probed with vertical lines for the height
/// range they cover at a plan point.
/// </summary>
internal sealed class SolidSet : IDisposable
{
    private static readonly Autodesk.Revit.DB.SolidCurveIntersectionOptions InsideOnly
        = new() { ResultType = Autodesk.Revit.DB.SolidCurveIntersectionMode.CurveSegmentsInside };

    /// <summary>
    /// Extends the probe line past the bounding box top and bottom, so a solid reaching the box
    /// faces is still crossed.
    /// </summary>
    private const double Margin = 50;

    private readonly List<Autodesk.Revit.DB.GeometryElement> _owners;

    private readonly List<Autodesk.Revit.DB.Solid> _solids;

    private readonly double _from;

    private readonly double _to;

    public SolidSet(Autodesk.Revit.DB.Element element)
    {
        _owners = [];
        _solids = [];

        Box = element.get_BoundingBox(null);
        // With no bounding box the probe runs from -50 to 50.
        _from = (Box?.Min.Z ?? 0) - Margin;
        _to = (Box?.Max.Z ?? 0) + Margin;

        try
        {
            var geometry = element.get_Geometry(new Autodesk.Revit.DB.Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine });
            if (geometry is null)
            {
                return;
            }

            _owners.Add(geometry);
            Collect(geometry);
        }
        catch
        {
            // Releases geometry gathered before the failure, then rethrows.
            Dispose();
            throw;
        }
    }

    public Autodesk.Revit.DB.BoundingBoxXYZ Box { get; }

    /// <summary>
    /// Merges every inside segment of every solid into one span: solids covering 0 to 3 and 5 to 8
    /// give (0, 8), gap included. Null when the line misses all solids, since from then stays above
    /// to.
    /// </summary>
    public (double From, double To)? ZRangeAt(double x, double y)
    {
        double from = double.MaxValue;
        double to = double.MinValue;

        using var line = Autodesk.Revit.DB.Line.CreateBound(
            new Autodesk.Revit.DB.XYZ(x, y, _from),
            new Autodesk.Revit.DB.XYZ(x, y, _to));

        foreach (var solid in _solids)
        {
            using var intersection = solid.IntersectWithCurve(line, InsideOnly);
            if (intersection is null)
            {
                continue;
            }

            for (int i = 0; i < intersection.SegmentCount; i++)
            {
                using var curve = intersection.GetCurveSegment(i);
                double z0 = curve.GetEndPoint(0).Z;
                double z1 = curve.GetEndPoint(1).Z;
                from = Math.Min(from, Math.Min(z0, z1));
                to = Math.Max(to, Math.Max(z0, z1));
            }
        }

        return from <= to ? (from, to) : null;
    }

    private void Collect(Autodesk.Revit.DB.GeometryElement geometry)
    {
        foreach (var item in geometry)
        {
            if (item is Autodesk.Revit.DB.GeometryInstance instance)
            {
                // Not disposed here: the solids added to _solids come from this geometry, so it is
                // kept in _owners until Dispose.
                var instanceGeometry = instance.GetInstanceGeometry();
                _owners.Add(instanceGeometry);
                Collect(instanceGeometry);
            }
            else if (item is Autodesk.Revit.DB.Solid solid && solid.Volume > 1e-9)
            {
                _solids.Add(solid);
            }
        }
    }

    public void Dispose()
    {
        foreach (var owner in _owners)
        {
            owner.Dispose();
        }
    }
}
