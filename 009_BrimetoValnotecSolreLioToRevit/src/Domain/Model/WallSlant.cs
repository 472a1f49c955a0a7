using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents a wall's slant (tilt) from vertical, along with its lean direction.
/// A plumb wall has AngleDegrees = 0 regardless of LeanDirection.
/// LeanDirection is the unit vector pointing in the lateral direction of the lean,
/// i.e., perpendicular to the wall face normal, in the direction the wall tilts toward.
/// </summary>
/// <param name="AngleDegrees">Tilt angle from vertical in degrees (0 = perfectly vertical)</param>
/// <param name="LeanDirection">Lateral unit vector in the plane of the wall face indicating the lean direction</param>
public record WallSlant(double AngleDegrees, Vector3 LeanDirection);
