/*
 * Extension helpers on Tekla geometry types that measure arcs, convert vectors and vertex lists
 * between 2D and 3D, and name segment endpoints. Going from 2D to 3D places points at z = 0 unless
 * a z is passed, and going from 3D to 2D drops z.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  public static class DomainExtensions
  {
    /// <summary>
    /// Arc length is π·r·degrees/180, which equals r times the angle in radians; for example, r = 2
    /// and 90° give π.
    /// </summary>
    public static double GetLength(this Tekla.Common.Geometry.Arc3 arc) => System.Math.PI *
    arc.Circle.Radius *
    arc.DeltaAngle.Degrees / 180.0;
    public static double GetRadius(this Tekla.Common.Geometry.Arc3 arc) => arc.Circle.Radius;
    public static double GetStartAngle(this Tekla.Common.Geometry.Arc3 arc) => arc.StartAngle.Radians;
    /// <summary>
    /// The end angle is the start plus the delta, both in radians; for example, a start of 0.5 and
    /// a delta of 1.0 give 1.5.
    /// </summary>
    public static double GetEndAngle(this Tekla.Common.Geometry.Arc3 arc) => arc.StartAngle.Radians +
    arc.DeltaAngle.Radians;

    public static Tekla.Common.Geometry.Vector3 As3D(this Tekla.Common.Geometry.Vector2 vector)
    {
      return new Tekla.Common.Geometry.Vector3(vector.X, vector.Y, 0);
    }

    public static Tekla.Common.Geometry.Vector3 As3D(this Tekla.Common.Geometry.Vector2 vector, double z)
    {
      return new Tekla.Common.Geometry.Vector3(vector.X, vector.Y, z);
    }

    public static Tekla.Common.Geometry.Vector2 As2D(this Tekla.Common.Geometry.Vector3 vector)
    {
      return new Tekla.Common.Geometry.Vector2(vector.X, vector.Y);
    }

    /// <summary>
    /// Each vertex is converted into a new list that keeps the input order.
    /// </summary>
    public static List<Tekla.Common.Geometry.Vector2> As2D(this List<Tekla.Common.Geometry.Vector3> vertices)
    {
      return vertices.Select(v => As2D(v)).ToList();
    }

    public static List<Tekla.Common.Geometry.Vector3> As3D(this List<Tekla.Common.Geometry.Vector2> vertices)
    {
      return vertices.Select(v => As3D(v)).ToList();
    }

    
/// <summary>
/// Start maps to the segment's NegativeEnd, and End maps to its PositiveEnd.
/// </summary>
public static Tekla.Common.Geometry.Vector3 Start(this Tekla.Common.Geometry.Segment3 segment) => segment.NegativeEnd;
   
    public static Tekla.Common.Geometry.Vector3 End(this Tekla.Common.Geometry.Segment3 segment) => segment.PositiveEnd;
  }
}
