using System;
using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Per-host decision record for a window or door. Collected during placement and written
/// into the event log: this record is what explains a failure afterwards.
///
/// <para>Owns its own formatting (<see cref="ToLogLine"/>): the log line must not need to know
/// which fields a given outcome uses, and renders lengths in millimetres, one decimal.</para>
/// </summary>
public sealed class OpeningAudit
{
    /// <summary>
    /// There are exactly 304.8 mm in one international foot. The Mm helper multiplies feet by this
    /// value, so 1 ft logs as 304.8 mm.
    /// </summary>
    private const double FeetToMm = UnitConversion.MillimetresPerFoot;

    /// <param name="kind"><c>WINDOW</c> or <c>DOOR</c>.</param>
    /// <param name="entityId">The TrBIM entity id of the window/door.</param>
    /// <param name="name">Its label.</param>
    public OpeningAudit(string kind, int entityId, string name)
    {
        Kind = kind;
        EntityId = entityId;
        Name = name;
    }

    /// <summary>Initial outcome; every code path must overwrite it.</summary>
    public string Outcome { get; set; } = "unknown";

    /// <summary>Which cut strategy was applied (none / profile-cut / bounding-box).</summary>
    public string Strategy { get; set; } = "none";

    /// <summary><c>WINDOW</c> or <c>DOOR</c>.</summary>
    public string Kind { get; }

    /// <summary>The TrBIM entity id of the window/door.</summary>
    public int EntityId { get; }

    /// <summary>Its label.</summary>
    public string Name { get; }

    /// <summary>Free-text remark appended to the log line.</summary>
    public string Note { get; set; }

    /// <summary>Axis-aligned extent of the opening, in feet.</summary>
    public (Vector3 Min, Vector3 Max)? Extent { get; set; }

    public IReadOnlyList<Vector3> ExtentCorners { get; set; }

    public IReadOnlyList<Vector3> OwnExtentCorners { get; set; }

    public double? BoundaryAreaFt2 { get; set; }

    public Vector3? BoundaryNormal { get; set; }

    public bool? NativePlacementIsIdentity { get; set; }

    public long? HostWallId { get; set; }

    /// <summary>Vertical range of the host wall, in feet.</summary>
    public (double Bottom, double Top)? HostWallZ { get; set; }

    /// <summary>Vertical range of the applied cut, in feet.</summary>
    public (double Bottom, double Top)? CutZ { get; set; }

    public NearestWall Nearest { get; set; }

    public double? SnapFt { get; set; }

    public double? CentreErrorFt { get; set; }

    public double? SizeErrorFt { get; set; }

    public long? RevitId { get; set; }

    public string Frame { get; set; }

    public WindowSill Sill { get; set; }

    public double? SillShiftFt { get; set; }

    public double? SillExpectedFt { get; set; }

    public double? SillRevitFt { get; set; }

    /// <summary>The centre error when known, otherwise the snap distance.</summary>
    public double? PlacementErrorFt => CentreErrorFt ?? SnapFt;

    /// <summary>Vertical overlap of the cut with the host wall; negative when they are apart.</summary>
    public double? CutOverlapZFt =>
        CutZ is { } cut && HostWallZ is { } host
            ? Math.Min(cut.Top, host.Top) - Math.Max(cut.Bottom, host.Bottom)
            : null;

