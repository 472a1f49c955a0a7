using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Curtain wall geometry.
/// </summary>
/// <param name="LocalPlacement">The local placement.</param>
/// <param name="GeometryType">
/// Geometry type: None, BRep, Faceting, Brick, SweptSolidRectangular,
/// SweptSolidCylindrical, SweptSolidPolygonal, SweptSolidI, SweptSolidU.
/// </param>
/// <param name="Material">The curtain wall material.</param>
/// <param name="Layer">The layer name for organization.</param>
/// <param name="BoundingBox">The bounding box in local coordinates.</param>
/// <param name="ScaleFactor">Scaling factor for swept solids.</param>
/// <param name="CurtainWallSegments">List of curtain wall segments (curves).</param>
/// <param name="MullionPosts">Optional list of mullion posts.</param>
/// <param name="Transoms">Optional list of transoms.</param>
/// <param name="Frame">Optional frame geometry.</param>
/// <param name="EmptyCells">Optional list of empty cells.</param>
/// <param name="GlassCells">Optional list of glass panel cells.</param>
public record CurtainWallGeometry(
	AffineTransform3 LocalPlacement,
	GeometryType GeometryType,
	Material? Material,
	string Layer,
	AxisAlignedBox3 BoundingBox,
	double ScaleFactor,
	List<CurtainWallSegment> CurtainWallSegments,
	List<CurtainWallMullionPost>? MullionPosts = null,
	List<CurtainWallTransom>? Transoms = null,
	CurtainWallFrame? Frame = null,
	List<CurtainWallEmptyCell>? EmptyCells = null,
	List<CurtainWallGlassCell>? GlassCells = null) : IGeometry;
