#region Imports

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

#endregion

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions
{
    /// <summary>
    /// Extension methods for Revit API objects
    /// </summary>
    public static class RevitExtensions
    {
        #region Constants

        private const double Epsilon = 1e-10;

        #endregion

        #region Document Extensions

        /// <summary>
        /// Queries elements in a document with automatic disposal
        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="document">Revit document</param>
        /// <param name="query">Query function</param>
        /// <returns>Query result</returns>
        public static T Query<T>(this Document document, Func<FilteredElementCollector, T> query)
        {
            // The collector is disposed as soon as the query returns. A query that returns a lazy
            // enumerable without ToList or FirstOrDefault would then be enumerated against a
            // disposed collector.
            using var collector = new FilteredElementCollector(document);
            return query(collector);
        }

        #endregion

        #region Transform Extensions

        /// <summary>
        /// Gets the plane from a transform
        /// </summary>
        /// <param name="transform">Transform</param>
        /// <returns>Plane</returns>
        public static Plane GetPlane(this Transform transform)
        {
            return Plane.CreateByOriginAndBasis(
                transform.Origin,
                transform.BasisX,
                transform.BasisY);
        }

        /// <summary>
        /// Sanitizes a plane's normal by removing floating-point noise
        /// </summary>
        /// <param name="plane">Input plane</param>
        /// <returns>Sanitized plane</returns>
        public static Plane SanitizeNormal(this Plane plane)
        {
            // Components with a magnitude below 1e-10 are set to exactly zero, so a normal like
            // (1e-12, 0, 1) becomes (0, 0, 1) and produces a stable plane key.
            double nx = Math.Abs(plane.Normal.X) < Epsilon ? 0.0 : plane.Normal.X;
            double ny = Math.Abs(plane.Normal.Y) < Epsilon ? 0.0 : plane.Normal.Y;
            double nz = Math.Abs(plane.Normal.Z) < Epsilon ? 0.0 : plane.Normal.Z;

            return Plane.CreateByNormalAndOrigin(new XYZ(nx, ny, nz), plane.Origin);
        }

        /// <summary>
        /// Determines whether a list of 3D points follows clockwise order
        /// </summary>
        /// <param name="plane">Plane the points lie in</param>
        /// <param name="points">Points to test</param>
        /// <returns>True if clockwise</returns>
        public static bool IsClockwiseOrder(this Plane plane, List<XYZ> points)
        {
            var normal = plane.Normal;
            var sum = XYZ.Zero;
            int count = points.Count;

            for (int i = 0; i < count; i++)
            {
                var p0 = points[i];
                var p1 = points[(i + 1) % count];
                // This sums the cross products of the vertices taken as position vectors, which
                // gives twice the polygon's vector area. The result does not depend on where the
                // origin is placed.
                sum += p0.CrossProduct(p1);
            }

            // A zero sum, which happens with fewer than 3 points or collinear points, cannot be
            // normalized. A polygon perpendicular to the plane gives a dot product of 0 and counts
            // as clockwise.
            return sum.Normalize().DotProduct(normal.Normalize()) <= 0;
        }

        /// <summary>
        /// Builds a key for plane comparison
        /// </summary>
        /// <param name="plane">Revit plane</param>
        /// <returns>String key for comparison</returns>
        public static string BuildPlaneKey(this Plane plane)
        {
            var normal = plane.Normal;
            var origin = plane.Origin;
            var xVec = plane.XVec;
            // d is the signed distance of the plane from the model origin along the normal, so two
            // planes with the same normal but different origins in the same plane get the same
            // key.
            var d = (normal.X * origin.X) + (normal.Y * origin.Y) + (normal.Z * origin.Z);

            string[] comps =
            {
                Math.Round(normal.X, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(normal.Y, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(normal.Z, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(d, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(xVec.X, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(xVec.Y, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(xVec.Z, 4).ToString("F4", CultureInfo.InvariantCulture)
            };

            // The key includes XVec, so coincident planes whose in-plane X axes differ get
            // different keys. Values are rounded to 4 decimals in invariant culture, so for
            // example 0.99999 becomes "1.0000".
            return string.Join("|", comps);
        }

        #endregion

        #region Vertex Extensions

        /// <summary>
        /// Transforms a list of vertices using a Revit transform
        /// </summary>
        /// <param name="vertices">Vertices to transform</param>
        /// <param name="transform">Transform to apply</param>
        /// <returns>Transformed vertices</returns>
        public static List<XYZ> Transform(this List<XYZ> vertices, Transform transform)
        {
            try
            {
                return vertices.Select(v => transform.OfPoint(v)).ToList();
            }
            catch
            {
                // If any point fails to transform, the whole input list is returned unchanged, so
                // the caller cannot tell whether the transform was applied.
                return vertices;
            }
        }

        #endregion

        #region PublishExtensions

        public static string FindRvtPathForPublish(this Document document, string tempDir, string outputFileName)
        {
            // A document that already has a path is saved in place and that path is returned, so
            // tempDir and outputFileName are ignored in that case.
            if (!string.IsNullOrWhiteSpace(document.PathName))
            {
                document.Save();
                return document.PathName;
            }

            // Only the file name of outputFileName is kept, with its extension replaced by .rvt.
            // For example, "out/model.trb" becomes "model.rvt" inside tempDir.
            string safeModelName = Path.GetFileNameWithoutExtension(outputFileName) + ".rvt";
            string savedRvt = Path.Combine(tempDir, safeModelName);

            var saveOptions = new SaveAsOptions
            {
                OverwriteExistingFile = true,
                MaximumBackups = 1
            };

            // A workshared document saved to a new path is saved as a central model.
            if (document.IsWorkshared)
                saveOptions.SetWorksharingOptions(
                    new WorksharingSaveAsOptions { SaveAsCentral = true });

            document.SaveAs(savedRvt, saveOptions);
            return savedRvt;
        }

        public static View3D FindPublishView(this Document document, View activeView)
        {
            // The active view is used only when it is a non-template 3D view; otherwise the first
            // non-template 3D view in the document is taken.
            if (activeView is View3D view3D && !view3D.IsTemplate)
                return view3D;

            var foundView = document.Query(fec =>
                fec.OfClass(typeof(View3D))
                   .Cast<View3D>()
                   .FirstOrDefault(view => !view.IsTemplate));

            return foundView
                ?? throw new InvalidOperationException(
                    "No non-template 3D view is available for TRB publish.");
        }

        #endregion
    }
}
