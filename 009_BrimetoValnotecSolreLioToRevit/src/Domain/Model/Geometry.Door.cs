using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Door geometry.
/// </summary>
/// <param name="LocalPlacement">The local placement.</param>
/// <param name="GeometryType">
/// Geometry type: None, BRep, Faceting, Brick, SweptSolidRectangular,
/// SweptSolidCylindrical, SweptSolidPolygonal, SweptSolidI, SweptSolidU.
/// </param>
/// <param name="Layer">The layer name for organization.</param>
/// <param name="BoundingBox">The bounding box in local coordinates.</param>
/// <param name="ScaleFactor">Scaling factor for swept solids.</param>
/// <param name="Segment">The 3D segment representation of the door.</param>
/// <param name="Material">The material applied to the door geometry.</param>
public record DoorGeometry(
	AffineTransform3 LocalPlacement,
	GeometryType GeometryType,
	string Layer,
	AxisAlignedBox3 BoundingBox,
	double ScaleFactor,
	Segment Segment,
	Material? Material = null) : IGeometry;
