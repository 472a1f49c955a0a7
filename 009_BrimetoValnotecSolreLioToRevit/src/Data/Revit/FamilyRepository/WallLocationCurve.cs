using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>
/// What one wall was built as.
/// </summary>
/// <remarks>
/// <see cref="Curve"/> is the curve the wall was created on: the requested one
/// when the wall took it, otherwise the straight chord of the fallback.
/// </remarks>
internal readonly record struct CreatedWall(Autodesk.Revit.DB.Wall Wall, Autodesk.Revit.DB.Curve Curve);

/// <summary>
/// Builds a model wall's location curve, arc-aware, with a straight chord as
/// the fallback.
/// </summary>
internal static class WallLocationCurve
{
    // Appended to the arc failure warning when the straight chord is used instead.
    private const string StraightChordFallback = "falling back to a straight chord";

    // Largest difference, in degrees, between a wall's slant and the wanted one.
    private const double SlantToleranceDegrees = 0.05;

    /// <summary>
    /// Builds the wall's location curve. Null means the caller skips the wall;
    /// every reason to do so is reported here.
    /// </summary>
    /// <remarks>
    /// An unusable arc falls back to the straight chord. A location line shorter
    /// than the document's ShortCurveTolerance is skipped outright.
    /// </remarks>
    public static Autodesk.Revit.DB.Curve? TryBuild(
        Autodesk.Revit.DB.Document document,
        Autodesk.Revit.DB.XYZ start,
        Autodesk.Revit.DB.XYZ end,
        Autodesk.Revit.DB.XYZ? arcMid,
        string subject,
        string wallName,
        bool skipInconsistentLine,
        Action<double>? onTooShort = null)
    {
        // Checked first so a too-short line is neither made into an arc nor handed to
        // Line.CreateBound.
        double shortTolerance = document.Application.ShortCurveTolerance;
        if (start.DistanceTo(end) < shortTolerance)
        {
            Domain.Log.Warning($"Skipping {subject} \"{wallName}\": location line shorter than ShortCurveTolerance ({shortTolerance}).");
            onTooShort?.Invoke(shortTolerance);
            return null;
        }

        // A failed arc is logged in TryCreateArc and falls through to the straight chord.
        if (arcMid is not null
            && TryCreateArc(start, end, arcMid, subject, wallName, StraightChordFallback) is Autodesk.Revit.DB.Arc arc)
        {
            return arc;
        }

        // Without the flag a failing Line.CreateBound throws to the caller instead of skipping the
        // wall.
        if (!skipInconsistentLine)
        {
            return CreateLine(start, end);
        }

        try
        {
            return CreateLine(start, end);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException ex)
        {
            Domain.Log.Warning($"Skipping {subject} \"{wallName}\": {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds the wall on the requested curve, falling back for an arc
    /// Wall.Create will not accept.
    /// </summary>
    /// <remarks>
    /// An arc Wall.Create rejects is retried on the straight chord between the
    /// end points.
    /// </remarks>
    public static CreatedWall CreateWall(
        Autodesk.Revit.DB.Document document,
        Autodesk.Revit.DB.Curve curve,
        Autodesk.Revit.DB.XYZ start,
        Autodesk.Revit.DB.XYZ end,
        Autodesk.Revit.DB.ElementId wallTypeId,
        Autodesk.Revit.DB.ElementId levelId,
        double height,
        double baseOffset,
        string wallName)
    {
        try
        {
            return new CreatedWall(CreateWallOnCurve(document, curve, wallTypeId, levelId, height, baseOffset), curve);
        }
        catch (Exception ex) when (curve is Autodesk.Revit.DB.Arc)
        {
            Domain.Log.Warning($"Wall.Create failed with an arc location curve for \"{wallName}\" ({ex.Message}); retrying with the chord.");

            // CreatedWall records the chord so callers know the wall did not take the arc.
            var chord = CreateLine(start, end);
            return new CreatedWall(CreateWallOnCurve(document, chord, wallTypeId, levelId, height, baseOffset), chord);
        }
    }

    public static Autodesk.Revit.DB.Wall CreateWallOnCurve(
        Autodesk.Revit.DB.Document document,
        Autodesk.Revit.DB.Curve curve,
        Autodesk.Revit.DB.ElementId wallTypeId,
        Autodesk.Revit.DB.ElementId levelId,
        double height,
        double baseOffset)
    {
        // The two false arguments are Wall.Create's flip and structural flags.
        return Autodesk.Revit.DB.Wall.Create(document, curve, wallTypeId, levelId, height, baseOffset, false, false);
    }

    /// <summary>
    /// Gives a wall a single slanted cross section at the given angle.
    /// </summary>
    public static bool TrySlant(Autodesk.Revit.DB.Wall wall, double signedAngleDegrees, out string reason)
    {
        try
        {
            if (!wall.IsWallCrossSectionValid(WallCrossSection.SingleSlanted))
            {
                reason = "the wall does not accept a single slanted cross section";
                return false;
            }

            // The cross section is set before the angle is written, so a later failure can leave
            // the wall slanted at its existing angle.
            wall.CrossSection = WallCrossSection.SingleSlanted;

            var slant = wall.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL);
            if (slant is null || slant.IsReadOnly)
            {
                reason = "the slant angle parameter is missing or read-only";
                return false;
            }

            // The parameter takes radians; 5 degrees is written as about 0.0873.
            if (!slant.Set(signedAngleDegrees * Math.PI / 180.0))
            {
                reason = "the slant angle parameter refused the value";
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Whether a wall already has a single slanted cross section at the given
    /// angle, within <see cref="SlantToleranceDegrees"/>.
    /// </summary>
    public static bool HasSlant(Autodesk.Revit.DB.Wall wall, double signedAngleDegrees, out string reason)
    {
        try
        {
            // Checked first so reading a deleted wall's properties reports a reason instead of the
            // exception message.
            if (!wall.IsValidObject)
            {
                reason = "the wall no longer exists";
                return false;
            }

            if (wall.CrossSection != WallCrossSection.SingleSlanted)
            {
                reason = $"the cross section is {wall.CrossSection}";
                return false;
            }

            var slant = wall.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL);
            if (slant is null || !slant.HasValue)
            {
                reason = "the slant angle parameter has no value";
                return false;
            }

            // The stored angle is radians; the comparison is in degrees against
            // SlantToleranceDegrees.
            double degrees = slant.AsDouble() * 180.0 / Math.PI;
            if (Math.Abs(degrees - signedAngleDegrees) > SlantToleranceDegrees)
            {
                reason = FormattableString.Invariant($"the angle is {degrees:F2} deg, not {signedAngleDegrees:F2}");
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Whether a wall is in its single slanted cross section.
    /// </summary>
    public static bool IsSlanted(Autodesk.Revit.DB.Wall wall) => wall.CrossSection == WallCrossSection.SingleSlanted;

    /// <summary>
    /// Describes the curve's kind and length and, for an arc, its radius and
    /// sweep.
    /// </summary>
    public static string Describe(Autodesk.Revit.DB.Curve curve)
    {
        string description = FormattableString.Invariant(
            $"kind={(curve is Autodesk.Revit.DB.Arc ? "Arc" : "Line")} length={curve.Length:F3}ft");

        return description + (curve is Autodesk.Revit.DB.Arc described
            ? FormattableString.Invariant($" radius={described.Radius:F3}ft sweep={SweepDegrees(described):F1}deg")
            : string.Empty);
    }

    /// <summary>The wall's arc location curve, when it has one.</summary>
    public static bool TryReadArc(Autodesk.Revit.DB.Wall wall, out double radius, out double sweepDegrees)
    {
        if (ReadArc(wall) is { } arc)
        {
            radius = arc.Radius;
            sweepDegrees = SweepDegrees(arc);
            return true;
        }

        radius = 0;
        sweepDegrees = 0;
        return false;
    }

    /// <summary>
    /// The wall's location curve as a bound arc, or null for a straight wall
    /// and one no longer valid.
    /// </summary>
    public static Autodesk.Revit.DB.Arc ReadArc(Autodesk.Revit.DB.Wall wall)
    {
        return wall.IsValidObject
            && wall.Location is Autodesk.Revit.DB.LocationCurve location
            && location.Curve is Autodesk.Revit.DB.Arc arc
            && arc.IsBound
                ? arc
                : null;
    }

    /// <summary>
    /// Null when the three points are collinear or otherwise unusable, so the
    /// caller keeps the straight chord.
    /// </summary>
    public static Autodesk.Revit.DB.Arc TryCreateArc(
        Autodesk.Revit.DB.XYZ start,
        Autodesk.Revit.DB.XYZ end,
        Autodesk.Revit.DB.XYZ arcMid,
        string subject,
        string wallName,
        string fallback)
    {
        string reason;
        try
        {
            // Arc.Create passes through start and end with arcMid on the arc; collinear points
            // throw and are reported below.
            var created = Autodesk.Revit.DB.Arc.Create(start, end, arcMid);
            if (created is not null)
            {
                return created;
            }

            reason = "Arc.Create returned no arc";
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        Domain.Log.Warning($"Arc.Create failed for {subject} \"{wallName}\" ({reason}); {fallback}.");
        return null;
    }

    private static Autodesk.Revit.DB.Line CreateLine(Autodesk.Revit.DB.XYZ start, Autodesk.Revit.DB.XYZ end)
    {
        return Autodesk.Revit.DB.Line.CreateBound(start, end)
            ?? throw new InvalidOperationException("Line.CreateBound returned no line.");
    }

    /// <summary>
    /// Sweep of the arc's parameter range, in degrees.
    /// </summary>
    private static double SweepDegrees(Autodesk.Revit.DB.Arc arc)
    {
        // Parameters of a bound arc are angles in radians, so a half circle gives 180.
        return (arc.GetEndParameter(1) - arc.GetEndParameter(0)) * 180.0 / Math.PI;
    }
}
