using System.Collections.Generic;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Converts SolreLio lengths in metres into Revit internal feet; 1 m is about 3.281 ft. Each
/// overload scales lengths only.
/// </summary>
public interface ISolreLioUnitsConverter
{
  double MetersToRevitFeet { get; }

  Vector3 ToRevitLength(Vector3 v);

  AxisAlignedBox3 ToRevitLength(AxisAlignedBox3 box);

  AffineTransform3 ToRevitLength(AffineTransform3 placement);

  List<Segment3> SegmentsToRevitLength(IEnumerable<Segment3> segments);

  List<Arc3> ArcsToRevitLength(IEnumerable<Arc3> arcs);

  List<SweptDiskSolid> SweptDiskSolidsToRevitLength(IEnumerable<SweptDiskSolid> solids);
}
