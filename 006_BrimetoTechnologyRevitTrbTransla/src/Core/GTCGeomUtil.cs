/*
 * Turns Revit geometry into flat lists of doubles (x, y, z per vertex) held in GTCRvtGeom records,
 * each tagged with a type string, a color, an alpha and a material id. The element-level
 * GetGeometry walks the element's geometry tree, including nested instances, to collect meshes and
 * solids, then converts each one into records. Linear shapes are stored as consecutive point
 * pairs, one pair per segment, and surfaces as consecutive vertex triples, one triple per
 * triangle. MergeGeometry then joins records that share a material or an RGB color. Points are
 * appended to the caller's lists, and the methods return 1 on success and -1 when input is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using Autodesk.Revit.DB;
namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    static class GTCGeomUtil
    {
        /// <summary>
        /// Appends the points as segment pairs by writing every interior point twice. For example,
        /// A, B, C becomes A, B, B, C, which is 12 doubles forming segments A-B and B-C. A single
        /// point is written once, and an empty list adds nothing. The method always returns 1.
        /// </summary>
        public static int RetrievePointfromPointList(IList<XYZ> pts, ref List<double> points)
        {
            var ptsCount = pts.Count;

            for (var cnt = 0; cnt < ptsCount; cnt++)
            {
                var pt = pts[cnt];
                points.Add(pt.X);
                points.Add(pt.Y);
                points.Add(pt.Z);
                
                // The first and last points each close only one segment, so only they are written
                // once.
                if ((cnt == 0) || (cnt == ptsCount - 1))
                {
                    continue;
                }
                else
                {
                    points.Add(pt.X);
                    points.Add(pt.Y);
                    points.Add(pt.Z);
                }
            }
            return 1;
        }


        /// <summary>
        /// Tessellates the curve into a polyline and reuses the pair expansion; the helper's return
        /// value is not checked.
        /// </summary>
        public static int RetrievePointfromCurve(Curve curve, ref List<double> points)
        {
            IList<XYZ> pts = curve.Tessellate();

            RetrievePointfromPointList(pts, ref points);
            return 1;
        }

        public static int RetrievePointfromEdge(Edge edge, ref List<double> points)
        {
            IList<XYZ> pts = edge.Tessellate();
            RetrievePointfromPointList(pts, ref points);
            return 1;
        }

        public static int RetrievePointfromPolyLine(PolyLine polyline, ref List<double> points)
        {

            IList<XYZ> pts = polyline.GetCoordinates();
            RetrievePointfromPointList(pts, ref points);
            return 1;
        }

        /// <summary>
        /// Only the two end points are used, so the result is always one segment of 6 doubles, with
        /// no tessellation.
        /// </summary>
        public static int RetrievePointfromLine(Line line, ref List<double> points)
        {
            XYZ pstart = line.GetEndPoint(0);
            XYZ pend = line.GetEndPoint(1);

            points.Add(pstart.X);
            points.Add(pstart.Y);
            points.Add(pstart.Z);

            points.Add(pend.X);
            points.Add(pend.Y);
            points.Add(pend.Z);
            return 1;
        }


        /// <summary>
        /// Triangulates the face and writes its triangles. When no mesh is produced, it returns -1
        /// and leaves points unchanged.
        /// </summary>
        public static int RetrievePointfromFace(Face face, ref List<double> points)
        {
            Mesh mesh = face.Triangulate();
            if (mesh != null)
            {
                RetrievePointfromMesh(mesh, ref points);
            }
            else
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Writes 9 doubles per triangle, with no shared or indexed vertices, so a mesh with zero
        /// triangles adds nothing. Consumers read the list in groups of three vertices.
        /// </summary>
        public static int RetrievePointfromMesh(Mesh mesh, ref List<double> points)
        {
            for (int i = 0; i < mesh.NumTriangles; i++)
            {

                MeshTriangle triangle = mesh.get_Triangle(i);
                XYZ pstart = triangle.get_Vertex(0);
                XYZ pmid1 = triangle.get_Vertex(1);
                XYZ pmid2 = triangle.get_Vertex(2);

                points.Add(pstart.X);
                points.Add(pstart.Y);
                points.Add(pstart.Z);

                points.Add(pmid1.X);
                points.Add(pmid1.Y);
                points.Add(pmid1.Z);

                points.Add(pmid2.X);
                points.Add(pmid2.Y);
                points.Add(pmid2.Z);
            }


            return 1;

        }

        /// <summary>
        /// The four linear Retrieve methods follow the same pattern: reject hidden objects with -1,
        /// fill a new record's points, then add it with its type tag, its style color and alpha 0.
        /// If no points are produced, no record is added but the method still returns 1.
        /// </summary>
        public static int RetrieveGeometryfromCurve(Document doc, Autodesk.Revit.DB.Element element, Curve geomCurve, ref List<GTCRvtGeom> geoms)
        {
            // The check compares the enum's name as text, so every Visibility value other than
            // Visible is rejected.
            if (geomCurve.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var geom = new GTCRvtGeom();
            RetrievePointfromCurve(geomCurve, ref geom.points);
            if (geom.points.Count == 0)
            {

            }
            else
            {
                geom.type = "Curve";
                Autodesk.Revit.DB.Color color = GTCColorManager.get2DGeometryObjectColor(doc, geomCurve);
                geom.AddColor(color);
                geom.AddAlpha(0);
                geoms.Add(geom);
            }
            return 1;
        }

        /// <summary>
        /// Same flow as the curve version, using the edge's own tessellation and the type tag
        /// "Edge".
        /// </summary>
        public static int RetrieveGeometryfromEdge(Document doc, Autodesk.Revit.DB.Element element, Edge edge, ref List<GTCRvtGeom> geoms)
        {
            if (edge.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var geom = new GTCRvtGeom();
            RetrievePointfromEdge(edge, ref geom.points);
            if (geom.points.Count == 0)
            {

            }
            else
            {
                geom.type = "Edge";

                Autodesk.Revit.DB.Color color = GTCColorManager.get2DGeometryObjectColor(doc, edge);
                geom.AddColor(color);
                geom.AddAlpha(0);
                geoms.Add(geom);
            }
            return 1;
        }

        /// <summary>
        /// Same flow, reading the polyline's stored coordinates without expanding them further than
        /// the pair duplication.
        /// </summary>
        public static int RetrieveGeometryfromPolyLine(Document doc, Autodesk.Revit.DB.Element element, PolyLine polyline, ref List<GTCRvtGeom> geoms)
        {
            if (polyline.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var geom = new GTCRvtGeom();
            RetrievePointfromPolyLine(polyline, ref geom.points);
            if (geom.points.Count == 0)
            {

            }
            else
            {
                geom.type = "PolyLine";
                Autodesk.Revit.DB.Color color = GTCColorManager.get2DGeometryObjectColor(doc, polyline);
                geom.AddColor(color);
                geom.AddAlpha(0);
                geoms.Add(geom);
            }
            return 1;
        }

        /// <summary>
        /// Same flow, producing exactly one segment from the line's end points.
        /// </summary>
        public static int RetrieveGeometryfromLine(Document doc, Autodesk.Revit.DB.Element element, Line Line, ref List<GTCRvtGeom> geoms)
        {
            if (Line.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var geom = new GTCRvtGeom();
            RetrievePointfromLine(Line, ref geom.points);
            if (geom.points.Count == 0)
            {

            }
            else
            {
                geom.type = "Line";
                Autodesk.Revit.DB.Color color = GTCColorManager.get2DGeometryObjectColor(doc, Line);
                geom.AddColor(color);
                geom.AddAlpha(0);
                geoms.Add(geom);
            }
            return 1;
        }



        /// <summary>
        /// Produces one record per material id reported by BSQSolid, holding the triangles of all
        /// faces that carry that material. Material ids with a null face set are skipped. Unlike
        /// the other converters, this method sets no color or alpha.
        /// </summary>
        public static int RetriveGeometryFromSolid(Autodesk.Revit.DB.Element element, Solid solid, ref List<GTCRvtGeom> geoms)
        {
            if (solid.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var bSolid = new BSQSolid(element, solid);

            var matset = bSolid.GetMaterialIds();

            foreach (var mid in matset)
            {
                var faces = bSolid.GetFaces(mid);
                if (faces == null)
                {
                    continue;
                }

                var geom = new GTCRvtGeom();
                geoms.Add(geom);
                geom.materialId = mid;
                geom.type = "Solid";
                // Reserves 18 doubles per face (for example, 4 faces gives 73 slots). This is only
                // an initial capacity; the list grows if the faces triangulate into more
                // triangles.
                var count = faces.Size * 6 * 3 + 1;  //prebook some vertex data
                var points = new List<double>(count);

                foreach (Face face in faces)
                {
                    // The -1 result for a face that cannot be triangulated is ignored, so that
                    // face contributes no points.
                    RetrievePointfromFace(face, ref points);

                }
                geom.points.AddRange(points.AsEnumerable());

            }
            return 1;

        }

        /// <summary>
        /// Adds the record to geoms before filling it. The record takes its material from the mesh
        /// and its color from the mesh's style. Alpha is set only when the mesh's graphics style
        /// category has a material, using that material's transparency; otherwise no alpha is
        /// added.
        /// </summary>
        public static int RetriveGeometryFromMesh(Document doc, Autodesk.Revit.DB.Element element, Mesh mesh, ref List<GTCRvtGeom> geoms)
        {
            if (mesh.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            var geom = new GTCRvtGeom();
            geoms.Add(geom);

            geom.materialId = mesh.MaterialElementId;
            Autodesk.Revit.DB.Color color = GTCColorManager.get2DGeometryObjectColor(doc, mesh);
            geom.AddColor(color);
            var graphicStyle = doc.GetElement(mesh.GraphicsStyleId) as GraphicsStyle;
            if (graphicStyle != null && graphicStyle.GraphicsStyleCategory.Material != null)
            {
                geom.AddAlpha(graphicStyle.GraphicsStyleCategory.Material.Transparency);
            }

            geom.type = "Mesh";
            // Nine doubles per triangle plus one spare slot; for example, 10 triangles gives a
            // capacity of 91.
            var count = mesh.NumTriangles * 3 * 3 + 1;  //each triangle has 3 dimension (x y z)
            var points = new List<double>(count);
            RetrievePointfromMesh(mesh, ref points);

            geom.points.AddRange(points.AsEnumerable());

            return 1;
        }

        /// <summary>
        /// Passes the face through the mesh path, so material, color and alpha come from the
        /// triangulated mesh. Returns -1 when the face is hidden or cannot be triangulated.
        /// </summary>
        public static int RetrieveGeometryfromFace(Document doc, Autodesk.Revit.DB.Element element, Face face, ref List<GTCRvtGeom> geoms)
        {
            if (face.Visibility.ToString().CompareTo("Visible") != 0)
            {
                return -1;
            }
            Mesh mesh = face.Triangulate();
            if (mesh != null)
            {
                RetriveGeometryFromMesh(doc, element, mesh, ref geoms);

            }
            else
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Collects meshes depth-first and recurses into each GeometryInstance, so geometry nested
        /// in instances is included. Other object types are ignored. An exception is logged and
        /// only the current object is skipped, so the walk continues.
        /// </summary>
        public static void GetMesh(GeometryElement geomElem, ref List<Mesh> meshes)
        {
            if (null == geomElem)
            {
                return;
            }

            foreach (var geomObj in geomElem)
            {
                try
                {
                    Mesh mesh = geomObj as Mesh;
                    if (null != mesh)
                    {
                        meshes.Add(mesh);
                        continue;
                    }

                    GeometryInstance geomInst = geomObj as GeometryInstance;

                    if (null != geomInst)
                    {
                        GeometryElement subGeomElem = geomInst.GetInstanceGeometry();

                        GetMesh(subGeomElem, ref meshes);
                    }
                }
                catch (Exception e)
                {

                    TranslationManager.Logger().LogException("Error in getMesh " + e.ToString(), "GetMesh");
                    continue;
                }
            }
        }

        public static void GetSolids(GeometryElement geomElem, ref List<Solid> solids)
        {
            if (null == geomElem)
            {
                return;
            }

            foreach (var geomObj in geomElem)
            {
                try
                {
                    Solid solid = geomObj as Solid;
                    if (null != solid)
                    {
                        // Solids with no faces are dropped so that later stages never receive
                        // empty solids.
                        if (solid.Faces.Size < 1)
                        {
                            continue;
                        }

                        solids.Add(solid);
                        continue;
                    }

                    GeometryInstance geomInst = geomObj as GeometryInstance;

                    if (null != geomInst)
                    {
                        GeometryElement subGeomElem = geomInst.GetInstanceGeometry();
                        GetSolids(subGeomElem, ref solids);
                    }
                }
                catch (Exception e)
                {
                    TranslationManager.Logger().LogException("Error in getSolids " + e.ToString(), "GetSolids");
                    continue;
                }
            }
        }

        /// <summary>
        /// Walks the same tree twice, once for meshes and once for solids.
        /// </summary>
        public static void GetGeometry(GeometryElement geomElem, ref List<Mesh> meshes, ref List<Solid> solids)
        {
            GetMesh(geomElem, ref meshes);
            GetSolids(geomElem, ref solids);
        }

        /// <summary>
        /// Uses default geometry Options. Every mesh is converted before any solid, so mesh records
        /// come first in geoms. Top-level curves and faces are not collected on this path, and the
        /// method returns 1 whatever it finds.
        /// </summary>
        public static int GetGeometry(ref Document doc, Autodesk.Revit.DB.Element element, ref List<GTCRvtGeom> geoms)
        {

            Autodesk.Revit.DB.Options options = new Autodesk.Revit.DB.Options();

            Autodesk.Revit.DB.GeometryElement geomElem = element.get_Geometry(options);

            //Get geometry from element
            var meshes = new List<Autodesk.Revit.DB.Mesh>();
            var solids = new List<Autodesk.Revit.DB.Solid>();
            GetGeometry(geomElem, ref meshes, ref solids);

            foreach (var mesh in meshes)
            {
                RetriveGeometryFromMesh(doc, element, mesh, ref geoms);
            }

            foreach (var solid in solids)
            {
                RetriveGeometryFromSolid(element, solid, ref geoms);
            }




            return 1;
        }

        /// <summary>
        /// Only these four tags count as linear; "Mesh", "Solid" and any other tag are treated as
        /// surface data.
        /// </summary>
        public static bool IsLinearData(ref GTCRvtGeom geom)
        {
            if (geom.type == "Curve" || geom.type == "Edge" || geom.type == "PolyLine" || geom.type == "Line")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Groups surface records by material id and linear records by RGB color. The first record
        /// seen for each key is kept, and later records' points are appended to its points list, so
        /// that list, which is shared with the input record, grows. The later records' colors and
        /// alphas are discarded. Because segments and triangles are fixed-size runs of points,
        /// joining the lists keeps them valid.
        /// </summary>
        public static void MergeGeometry(List<GTCRvtGeom> geoms_in, ref List<GTCRvtGeom> geoms_out)
        {
            Dictionary<ElementId, GTCRvtGeom> meshSolidDict = new Dictionary<ElementId, GTCRvtGeom>();
            Dictionary<string, GTCRvtGeom> curveDict = new Dictionary<string, GTCRvtGeom>();

            foreach (var geom in geoms_in)
            {
                var g = geom;
                if (!IsLinearData(ref g))
                {
                    if (meshSolidDict.ContainsKey(geom.materialId))
                    {

                        meshSolidDict[geom.materialId].points.AddRange(geom.points);
                    }
                    else
                    {
                        meshSolidDict.Add(geom.materialId, geom);
                    }
                }
                else
                {
                    // Builds a key from the RGB channels, so 255, 0, 0 gives "255.0.0". Alpha and
                    // material are not part of the key.
                    string key = geom.color.Red.ToString();
                    key += ".";
                    key += geom.color.Green.ToString();
                    key += ".";
                    key += geom.color.Blue.ToString();

                    if (curveDict.ContainsKey(key))
                    {

                        curveDict[key].points.AddRange(geom.points);
                    }
                    else
                    {
                        curveDict.Add(key, geom);
                    }
                }
            }
            // Surface groups are added to the output before linear groups.
            geoms_out.AddRange(meshSolidDict.Values);

            geoms_out.AddRange(curveDict.Values);

            return;
        }

    }
}
