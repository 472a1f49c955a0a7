using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>
/// Seats a wall's straight location line on its compound structure's
/// structural core.
/// </summary>
internal static class WallCoreAlignment
{
    private const double OffsetToleranceFeet = 1e-9;

    /// <summary>
    /// Sets the new wall's Core Centerline flag and shifts (never rotates) a
    /// straight line onto that core axis.
    /// </summary>
    /// <remarks>
    /// Only a bound straight location line is shifted.
    /// </remarks>
    public static void Apply(Wall wall)
    {
        try
        {
            // Computed first because a wall without a usable core is left with its location line
            // setting unchanged.
            var offset = CoreOffsetTowardExterior(wall);
            if (offset is null)
            {
                // No core layer, or the wall is all core.
                return;
            }

            var locationLineParameter = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            // Value 1 selects Core Centerline for the location line parameter.
            const int CoreCentreLocationLine = 1;
            // A failed Set only logs; the line is still shifted afterwards.
            if (locationLineParameter is not null
                && !locationLineParameter.IsReadOnly
                && locationLineParameter.AsInteger() != CoreCentreLocationLine
                && !locationLineParameter.Set(CoreCentreLocationLine))
            {
                Domain.Log.Warning($"[WALL] Core Centerline was not set on wall {wall.Id.Value}; it keeps Wall Centerline.");
            }

            if (wall.Location is not LocationCurve locationCurve)
            {
                return;
            }

            if (locationCurve.Curve is Line line && locationCurve.Curve.IsBound)
            {
                var shift = HorizontalShift(wall, line, offset.Value);
                // A zero shift leaves the curve untouched instead of replacing it with an equal
                // line.
                if (shift.GetLength() > 0)
                {
                    locationCurve.Curve = Line.CreateBound(line.GetEndPoint(0) + shift, line.GetEndPoint(1) + shift);
                }
            }
        }
        catch (Exception ex)
        {
            Domain.Log.Warning($"[WALL] Core alignment failed on wall {SafeId(wall)}: {ex.Message}");
        }
    }

    /// <summary>
    /// The horizontal translation <see cref="Apply"/> applies to this wall's
    /// location line, exposed for verification.
    /// </summary>
    internal static Autodesk.Revit.DB.XYZ HorizontalShift(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Line line)
    {
        try
        {
            var offset = CoreOffsetTowardExterior(wall);
            return offset is null ? XYZ.Zero : HorizontalShift(wall, line, offset.Value);
        }
        catch (Exception)
        {
            return XYZ.Zero;
        }
    }

    /// <summary>
    /// Offsets within the tolerance and vertical or degenerate lines with no in-plan direction give
    /// no shift.
    /// </summary>
    private static XYZ HorizontalShift(Wall wall, Line line, double offset)
    {
        if (Math.Abs(offset) <= OffsetToleranceFeet)
        {
            return XYZ.Zero;
        }

        // The in-plan normal of the location line.
        var wallDirection = line.GetEndPoint(1) - line.GetEndPoint(0);
        // Z cross the plan direction points to the direction's left; its length is zero when the
        // line is vertical.
        var normal = XYZ.BasisZ.CrossProduct(new XYZ(wallDirection.X, wallDirection.Y, 0.0));
        if (normal.GetLength() <= OffsetToleranceFeet)
        {
            return XYZ.Zero;
        }

        // A slanted wall's offset is divided by the cosine of its slant to give
        // the horizontal shift.
        return normal.Normalize() * (offset / SlantCosine(wall));
    }

    /// <summary>
    /// Cosine of the wall's slant angle; 1 for a wall that is not slanted.
    /// </summary>
    private static double SlantCosine(Wall wall)
    {
        if (!WallLocationCurve.IsSlanted(wall))
        {
            return 1.0;
        }

        var slant = wall.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL);
        // The parameter holds radians; a cosine at or below the tolerance falls back to 1, so the
        // division cannot blow up.
        double angle = slant is not null && slant.HasValue ? Math.Cos(slant.AsDouble()) : 1.0;
        return angle > OffsetToleranceFeet ? angle : 1.0;
    }

    /// <summary>
    /// Half the difference between the layer widths on either side of the
    /// structural core. Null for a wall without a compound structure or core,
    /// or one whose layers are all core.
    /// </summary>
    private static double? CoreOffsetTowardExterior(Wall wall)
    {
        using var compoundStructure = wall.WallType?.GetCompoundStructure();
        if (compoundStructure is null)
        {
            return null;
        }

        // A negative index means no core layer; a core spanning index 0 to the last layer means
        // all core.
        int firstCore = compoundStructure.GetFirstCoreLayerIndex();
        int lastCore = compoundStructure.GetLastCoreLayerIndex();
        if (firstCore < 0 || lastCore < 0 || firstCore == 0 && lastCore >= compoundStructure.LayerCount - 1)
        {
            return null;
        }

        double interior = 0, exterior = 0;
        for (int index = 0; index < firstCore; index++)
        {
            interior += compoundStructure.GetLayerWidth(index);
        }

        for (int index = lastCore + 1; index < compoundStructure.LayerCount; index++)
        {
            exterior += compoundStructure.GetLayerWidth(index);
        }

        // Interior 4 in and exterior 2 in give +1 in; a positive offset means more width on the
        // interior side.
        return (interior - exterior) / 2.0;
    }

    private static string SafeId(Autodesk.Revit.DB.Wall wall)
    {
        try
        {
            return wall.Id.Value.ToString();
        }
        catch (Exception)
        {
            return "unknown";
        }
    }
}
