#region Imports

using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

using Tekla.Common.Geometry;

using Face = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;

#endregion

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
  /// <summary>
  /// Revit family repository for creating and managing window families.
  /// Handles window solid creation, host wall lookup,
  /// and insertion point adjustment with reference plane creation.
  /// </summary>
  public class WindowRepository
  {
    #region Fields

    private readonly BrepRepository _brepRepository;
    private readonly WallHoleRegistry _wallHoleRegistry;
    private readonly DocumentWallLookup _documentWallLookup;

    /// <summary>
    /// Minimum rotation angle (radians) below which the family content
    /// is not rotated.
    /// </summary>
    private const double MinRotationRadians = 1e-9;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new WindowRepository instance.
    /// </summary>
    /// <param name="activeDocument">Active document for querying</param>
    /// <param name="uiApplication">UI Application (not used).</param>
    /// <param name="materialRepository">Material repository for material operations.</param>
    /// <param name="brepRepository">BREP repository for geometry operations.</param>
    /// <param name="wallHoleRegistry">Document-scoped registry for persistent wall opening IDs.</param>
    /// <param name="documentWallLookup">Index of walls in the document.</param>
    public WindowRepository(Document activeDocument, UIApplication uiApplication,
      MaterialRepository materialRepository, BrepRepository brepRepository, WallHoleRegistry wallHoleRegistry,
      DocumentWallLookup documentWallLookup)
    {
      _brepRepository = brepRepository;
      _wallHoleRegistry = wallHoleRegistry;
      _documentWallLookup = documentWallLookup;
    }

    #endregion

    #region Geometry Creation

    /// <summary>
    /// Creates a Revit Solid from window faces.
    /// </summary>
    /// <param name="faces">Window ValnoTec faces</param>
    /// <param name="instanceMaterial">Window material</param>
    /// <param name="placement">Instance placement transform</param>
    /// <param name="scaleFactor">Scale factor to convert ValnoTec units to feet</param>
    /// <param name="status">Status tracking object</param>
    /// <returns>Tuple of solid and material, or null if creation failed</returns>
    public (ISolidGeometry? solid, Material? material)? CreateSolidsForWindowFaces(
      List<Face> faces, Material instanceMaterial, Tekla.Common.Geometry.AffineTransform3 placement,
      double scaleFactor, ref Status status)
    {
      return SolidHelper.TryCreateValidatedSolidFromFaces(
        _brepRepository, faces, instanceMaterial, placement, scaleFactor, GeometryType.Window, ref status);
    }

    #endregion

    #region Host Wall Lookup

    /// <summary>
    /// Tries to find a host wall for a window instance.
    /// </summary>
    /// <param name="boundary">Window boundary vertices in global space</param>
    /// <param name="globalPlacement">Window global placement transform</param>
    /// <param name="center">Window center point</param>
    /// <param name="hostWall">The host wall if found</param>
    /// <param name="insertionPoint">The insertion point</param>
    /// <param name="wallSegment">The wall segment if found</param>
    /// <param name="holeBoundary">Boundary created for hole cutting (centerPoints, offsetCentroids)</param>
    /// <param name="affineTransform3">The computed host-relative placement, or null if no host wall found</param>
    /// <param name="elementExtents">Optional extents of the element instance being placed.</param>
    /// <param name="openingExtent">Optional extents of the hole/void.</param>
    /// <returns>True if a matching host wall was found</returns>
    public bool TryFindHostWall(List<Vector3> boundary, Tekla.Common.Geometry.AffineTransform3 globalPlacement,
      Vector3 center, out Wall? hostWall, out XYZ? insertionPoint, out WallSegment? wallSegment,
      out (List<Vector3>, List<Vector3>) holeBoundary, out Tekla.Common.Geometry.AffineTransform3? affineTransform3,
      IReadOnlyList<Vector3>? elementExtents = null, IReadOnlyList<Vector3>? openingExtent = null)
    {
      return HostWallLookup.TryFind(_wallHoleRegistry, GeometryType.Window, boundary, globalPlacement,
        center, out hostWall, out insertionPoint, out wallSegment, out holeBoundary,
        out affineTransform3, _documentWallLookup, elementExtents, openingExtent);
    }

    #endregion

    #region Family Origin Adjustment

    /// <summary>
    /// Sets a new origin point for the window family content.
    /// Rotates the content if needed, then finds the Exterior view and creates
    /// 2 reference planes at the new origin that define the family origin.
    /// </summary>
    /// <param name="familyDoc">Family document</param>
    /// <param name="origin">New origin point</param>
    /// <param name="rotationRadians">Rotation angle in radians</param>
    public void SetNewOrigin(Document familyDoc, XYZ origin, double rotationRadians)
    {
      // Only the first wall found is treated as the host; rotation and the reference planes are
      // both built around it.
      var hostWall = familyDoc.Query(fec => fec.OfClass(typeof(Wall)).Cast<Wall>().FirstOrDefault());

      // With no wall there is nothing to rotate or anchor, so the family is left unchanged and the
      // origin is not moved.
      if (hostWall == null)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning("No host wall found in window family document");
        return;
      }

      // The planes are collected before any rotation or new plane creation, so the list holds only
      // planes already in the family and never the B1 and B2 planes added later.
      var planes = familyDoc.Query(fec => fec.OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList());

      // 1. Rotate content around the origin (Z-axis)
      if (Math.Abs(rotationRadians) > MinRotationRadians)
      {
        // Angles at or below MinRotationRadians skip the rotation call, so tiny angle noise does
        // not move the elements.
        RotateContent(familyDoc, hostWall, origin, rotationRadians);
      }

      // 2. Create reference planes at the origin and make them define the family origin
      ShiftElementsToOrigin(familyDoc, origin, hostWall, planes);
    }

    /// <summary>
    /// Rotates the hosted content (Wall, Openings and Lines) around the origin.
    /// Rotation is performed around the vertical (Z) axis to correctly orient the family.
    /// </summary>
    private static void RotateContent(Document familyDoc, Wall hostWall, XYZ origin, double rotationRadians)
    {
      // Axis: Vertical Line at origin
      var axis = Autodesk.Revit.DB.Line.CreateBound(
        new XYZ(origin.X, origin.Y, origin.Z - 1),
        new XYZ(origin.X, origin.Y, origin.Z + 1)
      );

      // The wall, its openings and the model lines are rotated together in one call, so the
      // openings keep their position relative to the wall.
      var idsToRotate = new List<ElementId> { hostWall.Id };

      // Query for Openings
      var openings = familyDoc.Query(fec => fec.OfClass(typeof(Opening)).ToList());
      foreach (var op in openings) idsToRotate.Add(op.Id);

      // Query for Lines
      var lines = familyDoc.Query(fec => fec.OfCategory(BuiltInCategory.OST_Lines).WhereElementIsNotElementType().ToList());
      foreach (var line in lines) idsToRotate.Add(line.Id);

      // The axis runs from Z-1 to Z+1 through the origin, so every element turns about the
      // vertical line through the origin. For example, a point 2 ft along X from the origin ends
      // up 2 ft along Y after a rotation of pi/2.
      ElementTransformUtils.RotateElements(familyDoc, idsToRotate, axis, rotationRadians);
    }

    /// <summary>
    /// Creates two reference planes at the boundary centroid in the Exterior view and makes them
    /// define the family origin instead of the Center (Left/Right) and Center (Front/Back) planes.
    /// </summary>
    private void ShiftElementsToOrigin(Document familyDoc, XYZ boundaryCentroid, Wall hostWall, List<ReferencePlane> existingPlanes)
    {
      // Both the "Center (Left/Right)" and "Center Left/Right" spellings are matched,
      // case-insensitively. If neither is found, the method returns before any new plane is
      // created.
      var refPlaneLeftRight = existingPlanes.FirstOrDefault(p =>
          p.Name.Equals("Center (Left/Right)", StringComparison.OrdinalIgnoreCase) ||
          p.Name.Equals("Center Left/Right", StringComparison.OrdinalIgnoreCase));

      var refPlaneFrontBack = existingPlanes.FirstOrDefault(p =>
          p.Name.Equals("Center (Front/Back)", StringComparison.OrdinalIgnoreCase) ||
          p.Name.Equals("Center Front/Back", StringComparison.OrdinalIgnoreCase));

      if (refPlaneLeftRight == null || refPlaneFrontBack == null)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning("Could not find Center (Left/Right) or Center (Front/Back) reference planes");
        return;
      }

      // Find Exterior view for plane creation
      var exteriorView = familyDoc.Query(fec =>
          fec.OfClass(typeof(Autodesk.Revit.DB.View))
             .Cast<Autodesk.Revit.DB.View>()
             .FirstOrDefault(v =>
                 v.Name.Equals("Exterior", StringComparison.OrdinalIgnoreCase) &&
                 !v.IsTemplate));

      // NewReferencePlane is given this view, so without an Exterior view no planes are added and
      // Defines Origin is left on the existing center planes.
      if (exteriorView == null)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning("Could not find Exterior view - skipping reference plane creation");
        return;
      }

      // Create NEW Reference Plane 1 at boundary centroid (Vertical - hosting)
      // Spans from Y-5 to Y+5 at Z=0
      ReferencePlane? boundaryPlane = null;
      // If creating or naming B1 fails, the method returns before B2 is made or any Defines Origin
      // flag changes, so the existing center planes keep defining the origin.
      try
      {
        // Use 0 as bottom Z (ground level)
        var boundaryPlaneStart = new XYZ(boundaryCentroid.X, boundaryCentroid.Y - 5.0, 0.0);
        // B1 is a 10 ft line along Y at Z = 0, extruded along BasisZ, which gives a vertical plane
        // at X = centroid X. For example, a centroid of (3, 2, 4) gives a line from (3, -3, 0) to
        // (3, 7, 0).
        var boundaryPlaneEnd = new XYZ(boundaryCentroid.X, boundaryCentroid.Y + 5.0, 0.0);
        boundaryPlane = familyDoc.FamilyCreate.NewReferencePlane(boundaryPlaneStart, boundaryPlaneEnd, XYZ.BasisZ, exteriorView);
        boundaryPlane.Name = "B1 Center Left/Right";
      }
      catch (Exception ex)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning($"Could not create B1 Center Left/Right plane: {ex.Message}");
        return;
      }

      // Create NEW Reference Plane 2 at boundary centroid (Horizontal depth reference)
      // Spans from X-5 to X+5 at same Z as boundary centroid
      ReferencePlane? boundaryPlane2 = null;
      // If B2 fails, B1 is already in the document and keeps its name, but no origin flags are
      // changed.
      try
      {
        // Use boundary centroid Z as the height for the plane's defining line
        double anchorZ = boundaryCentroid.Z;
        var boundaryPlane2Start = new XYZ(boundaryCentroid.X - 5.0, boundaryCentroid.Y, anchorZ);
        var boundaryPlane2End = new XYZ(boundaryCentroid.X + 5.0, boundaryCentroid.Y, anchorZ);
        // The line runs along X at the centroid's Y and Z and is extruded along BasisZ, which
        // gives the vertical plane Y = centroid Y.
        boundaryPlane2 = familyDoc.FamilyCreate.NewReferencePlane(boundaryPlane2Start, boundaryPlane2End, XYZ.BasisZ, exteriorView);
        boundaryPlane2.Name = "B2 Center";
      }
      catch (Exception ex)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning($"Could not create B2 Center Front/Back plane: {ex.Message}");
        return;
      }

      // Set Defines Origin on new planes
      try
      {
        // The new planes are switched on before the old center planes are switched off. If an
        // exception is thrown partway through, the flags that were already set stay set.
        SetDefinesOrigin(boundaryPlane, 1);
        SetDefinesOrigin(boundaryPlane2, 1);
        // SetDefinesOrigin only logs when Set returns false, so a refused change does not throw
        // and the remaining calls still run.
        SetDefinesOrigin(refPlaneLeftRight, 0);
        SetDefinesOrigin(refPlaneFrontBack, 0);
      }
      catch (Exception ex)
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning($"Could not set Defines Origin: {ex.Message}");
      }
    }

    /// <summary>
    /// Sets the Defines Origin parameter (builtin) on a reference plane.
    /// 1 = true, 0 = false.
    /// </summary>
    private static void SetDefinesOrigin(ReferencePlane plane, int value)
    {
      var param = plane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN);
      // A missing parameter and a Set call that returns false are both logged and not thrown, so
      // callers cannot tell that the change failed.
      if (param == null || !param.Set(value))
      {
        Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Warning(
          $"Could not set Defines Origin={value} on reference plane '{plane.Name}' ({plane.Id.Value})");
      }
    }
    #endregion
  }
}