    /// <summary>Renders this record as one log line. Only the fields that are set are written,
    /// and line breaks in text fields are flattened so the record stays on a single line.</summary>
    public string ToLogLine()
    {
        // Numbers use the invariant culture, so the decimal separator is always '.'. A ','
        // separator would clash with the ',' between coordinates.
        var sb = new System.Text.StringBuilder("[HOST] ")
            .Append(Kind).Append(" id=").Append(EntityId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Name is wrapped in single quotes and Note in double quotes. A quote inside the text is
        // not escaped.
        sb.Append(" name='").Append(SingleLine(Name)).Append('\'');
        // Outcome and Strategy are always written, even when they still hold the defaults
        // "unknown" and "none".
        sb.Append(" outcome=").Append(Outcome);
        sb.Append(" strategy=").Append(Strategy);
        if (HostWallId is { } h)
            sb.Append(" host=").Append(h.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (HostWallZ is { } hz)
            sb.Append(" hostZ=[").Append(F(hz.Bottom)).Append(',').Append(F(hz.Top)).Append(']');
        if (CutZ is { } cz)
            sb.Append(" cutZ=[").Append(F(cz.Bottom)).Append(',').Append(F(cz.Top)).Append(']');
        // This is set only when both CutZ and HostWallZ are set. It is the length their vertical
        // ranges share. Example: a cut from 3.0 to 7.0 ft in a wall from 0.0 to 5.0 ft gives
        // min(7,5) - max(3,0) = 2.0; a cut from 6 to 8 ft gives -1.0.
        if (CutOverlapZFt is { } overlapZ)
            sb.Append(" cutOverlapZ=").Append(F(overlapZ));
        if (Extent is { } e)
            sb.Append(" extent=(").Append(F(e.Min.X)).Append(',').Append(F(e.Min.Y)).Append(',').Append(F(e.Min.Z))
              .Append(")-(").Append(F(e.Max.X)).Append(',').Append(F(e.Max.Y)).Append(',').Append(F(e.Max.Z)).Append(')');
        // F writes raw values with three decimals, so the area stays in square feet. Only the Mm
        // fields are converted to millimetres.
        if (BoundaryAreaFt2 is { } area)
            sb.Append(" faceArea=").Append(F(area));
        if (BoundaryNormal is { } normal)
            sb.Append(" faceNormal=(").Append(F(normal.X)).Append(',').Append(F(normal.Y)).Append(',').Append(F(normal.Z)).Append(')');
        if (NativePlacementIsIdentity is { } identity)
            sb.Append(" nativePlacement=").Append(identity ? "identity" : "non-identity");
        if (Nearest is { } nearest)
        {
            var diag = nearest.Diagnosis;
            sb.Append(" nearestWall=").Append(nearest.Wall.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" reason=").Append(diag.Reason?.ToString() ?? "none")
              .Append(" gapMm=lat:").Append(Mm(diag.LateralGap))
              .Append(",span:").Append(Mm(diag.SpanGap))
              .Append(",vert:").Append(Mm(diag.VerticalGap));
        }
        if (SnapFt is { } snap)
            sb.Append(" snapMm=").Append(Mm(snap));
        if (CentreErrorFt is { } cErr)
            sb.Append(" centreErrMm=").Append(Mm(cErr));
        if (SizeErrorFt is { } sErr)
            sb.Append(" sizeErrMm=").Append(Mm(sErr));
        if (!string.IsNullOrEmpty(Frame))
            sb.Append(" frame=").Append(SingleLine(Frame));
        if (RevitId is { } rid)
            sb.Append(" revitId=").Append(rid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (Sill is { } sill)
        {
            // Any source other than Property is logged as "geometry".
            sb.Append(" sillFrom=").Append(sill.Source == SillHeightSource.Property ? "property" : "geometry");
            sb.Append(" sillMm=").Append(Mm(sill.Feet));
            // A shift is written only when its size exceeds 1e-9 ft, so a zero or rounding-level
            // shift adds no field to the line.
            if (SillShiftFt is { } shift && Math.Abs(shift) > 1e-9)
                sb.Append(" sillShiftMm=").Append(Mm(shift));
            if (SillRevitFt is { } sillRevit)
                sb.Append(" sillRevitMm=").Append(Mm(sillRevit));
        }
        if (!string.IsNullOrEmpty(Note))
            sb.Append(" note=\"").Append(SingleLine(Note)).Append('"');
        return sb.ToString();
    }

    private static string F(double value) =>
        value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Infinity is written as "inf" rather than scaled, so an unreachable or unmeasured gap reads
    /// plainly. NaN is not caught and is scaled like any other value. Example: 0.5 ft gives 152.4
    /// mm, written "152.4".
    /// </summary>
    private static string Mm(double feet) =>
        double.IsInfinity(feet)
            ? "inf"
            : (feet * FeetToMm).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws on null. Name always reaches this call, while Frame and Note are checked for null or
    /// empty first.
    /// </summary>
    private static string SingleLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');
}
