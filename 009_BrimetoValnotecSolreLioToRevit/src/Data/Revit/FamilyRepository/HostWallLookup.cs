using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Diagnostics;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
  /// <summary>
  /// Finds the Revit wall that hosts an entity's opening.
  ///
  /// The hole-adjustment registry is the primary answer; the walls actually in the
  /// document are the fallback.
  /// </summary>
  internal static class HostWallLookup
  {
    /// <summary>Millimetres per Revit internal foot — the ruler of every log line in this file.</summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>
    /// Locates the host wall, insertion point, wall segment, and (where one is
    /// found) the exact translation matrix for an entity's opening.
    /// </summary>
    public static bool TryFind(
        HoleRegistryBase registry,
        GeometryType geometryType,
        List<Vector3> boundary,
        AffineTransform3 globalPlacement,
        Vector3 center,
        out Wall hostWall,
        out XYZ insertionPoint,
        out WallSegment wallSegment,
        out (List<Vector3> HoleBoundary, List<Vector3> Section) holeBoundary,
        out AffineTransform3? affineTransform3,
        DocumentWallLookup documentWalls = null,
        IReadOnlyList<Vector3> elementExtentsInEntitySpace = null,
        IReadOnlyList<Vector3> openingExtentInEntitySpace = null)
    {
      hostWall = null;
      insertionPoint = null;
      wallSegment = null;
      affineTransform3 = null;
      holeBoundary = (HoleBoundary: null, Section: null);

      string kind = geometryType.ToString();
      // Fewer than three points cannot describe an opening, so no lookup is tried.
      if (boundary == null || boundary.Count < 3) return false;

      var transformedBoundary = Geometry3D.Transform(boundary, globalPlacement);

      // Rounding to four decimals lets the centroid match a registry hole whose centre differs by
      // floating-point noise.
      var snappedPointBase = new Vector3(
          System.Math.Round(transformedBoundary.Average(p => p.X), 4),
          System.Math.Round(transformedBoundary.Average(p => p.Y), 4),
          System.Math.Round(transformedBoundary.Average(p => p.Z), 4));
      insertionPoint = new XYZ(snappedPointBase.X, snappedPointBase.Y, snappedPointBase.Z);

      Geometry3D.ComputeBoundaryHash(transformedBoundary, null);
      Vector3 echangedPoint = Geometry3D.Tranform(center, globalPlacement);
      // The entity's reach in the model, transformed the same way as the boundary.
      // Absent when the category yields no geometry of its own to measure.
      List<Vector3> exchangedExtents = elementExtentsInEntitySpace != null
          ? Geometry3D.Transform(elementExtentsInEntitySpace.ToList(), globalPlacement)
          : null;

      // The opening's OWN reach in the model, transformed the same way.
      var exchangedOpeningExtent = openingExtentInEntitySpace != null
          ? Geometry3D.Transform(openingExtentInEntitySpace.ToList(), globalPlacement)
          : null;

      bool skippedSlantedHost = false;
      // Records whether any candidate the registry rejected was slanted; that flag later blocks
      // the document fallback. Invalid walls are rejected without setting it.
      bool skippedSlantedHostMethod(object element)
      {
        if (!(element is Wall definiteWall)) return false;
        if (!definiteWall.IsValidObject) return true;
        bool slanted = WallLocationCurve.IsSlanted(definiteWall);
        skippedSlantedHost |= slanted;
        return slanted;
      }

      // Pass 1 — the registry, matched on the transformed centre.
      if (registry.TryGetRevitWallByHoleCentroid(
          echangedPoint,
          out var wall,
          out wallSegment,
          out affineTransform3,
          out holeBoundary,
          null,
          skippedSlantedHostMethod))
      {
        // A registry match whose element is not a Wall is treated as a miss and falls through to
        // the next pass.
        hostWall = wall as Wall;

        if (hostWall != null)
        {
          HostingDiagnostics.NoteStrategy("registry");

          // A registry host that fails the host gates is replaced by a document wall where
          // one is found.
          TryReplaceImplausibleHost(documentWalls, kind, transformedBoundary, exchangedExtents,
              exchangedOpeningExtent, ref hostWall, ref insertionPoint, ref wallSegment,
              ref holeBoundary, ref affineTransform3);

          return true;
        }
      }

      // Pass 2 — the registry again, matched on the boundary's snapped centroid.
      if (registry.TryGetRevitWallByHoleCentroid(
          snappedPointBase,
          out wall,
          out wallSegment,
          out affineTransform3,
          out holeBoundary,
          null,
          skippedSlantedHostMethod))
      {
        hostWall = wall as Wall;

        if (hostWall != null)
        {
          HostingDiagnostics.NoteStrategy("registry");

          TryReplaceImplausibleHost(documentWalls, kind, transformedBoundary, exchangedExtents,
              exchangedOpeningExtent, ref hostWall, ref insertionPoint, ref wallSegment,
              ref holeBoundary, ref affineTransform3);

          return true;
        }
      }

      // Pass 3 — the document, unless the registry skipped a slanted host.
      if (skippedSlantedHost)
      {
        // The insertion point set earlier is cleared so a caller sees no usable placement on
        // failure.
        insertionPoint = null;
        return false;
      }

      // A segment left from a failed pass means a hole matched but its wall was not a Wall
      // element.
      if (wallSegment != null)
      {
        Log.Info($"{kind}: a registered hole matched the query but its wall entry had no Revit element; " +
          "the hole is now consumed and will be skipped by Pass 3");
      }

      HostingDiagnostics.LogRegistryMiss(kind, registry, echangedPoint);
      return TryFindInDocument(
          documentWalls,
          kind,
          transformedBoundary,
          exchangedExtents,
          exchangedOpeningExtent,
          out hostWall,
          out insertionPoint,
          out wallSegment,
          out holeBoundary,
          out affineTransform3);
    }

    /// <summary>
    /// Replaces a registry host that fails the host gates with a wall found in the
    /// document, where one exists; otherwise the registry's host stands.
    /// </summary>
    private static bool TryReplaceImplausibleHost(
        DocumentWallLookup documentWalls,
        string openingLabel,
        List<Vector3> transformedBoundary,
        List<Vector3> elementExtents,
        List<Vector3> openingExtent,
        ref Wall hostWall,
        ref XYZ insertionPoint,
        ref WallSegment wallSegment,
        ref (List<Vector3> HoleBoundary, List<Vector3> Section) holeBoundary,
        ref AffineTransform3? affineTransform3)
    {
      // Without document walls there is nothing to compare against, so the registry host stands.
      if (documentWalls == null || hostWall == null) return false;

      var footprint = BuildFootprint(transformedBoundary, elementExtents);
      var registryHostId = hostWall.Id.Value;
      var registryHost = documentWalls.Candidates.FirstOrDefault(c => c.Id == registryHostId);
      // A registry host absent from the candidates cannot be judged and is kept.
      if (registryHost == null) return false;

      var registryRejection = HostWallMatcher.Evaluate(footprint, registryHost);

      // A null rejection means the registry host passes the gates.
      if (registryRejection == null) return false;

      var oldId = hostWall.Id;

      // The outs are written only on success, so a failed search leaves every ref value as the
      // registry set it.
      if (!TryFindInDocument(
              documentWalls,
              openingLabel,
              transformedBoundary,
              elementExtents,
              openingExtent,
              out var replacementWall,
              out var replacementInsertionPoint,
              out var replacementWallSegment,
              out var replacementHoleBoundary,
              out var replacementAffineTransform3))
      {
        Log.Warning(
            $"{openingLabel}: the registry's host wall {oldId} fails the " +
            $"host gates ({registryRejection}) but no better wall is available; keeping it");
        return false;
      }

      hostWall = replacementWall;
      insertionPoint = replacementInsertionPoint;
      wallSegment = replacementWallSegment;
      holeBoundary = replacementHoleBoundary;
      affineTransform3 = replacementAffineTransform3;
      Log.Warning(
          $"{openingLabel}: replaced the registry's host wall {oldId} " +
          $"({registryRejection}) with wall {hostWall.Id} found in the document");
      return true;
    }

    /// <summary>
    /// Returns the extent of the points along the wall's own direction.
    /// </summary>
    /// <remarks>
    /// Measured in model feet along the wall axis only.
    /// </remarks>
    private static double ExtentAlongWall(IReadOnlyList<Vector3> points, WallCandidate wall)
    {
      var axis = wall.End - wall.Start;
      double len = axis.Length;
      // A degenerate wall (under 1e-9 ft long) or no points gives 0 rather than dividing by zero.
      if (len < 1e-9 || points.Count == 0) return 0;

      var direction = axis / len;
      var projections = points.Select(p => (p - wall.Start).Dot(direction)).ToList();
      return projections.Max() - projections.Min();
    }

    private static double ExtentAcrossWall(IReadOnlyList<Vector3> points, WallCandidate wall)
    {
      var axis = wall.End - wall.Start;
      if (axis.Length < 1e-9 || points.Count == 0) return 0;

      // The wall's own across direction: perpendicular to its axis in plan.
      var normal = new Vector3(-axis.Y, axis.X, 0);
      // A purely vertical axis has zero plan length and yields 0.
      if (normal.Length < 1e-9) return 0;

      normal = normal / normal.Length;
      var projections = points.Select(p => (p - wall.Start).Dot(normal)).ToList();
      return projections.Max() - projections.Min();
    }

    /// <summary>
    /// The footprint the extent search matches on: the element's own reach when known, the
    /// entity's boundary bounds as the fallback.
    /// </summary>
    private static OpeningFootprint BuildFootprint(
        List<Vector3> boundary,
        IReadOnlyList<Vector3> elementExtents)
    {
      // Without element extents the boundary's axis-aligned bounds and centroid stand in.
      if (elementExtents == null || elementExtents.Count <= 0)
        return new OpeningFootprint(
                   Geometry3D.CalculateCentroid(boundary),
                   new Vector3(
                       boundary.Min(p => p.X), boundary.Min(p => p.Y), boundary.Min(p => p.Z)),
                   new Vector3(
                       boundary.Max(p => p.X), boundary.Max(p => p.Y), boundary.Max(p => p.Z)));

      return OpeningFootprint.FromExtent(elementExtents);
    }

    /// <summary>
    /// Matches the entity's opening against the walls actually in the document.
    /// </summary>
    /// <remarks>
    /// A match whose best wall is a slanted one is refused. The cut profile is built from
    /// the opening's own extent where known, else from the element's, else the transformed
    /// boundary stands in.
    /// </remarks>
    private static bool TryFindInDocument(
        DocumentWallLookup documentWalls,
        string openingLabel,
        List<Vector3> transformedBoundary,
        List<Vector3> elementExtents,
        List<Vector3> openingExtent,
        out Wall hostWall,
        out XYZ insertionPoint,
        out WallSegment wallSegment,
        out (List<Vector3> HoleBoundary, List<Vector3> Section) holeBoundary,
        out AffineTransform3? affineTransform3)
    {
      hostWall = null;
      insertionPoint = null;
      wallSegment = null;
      affineTransform3 = null;
      holeBoundary = (HoleBoundary: null, Section: null);

      if (documentWalls == null) return false;

      var footprint = BuildFootprint(transformedBoundary, elementExtents);
      // The host is chosen among non-slanted candidates only.
      var self = HostWallMatcher.FindBest(footprint, documentWalls.Candidates);

      // If a slanted wall would have been the best match with it included, the opening is refused
      // rather than given a second-best straight wall.
      if (documentWalls.SlantedCandidates.Count > 0)
      {
        var withSlanted = documentWalls.Candidates
          .Concat(documentWalls.SlantedCandidates)
          .ToList();
        var best = HostWallMatcher.FindBest(footprint, withSlanted);
        if (best != null && documentWalls.SlantedCandidates.Any(c => c.Id == best.Wall.Id))
        {
          return false;
        }
      }

      if (self == null) return false;

      HostingDiagnostics.NoteStrategy("document");
      // The candidate is resolved again because its wall may have been deleted or invalidated
      // since the candidates were gathered.
      hostWall = documentWalls.Resolve(self.Wall.Id);
      if (hostWall == null)
      {
        Log.Warning($"{openingLabel}: wall {self.Wall.Id} was chosen as host but is no longer valid");
        return false;
      }

      wallSegment = self.Wall.ToWallSegment();
      // Document hosting has no registry matrix, so identity stands in.
      affineTransform3 = AffineTransform3.Identity;

      // The opening's own extent is preferred to the element's, which may include the frame and
      // other geometry.
      var extent = openingExtent ?? elementExtents;
      var anchor = HostWallMatcher.ChooseAnchor(self.Wall, transformedBoundary, extent);
      insertionPoint = new XYZ(anchor.X, anchor.Y, anchor.Z);

      var profile = extent != null
          ? HostWallMatcher.BuildOpeningProfile(self.Wall, extent, anchor)
          : null;

      // An extent deeper across the wall than along it suggests the element is not in this wall;
      // it is only logged and hosting continues.
      if (profile != null && extent != null &&
          ExtentAcrossWall(extent, self.Wall) > ExtentAlongWall(extent, self.Wall))
        Log.Warning(
            $"{openingLabel}: the element reaches further across wall {self.Wall.Id} " +
            $"({MillimetresPerFoot * ExtentAcrossWall(extent, self.Wall):F0}mm) than along it " +
            $"({MillimetresPerFoot * ExtentAlongWall(extent, self.Wall):F0}mm); it is probably not in this wall, " +
            $"and the opening will be cut to its depth rather than its width");

      if (profile != null)
        Log.Info(
            $"{openingLabel}: cutting a {MillimetresPerFoot * ExtentAlongWall(profile, self.Wall):F0}mm x " +
            $"{MillimetresPerFoot * (profile.Max(p => p.Z) - profile.Min(p => p.Z)):F0}mm opening built from the " +
            $"element's extent ({(openingExtent != null ? "its own geometry" : "everything in its entity")}); " +
            $"its own boundary spans only {MillimetresPerFoot * ExtentAlongWall(transformedBoundary, self.Wall):F0}mm along the wall");
      else
        Log.Warning(
            $"{openingLabel}: no usable element extent, falling back to the element's own boundary as the cut profile");

      // Without a profile the transformed boundary is the cut shape; Section is never set on this
      // path.
      holeBoundary = (HoleBoundary: profile ?? transformedBoundary, Section: null);

      Log.Info(
          $"{openingLabel}: hosted from the document in wall {self.Wall.Id} " +
          $"(thickness={MillimetresPerFoot * self.Wall.Thickness:F0}mm, lateral={self.Lateral:F4}ft, " +
          $"provenance={self.Wall.HasImporterProvenance}, " +
          $"anchor=({anchor.X:F3},{anchor.Y:F3},{anchor.Z:F3}), " +
          $"boundaryCentroid=({self.Anchor.X:F3},{self.Anchor.Y:F3},{self.Anchor.Z:F3}))");

      return true;
    }
  }
}
