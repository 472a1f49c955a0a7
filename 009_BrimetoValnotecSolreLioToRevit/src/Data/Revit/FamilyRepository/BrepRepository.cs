using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Face = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;
using Geometry3D = Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.Geometry3D;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Revit components which creates BRep tesselated solid based on polygon.
    /// The solid may have more than one object.
    /// </summary>
    public class BrepRepository
    {
        /// <summary>
        /// Inclusive tolerance for declaring a face to retrace another one.
        /// </summary>
        /// <remarks>
        /// Half a millimetre, in feet.
        /// </remarks>
        private const double RetraceToleranceFeet = 0.0016404199475065617;

        private readonly MaterialRepository _materialRepository;

        public BrepRepository(MaterialRepository materialRepository)
        {
            _materialRepository = materialRepository;
        }

        public ISolidGeometry CreateSolidForFaces(List<Face> faces,
            AffineTransform3 placement,
            double scaleFactor,
            double shortCurveTolerance,
            ref Status status,
            // Revit material per face. One solid can carry several surface
            // materials, which is how a model keeps its wall faces and its roof
            // faces apart instead of pasting one material over everything.
            Func<Face, ElementId>? faceMaterialId = null
        )
        {
#if DEBUG
            VerifyFaceError(faces, placement, scaleFactor, shortCurveTolerance, ref status);
#endif

            if (faces.Count == 0)
            {
                Log.Warning("No faces provided to create BRep solid — skipping geometry");
                return null;
            }

            var transform = placement.ToTransform(scaleFactor);
            var indexedFaces = AllFaces(faces);
            var attempt = TryBuild(indexedFaces, transform, shortCurveTolerance, faceMaterialId);

            // Faces went in but no solid came out: retry without the faces that retrace others.
            var retrace = attempt.AddedFaces > 0 && attempt.Solid == null;
            if (retrace)
            {
                var trimmed = DropRetracingFaces(faces, scaleFactor);
                if (trimmed.Count < indexedFaces.Count)
                {
                    indexedFaces = trimmed;
                    attempt = TryBuild(indexedFaces, transform, shortCurveTolerance, faceMaterialId);
                }
            }

            if (attempt.AddedFaces == 0 && !retrace)
            {
                Log.Warning($"All {indexedFaces.Count} faces were skipped (edges too short or collinear vertices) — skipping geometry");
                ImportDiagnostics.Current?.RecordRemovedFaces(indexedFaces.Count);
                return null;
            }

            if (attempt.AddedFaces > 0 && attempt.AddedFaces < indexedFaces.Count)
            {
                Log.Warning($"BRepBuilder rejected {indexedFaces.Count - attempt.AddedFaces} of {indexedFaces.Count} faces");
                ImportDiagnostics.Current?.RecordRemovedFaces(indexedFaces.Count - attempt.AddedFaces);
            }

            if (attempt.Solid != null)
                return attempt.Solid;

            ImportDiagnostics.Current?.RecordRemovedFaces(attempt.AddedFaces == 0 ? indexedFaces.Count : attempt.AddedFaces);
            throw new InvalidOperationException("BRepBuilder doesn't produce valid result.");
        }

        /// <summary>
        /// Like <see cref="CreateSolidForFaces"/>, but builds several solids when Revit refuses
        /// the whole group.
        /// </summary>
        /// <param name="faces">
        /// Faces of one component.
        /// </param>
        /// <returns>
        /// One solid per batch Revit accepts. Empty when the faces were all skipped before Revit
        /// became involved. Throws when Revit accepted none of the batches.
        /// </returns>
        public IReadOnlyList<ISolidGeometry> CreateSolidsForFaces(
            List<Face> faces,
            AffineTransform3 placement,
            double scaleFactor,
            double shortCurveTolerance,
            ref Status status)
        {
            if (faces.Count == 0)
            {
                Log.Warning("No faces provided to create BRep solid — skipping geometry");
                return Array.Empty<ISolidGeometry>();
            }

            var transform = placement.ToTransform(scaleFactor);
            var indexedFaces = AllFaces(faces);

            // Every batch Revit has already accepted, keyed by its face list, so splitting a group
            // does not build the same geometry twice.
            var built = new Dictionary<IReadOnlyList<(Face Face, int Index)>, BuildAttempt>(ReferenceEqualityComparer.Instance);
            var anyFaceAccepted = false;
            Exception? lastException = null;
            IReadOnlyList<(Face Face, int Index)>? alreadyRefused = null;

            bool TryBuildGroup(IReadOnlyList<(Face Face, int Index)> part)
            {
                // A group already tried on its own need not be tried again
                if (ReferenceEquals(part, alreadyRefused))
                    return false;

                BuildAttempt attempt;
                try
                {
                    attempt = TryBuild(part, transform, shortCurveTolerance, faceMaterialId: null);
                }
                catch (Exception ex)
                {
                    // One batch of faces Revit refuses outright (a concave loop that curves back
                    // on itself, for one) must not stop the next batches
                    lastException = ex;
                    return false;
                }

                anyFaceAccepted |= attempt.AddedFaces > 0;
                if (attempt.Solid == null)
                    return false;

                built[part] = attempt;
                return true;
            }

            if (TryBuildGroup(indexedFaces))
            {
                var attempt = built[indexedFaces];
                if (attempt.AddedFaces < indexedFaces.Count)
                {
                    Log.Warning($"BRepBuilder rejected {indexedFaces.Count - attempt.AddedFaces} of {indexedFaces.Count} faces");
                    ImportDiagnostics.Current?.RecordRemovedFaces(indexedFaces.Count - attempt.AddedFaces);
                }

                return new[] { attempt.Solid! };
            }

            if (!anyFaceAccepted && lastException == null)
            {
                // Skipped before Revit was asked - too small or not planar
                Log.Warning($"All {indexedFaces.Count} faces were skipped (edges too short or collinear vertices) — skipping geometry");
                ImportDiagnostics.Current?.RecordRemovedFaces(faces.Count);
                return Array.Empty<ISolidGeometry>();
            }

            // Faces lying close to another face's plane cannot share a solid on this Revit.
            // Group by plane distance, try whole groups, shrink groups Revit still refuses
            var trimmed = DropRetracingFaces(faces, scaleFactor);
            var groups = trimmed.Count < indexedFaces.Count ? trimmed : indexedFaces;

            // Only when nothing was set aside: the unchanged list was already refused above,
            // so the split must not ask Revit for it a second time.
            alreadyRefused = ReferenceEquals(groups, indexedFaces) ? indexedFaces : null;

            var split = RefusedFaceGroup.Split(groups, TryBuildGroup, maxParts: MaxPartsPerBatch);
            var solids = split.Parts.Select(part => built[part].Solid!).ToList();

            // Settled before the empty case below: these were set aside as retracing, the rest took
            // part in a failed attempt, and neither counts only because nothing else was built.
            var untried = split.Untried.Count;
            var lost = groups.Count - untried - split.Parts.Sum(part => built[part].AddedFaces);

            if (solids.Count == 0)
            {
                ImportDiagnostics.Current?.RecordRemovedFaces(groups.Count);
                throw new InvalidOperationException("BRepBuilder doesn't produce valid result.", lastException);
            }

            if (lost > 0)
                ImportDiagnostics.Current?.RecordRemovedFaces(lost);

            if (untried > 0)
            {
                Log.Warning($"{untried} faces were not tried because the limit of {MaxPartsPerBatch} solids was reached");
                status = Status.ErrorOccurred;
            }

            if (solids.Count > 1 || lost > 0)
                Log.Warning($"Revit refused {groups.Count} faces as one solid; built {solids.Count} solids (limit {MaxPartsPerBatch}), {lost} faces left out");

            return solids;
        }

        // Up to this many solids per component. Few enough that one component never becomes a
        // family full of hundreds of parts.
        private const int MaxPartsPerBatch = 32;

        private static List<(Face Face, int Index)> AllFaces(List<Face> faces) =>
            faces.Select((face, index) => (Face: face, Index: index)).ToList();

        /// <summary>
        /// Drops faces that retrace another face within the tolerance.
        /// </summary>
        /// <returns>
        /// The remaining faces, each with its original index.
        /// </returns>
        private List<(Face Face, int Index)> DropRetracingFaces(List<Face> faces, double scaleFactor)
        {
            // The tolerance is in Revit feet, while the faces are still unscaled, so it is divided
            // by the factor the model is scaled with.
            var scale = scaleFactor > 0 ? scaleFactor : 1;
            var tolerance = RetraceToleranceFeet / scale;

            var kept = new List<(Face, int)>(faces.Count);
            for (var i = 0; i < faces.Count; i++)
            {
                // A retracing face is left out and counted as removed.
                if (RefusedFaceGroup.Retraces(faces[i], tolerance))
                {
                    ImportDiagnostics.Current?.RecordRemovedFaces(1);
                    continue;
                }
                kept.Add((faces[i], i));
            }
            return kept;
        }

        /// <summary>
        /// All the states one build attempt ends in.
        /// </summary>
        /// <param name="Solid">
        /// The built geometry, or null when no face made it in.
        /// </param>
        /// <param name="AddedFaces">
        /// How many faces were put into the solid.
        /// </param>
        /// <remarks>
        /// A record since the attempt is a set of values with no behaviour of its own.
        /// </remarks>
        private sealed record BuildAttempt(ISolidGeometry? Solid, int AddedFaces);

        /// <summary>
        /// Builds one solid out of the given faces.
        /// </summary>
        private BuildAttempt TryBuild(IReadOnlyList<(Face Face, int Index)> faces, Transform transform, double shortCurveTolerance, Func<Face, ElementId>? faceMaterialId)
        {
            var brepBuilder = new BRepBuilder(BRepType.Solid);
            var addedFaceCount = 0;
            var status = Status.Succeeded;

            foreach (var (face, faceIndex) in faces)
                UpdateEdges(brepBuilder, face, faceIndex, transform, shortCurveTolerance, ref status, ref addedFaceCount, faceMaterialId);

            if (addedFaceCount == 0)
                return new BuildAttempt(null, 0);

            brepBuilder.Finish();
            var solid = brepBuilder.IsResultAvailable() ? new SolidGeometry(brepBuilder.GetResult()) : null;
            return new BuildAttempt(solid, addedFaceCount);
        }

        /// <summary>
        /// Processes edges and faces for a single surface
        /// </summary>
        private void UpdateEdges(BRepBuilder brepBuilder, Face face, int faceIndex, Transform transform,
            double shortCurveTolerance, ref Status status, ref int addedFaceCount, Func<Face, ElementId>? faceMaterialId = null)
        {
            var vertices = face.Vertices.AsXYZ().Transform(transform);
            var edges = CreateEdges(brepBuilder, vertices, shortCurveTolerance);

            if (edges.Count >= 3)
            {
                var faceId = CreateFace(brepBuilder, vertices, edges, face.Texture, transform);
                if (faceId == null)
                    return;   // vertices span no usable ground - the face holds no surface

                if (face.Holes.Count > 0)
                    ProcessFaceHoles(brepBuilder, faceId, face.Holes, transform, shortCurveTolerance);

                var materialId = faceMaterialId?.Invoke(face);
                if (materialId != null && materialId != ElementId.InvalidElementId)
                    brepBuilder.SetFaceMaterialId(faceId, materialId);

                brepBuilder.FinishFace(faceId);
                addedFaceCount++;
            }
        }

        [Conditional("DEBUG")]
        private void VerifyFaceError(List<Face> faces, AffineTransform3 placement, double scaleFactor, double shortCurveTolerance, ref Status status)
        {
            var transform = placement.ToTransform(scaleFactor);
            var scale = Geometry3D.Scale(placement, scaleFactor);

            foreach (var (face, faceIndex) in faces.Select((face, index) => (face, index)))
            {
                var br = new BRepBuilder(BRepType.Solid);
                var count = 0;
                UpdateEdges(br, face, faceIndex, transform, shortCurveTolerance, ref status, ref count);
                br.Finish();

                if (br.IsResultAvailable() == false)
                {
                    var vertices = Geometry3D.Transform(face.Vertices, scale);
                    var (isCoplanarTransformed, smallestArea) = Geometry3D.AreAllVerticesOnPolygon(vertices);
                    var smallestAreaRecord = FaceUtils.FindSmallestArea(face, placement, scaleFactor);
                    var smallestAngle = FaceUtils.SmallestAngleBetweenEdges(face);
                    var inDegree = smallestAngle * (180.0 / Math.PI);
                    var facesInTabular = string.Join("\n", vertices);
                    string holeInTabular = "";
                    if (face.Holes.Count > 0)
                    {
                        holeInTabular = "\nHole vertices\n" + string.Join("\n", face.Holes.Select(h => string.Join("\n", h.Vertices)).ToList());
                    }
                    var (shortestIndex, distance) = Geometry3D.GetShortestEdge(vertices);
                    Log.Error($"Failed SmallestAllowedArea: {smallestAreaRecord:F9}, angle: {inDegree:F5}(radian:{smallestAngle}), Shortest Distance:{distance}");
                    Log.Error($"Shortest distance found distance:{distance} <= Tolerance{shortCurveTolerance} {distance <= shortCurveTolerance} index {shortestIndex} and {shortestIndex+1}, area:{smallestAreaRecord}");
                    Log.Error($"VerifyFaceError BRepBuilder index:{faceIndex}, isCoplanerTransformmed:{(isCoplanarTransformed, smallestArea)}, scaleFactor:{scaleFactor}, has hole:{face.Holes.Count > 0}. \nFace vertices\n{facesInTabular}{holeInTabular}");
                }
            }
        }

        /// <summary>
        /// Creates edges from vertices
        /// </summary>
        private List<BRepBuilderGeometryId> CreateEdges(BRepBuilder brepBuilder, List<XYZ> vertices, double shortCurveTolerance)
        {
            var edgeGeomIds = new List<BRepBuilderGeometryId>();
            for (var i = 0; i < vertices.Count; i++)
            {
                var v1 = vertices[i];
                var v2 = vertices[(i + 1) % vertices.Count];

                if (v1.DistanceTo(v2) >= shortCurveTolerance)
                {
                    var edgeGeomId = brepBuilder.AddEdge(
                        BRepBuilderEdgeGeometry.Create(Line.CreateBound(v1, v2)));
                    edgeGeomIds.Add(edgeGeomId);
                }
            }

            return edgeGeomIds;
        }

        private BRepBuilderGeometryId CreateFace(BRepBuilder brepBuilder, List<XYZ> vertices, List<BRepBuilderGeometryId> edges, TextureMapping? texture, Transform transform)
        {
            var pointTuple = RevitUtils.GetNonCollinearPoints(vertices);
            if (pointTuple == null)
            {
                // Every vertex lies on one line, so the outline has no surface of its own and more
                // points add nothing - there is no plane for a third point to be one of
                return null;
            }

            try
            {
                var plane = Plane.CreateByThreePoints(pointTuple.Item1, pointTuple.Item2, pointTuple.Item3).SanitizeNormal();
                plane = TexturePlane(plane, vertices[0], texture, transform) ?? plane;
                bool isClockwiseOrder = plane.IsClockwiseOrder(vertices);
                var faceId = brepBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(plane, new BoundingBoxUV()), isClockwiseOrder);

                var loop = brepBuilder.AddLoop(faceId);
                foreach (var edge in edges)
                {
                    brepBuilder.AddCoEdge(loop, edge, reversed: false);
                }

                brepBuilder.FinishLoop(loop);
                return faceId;
            }
            catch (Exception e)
            {
                // A face no plane can be created from is skipped rather than aborting the whole
                // component.
                Log.Warning($"A face plane could not be created ({e.GetType().Name}: {e.Message})");
                return null;
            }
        }

        /// <summary>
        /// Points a face plane's uv along its material's own grain instead of an arbitrary
        /// basis. Null when the material maps by tiling or flat, or when its own faces leave
        /// nothing to decompose the mapping from - the caller keeps its arbitrary basis then.
        /// </summary>
        /// <param name="anchor">
        /// Any one of this face's corners, where the basis had its origin.
        /// </param>
        /// <param name="transform">
        /// Model to Revit, applied to the mapping before it is decomposed.
        /// </param>
        private static Plane? TexturePlane(Plane plane, XYZ anchor, TextureMapping? texture, Transform transform)
        {
            if (texture == null)
                return null;

            var axes = TextureFrames.Decompose(
                texture.Transformed(
                    point => transform.OfPoint(point.AsXYZ()).AsVector3(),
                    vector => transform.OfVector(vector.AsXYZ()).AsVector3()),
                plane.Normal.AsVector3(),
                anchor.AsVector3());
            if (axes is not TextureFrame frame)
                return null;

            var quad = new Frame(
                frame.Origin.AsXYZ(),
                frame.XAxis.AsXYZ(),
                frame.YAxis.AsXYZ(),
                frame.XAxis.Cross(frame.YAxis).AsXYZ());

            // A frame Revit cannot build geometry from falls back to the arbitrary basis, which
            // trades one face's grain for the geometry.
            if (!Frame.CanDefineRevitGeometry(quad))
                return null;

            return Plane.Create(quad);
        }

        /// <summary>
        /// Processes hole boundaries for a face
        /// </summary>
        private void ProcessFaceHoles(BRepBuilder brepBuilder, BRepBuilderGeometryId faceId, List<FaceHole> holes, Transform transform, double shortCurveTolerance)
        {
            foreach (var hole in holes)
            {
                var holeVertices = hole.Vertices.AsXYZ().Transform(transform);
                var holeEdges = CreateEdges(brepBuilder, holeVertices, shortCurveTolerance);

                // Only add hole if it has valid edges
                if (holeEdges.Count >= 3)
                {
                    var holeLoop = brepBuilder.AddLoop(faceId);
                    foreach (var holeEdge in holeEdges)
                    {
                        brepBuilder.AddCoEdge(holeLoop, holeEdge, reversed: false);
                    }
                    brepBuilder.FinishLoop(holeLoop);
                }
            }
        }

        /// <summary>
        /// Converts an EdgeLineSegment3 to a Revit Line path curve: give transform
        /// </summary>
        private Curve ConvertLineSegmentToPathCurve(EdgeLineSegment3 lineSeg, Transform transform)
        {
            var start = lineSeg.Segment.NegativeEnd.AsXYZ();
            var end = lineSeg.Segment.PositiveEnd.AsXYZ();
            start = transform.OfPoint(start);
            end = transform.OfPoint(end);

            return Line.CreateBound(start, end);
        }

        /// <summary>
        /// Converts an EdgeArc3 to a Revit Arc path curve (circular).
        /// </summary>
        private Curve ConvertArcToPathCurve(EdgeArc3 arcSeg, Transform transform, double scaleFactor)
        {
            var circle = arcSeg.Arc.Circle;
            var center = circle.Center.AsXYZ();
            center = transform.OfPoint(center);
            var unitU = transform.OfVector(circle.UnitU.AsXYZ()).Normalize();
            var unitV = transform.OfVector(circle.UnitV.AsXYZ()).Normalize();
            double radius = circle.Radius * scaleFactor;

            double startAngle = arcSeg.Arc.StartAngle.Radians;
            double endAngle = startAngle + arcSeg.Arc.DeltaAngle.Radians;

            return Arc.Create(center, radius, startAngle, endAngle, unitU, unitV);
        }

        /// <summary>
        /// Converts an EdgePolyLineSegment3 into a list of Revit Line path curves.
        /// </summary>
        private List<Curve> ConvertPolyLineToPathCurves(EdgePolyLineSegment3 poly, Transform transform)
        {
            var result = new List<Curve>();
            if (poly.Vertices == null || poly.Vertices.Count <= 1)
                return result;

            for (int i = 0; i < poly.Vertices.Count - 1; i++)
            {
                var start = poly.Vertices[i].AsXYZ();
                var end = poly.Vertices[i + 1].AsXYZ();
                start = transform.OfPoint(start);
                end = transform.OfPoint(end);

                result.Add(Line.CreateBound(start, end));
            }
            return result;
        }

        /// <summary>
        /// Calculates the tangent direction at the start of a curve.
        /// </summary>
        /// <param name="curve">The curve to analyze.</param>
        /// <returns>The normalized tangent vector at the start.</returns>
        private XYZ CalculateTangentAtStart(Curve curve)
        {
            try
            {
                // For most curves, we can use the derivative at the start parameter
                var startParam = curve.GetEndParameter(0);
                var derivatives = curve.ComputeDerivatives(startParam, normalized: false);
                return derivatives.BasisX.Normalize();
            }
            catch
            {
                // Fallback: calculate direction from start to end
                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);
                return (end - start).Normalize();
            }
        }

        /// <summary>
        /// Creates a coordinate frame perpendicular to the given tangent direction.
        /// </summary>
        /// <param name="tangent">The tangent vector (will be used as Z-axis of the frame).</param>
        /// <returns>A tuple containing (XAxis, YAxis) vectors for the frame.</returns>
        private (XYZ xAxis, XYZ yAxis) CreateCoordinateFrame(XYZ tangent)
        {
            // Choose a reference vector that is not parallel to the tangent
            XYZ reference = Math.Abs(tangent.DotProduct(XYZ.BasisZ)) > 0.99 ?
                           XYZ.BasisX : XYZ.BasisZ;

            // Create perpendicular axes
            XYZ xAxis = tangent.CrossProduct(reference).Normalize();
            XYZ yAxis = tangent.CrossProduct(xAxis).Normalize();

            return (xAxis, yAxis);
        }

        /// <summary>
        /// Sweeps a circular profile along the given path to create a solid with round ends.
        /// </summary>
        /// <param name="sweepPath">The path to sweep along.</param>
        /// <param name="profileLoop">The circular profile to sweep.</param>
        /// <param name="solidOptions">Optional material/style settings.</param>
        /// <returns>The resulting solid, or null if sweep fails.</returns>
        private Solid CreateSweptSolid(CurveLoop sweepPath, CurveLoop profileLoop, SolidOptions solidOptions)
        {
            try
            {
                // Create sweep profile collection
                var profiles = new List<CurveLoop> { profileLoop };

                return solidOptions != null ?
                    GeometryCreationUtilities.CreateSweptGeometry(sweepPath, 0, 0, profiles, solidOptions) :
                    GeometryCreationUtilities.CreateSweptGeometry(sweepPath, 0, 0, profiles);
            }
            catch (Exception ex)
            {
                Log.Error("Error creating swept geometry", ex);
                return null;
            }
        }

        /// <summary>
        /// Creates a solid for one SweptDiskSolid by sweeping a circular profile along its wire.
        /// </summary>
        private Solid CreateForSingleSweptDisk(SweptDiskSolid swept, Transform transform, double scaleFactor, SolidOptions solidOptions)
        {
            if (swept.Wire.Edges.Count == 0)
            {
                Log.Info("SweptDiskSolid wire is empty, skipping");
                return null;
            }

            // Convert wire segments to Revit path curves
            var pathCurves = new List<Curve>();
            foreach (var edge in swept.Wire.Edges)
            {
                switch (edge)
                {
                    case EdgeLineSegment3 lineSeg:
                        pathCurves.Add(ConvertLineSegmentToPathCurve(lineSeg, transform));
                        break;
                    case EdgeArc3 arcSeg:
                        pathCurves.Add(ConvertArcToPathCurve(arcSeg, transform, scaleFactor));
                        break;
                    case EdgePolyLineSegment3 polyLine:
                        pathCurves.AddRange(ConvertPolyLineToPathCurves(polyLine, transform));
                        break;
                }
            }

            if (pathCurves.Count == 0)
            {
                Log.Info("SweptDiskSolid path too short, skipping");
                return null;
            }

            // Create path loop
            var pathLoop = new CurveLoop();
            foreach (var curve in pathCurves)
                pathLoop.Append(curve);

            // Get tangent at start point - crucial for proper orientation
            var startPoint = pathCurves[0].GetEndPoint(0);
            var startTangent = CalculateTangentAtStart(pathCurves[0]);

            // Create coordinate frame perpendicular to tangent
            var (xAxis, yAxis) = CreateCoordinateFrame(startTangent);

            // Scale the disk radius
            var scaledRadius = swept.Radius * scaleFactor;

            // Create circle using correct Revit API pattern
            var arc1 = Arc.Create(startPoint, scaledRadius, 0, Math.PI/2, xAxis, yAxis);
            var arc2 = Arc.Create(startPoint, scaledRadius, Math.PI/2, Math.PI, xAxis, yAxis);
            var arc3 = Arc.Create(startPoint, scaledRadius, Math.PI, 3* Math.PI/2, xAxis, yAxis);
            var arc4 = Arc.Create(startPoint, scaledRadius, 3* Math.PI/2, 2*Math.PI, xAxis, yAxis);
            var profileLoop = CurveLoop.Create(new List<Curve> { arc1, arc2, arc3, arc4 });
            
            return CreateSweptSolid(pathLoop, profileLoop, solidOptions);
        }

        /// <summary>
        /// Creates a freeform element with proper Material parameter handling
        /// </summary>
        /// <param name="familyDoc">The family document.</param>
        /// <param name="solid">The solid geometry to add.</param>
        /// <param name="materialId">The element ID of the material to apply.</param>
        /// <returns>The created FreeFormElement or null if creation failed.</returns>
        private FreeFormElement CreateFreeFormElementWithMaterialParameter(Document familyDoc, Solid solid, ElementId materialId)
        {
            var freeFormElement = FreeFormElement.Create(familyDoc, solid);

            // Try to set Material parameter if it exists and is not read-only
            var materialParam = freeFormElement.get_Parameter(BuiltInParameter.ELEM_MATERIAL_PARAM);
            if (materialParam != null && !materialParam.IsReadOnly)
            {
                materialParam.Set(materialId);
            }

            return freeFormElement;
        }

        public void CreateSolidForLines(IFamilyDocument document, AffineTransform3 placement, List<Segment3> lines, string progressMessage, ref Status status)
        {
            var transform = placement.ToTransform();

            var familyDoc = document.AsRevitDocument().Document;
            foreach (var (segment, i) in lines.Select((s, i) => (s, i)))
            {
                // A degenerate segment raises AnalyticsError. No model curve can be drawn on it.
                try
                {
                    var start = segment.Start().AsXYZ();
                    var end = segment.End().AsXYZ();
                    start = transform.OfPoint(start);
                    end = transform.OfPoint(end);
                    var line = Line.CreateBound(start, end);
                    var direction = (end - start).Normalize();

                    // A sketch plane containing the line, with a reference axis not parallel to it.
                    var reference = Math.Abs(direction.DotProduct(XYZ.BasisZ)) == 1 ? XYZ.BasisX : XYZ.BasisZ;
                    var normal = direction.CrossProduct(reference).Normalize();
                    var sketchPlane = Plane.CreateByNormalAndOrigin(normal, start);
                    var modelPlane = SketchPlane.Create(familyDoc, sketchPlane);
                    familyDoc.FamilyCreate.NewModelCurve(line, modelPlane);
                    ObjectLoadScope.Current?.NoteBuiltInFamily();
                }
                catch (Exception ex)
                {
                    Log.Error($"Error creating Line (length:{segment.Extent * 2}, segment:{segment}), index:{i}", ex);
                }
            }
        }

        public void CreateSolidForArcs(IFamilyDocument document, AffineTransform3 placement, List<Arc3> arcs, string progressMessage, ref Status status)
        {
            var transform = placement.ToTransform();

            var familyDoc = document.AsRevitDocument().Document;
            foreach (var arc in arcs)
            {
                var center = arc.CenterAsXYZ();
                var unitU = transform.OfVector(arc.Circle.UnitU.AsXYZ()).Normalize();
                var unitV = transform.OfVector(arc.Circle.UnitV.AsXYZ()).Normalize();
                center = transform.OfPoint(center);
                var plane = Plane.CreateByOriginAndBasis(center, unitU, unitV);
                var modelArc = Arc.Create(plane, arc.GetRadius(), arc.GetStartAngle(), arc.GetEndAngle());
                var modelPlane = SketchPlane.Create(familyDoc, plane);
                familyDoc.Create.NewModelCurve(modelArc, modelPlane);
                ObjectLoadScope.Current?.NoteBuiltInFamily();
            }
        }

        public List<Curve> BuildGraphicsCurves(AffineTransform3 placement, List<Segment3> lines, List<Arc3> arcs)
        {
            var transform = placement.ToTransform();
            var curves = new List<Curve>();
            foreach (var (segment, i) in lines.Select((s, i) => (s, i)))
            {
                // A degenerate segment raises AnalyticsError. No model curve can be drawn on it.
                try
                {
                    var start = segment.Start().AsXYZ();
                    var end = segment.End().AsXYZ();
                    start = transform.OfPoint(start);
                    end = transform.OfPoint(end);
                    var line = Line.CreateBound(start, end);
                    curves.Add(line);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error creating Line (length:{segment.Extent * 2}, segment:{segment}), index:{i}", ex);
                }
            }

            foreach (var arc in arcs)
            {
                try
                {
                    var center = arc.CenterAsXYZ();
                    var unitU = transform.OfVector(arc.Circle.UnitU.AsXYZ()).Normalize();
                    var unitV = transform.OfVector(arc.Circle.UnitV.AsXYZ()).Normalize();
                    center = transform.OfPoint(center);
                    var plane = Plane.CreateByOriginAndBasis(center, unitU, unitV);
                    var modelArc = Arc.Create(plane, arc.GetRadius(), arc.GetStartAngle(), arc.GetEndAngle());
                    curves.Add(modelArc);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error creating Arc ({arc}), for a mesh/solid DirectShape", ex);
                }
            }
            return curves;
        }

        public ISolidGeometry CreateSolidForSweptDisks(List<SweptDiskSolid> sweptDisks, AffineTransform3 placement, double scaleFactor, ref Status status, ElementId? materialId = null, ElementId? graphicsStyleId = null)
        {
            SolidOptions solidOptions = null;
            if (materialId != null || graphicsStyleId != null)
            {
                solidOptions = new SolidOptions(materialId ?? ElementId.InvalidElementId, graphicsStyleId ?? ElementId.InvalidElementId);
            }
            
            Solid finalSolid = null;

            // Convert placement to Revit transform
            var transform = placement.ToTransform(scaleFactor);

            // Process each swept disk individually
            foreach (var swept in sweptDisks)
            {
                var solid = CreateForSingleSweptDisk(swept, transform, scaleFactor, solidOptions);
                finalSolid = finalSolid.CombineSolidWithExisting(solid);
            }

            return finalSolid.ValidateAndReturnFinalSolid(ref status);
        }

        /// <summary>
        /// Creates a freeform element in the family document from <paramref name="solid"/>.
        /// </summary>
        public void CreateFreeform(IFamilyDocument familyDocument, ISolidGeometry solid, string layer, Material material, ref Status status)
        {
            var revitDocument = familyDocument.AsRevitDocument();

            // The freeform element is put into the layer's subcategory.
            var layerCategory = LayerSubcategory.GetOrCreate(revitDocument.Document, layer, revitDocument.Category);

            var materialId = ElementId.InvalidElementId;
            // The material is looked up or created under the importing document's name.
            materialId = _materialRepository.GetOrCreateMaterial(revitDocument.Document, revitDocument.Name, material).Id;

            var freeformElement = CreateFreeFormElementWithMaterialParameter(revitDocument.Document, solid.AsRevitSolid().Solid, materialId);
            if (freeformElement != null)
            {
                ObjectLoadScope.Current?.NoteBuiltInFamily();
                if (layerCategory != null)
                    freeformElement.Subcategory = layerCategory;
            }
        }
    }
}
