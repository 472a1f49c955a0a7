/*
 * Measures a roof element from its fine-detail geometry: total solid volume, the area of its
 * upward-facing planar faces, their plan-projected area, each such face's slope in degrees, and a
 * bounding box from planar-face vertices. Measure fetches the geometry and hands one Accumulator
 * by reference to Accumulate, which recurses through geometry instances so nested geometry adds
 * into the same totals. Only solids with volume above 1e-9 count, and only planar faces feed the
 * box and the top-face figures.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

internal static class RoofMeasurer
{
    /// <summary>
    /// Least normal Z for a face to count as a top face; acos(0.05) is about 87.1 degrees, so
    /// near-vertical, vertical and downward faces are left out.
    /// </summary>
    private const double UpwardNormalZ = 0.05;

    public static Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofMeasurement Measure(Autodesk.Revit.DB.Element roof)
    {
        RoofMeasurer.Accumulator accumulator;
        accumulator.projected = 0.0;
        accumulator.top = 0.0;
        accumulator.volume = 0.0;
        accumulator.slopes = new System.Collections.Generic.List<double>();
        accumulator.faces = new System.Collections.Generic.List<Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofTopFace>();
        // Sentinels so the first vertex seen sets both corners; they stay in place when no planar
        // face is found.
        accumulator.min = new double[3]
        {
            double.MaxValue,
            double.MaxValue,
            double.MaxValue
        };
        accumulator.max = new double[3]
        {
            double.MinValue,
            double.MinValue,
            double.MinValue
        };
        Autodesk.Revit.DB.Element element = roof;
        Autodesk.Revit.DB.Options options = new Autodesk.Revit.DB.Options
        {
            DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine
        };
        using Autodesk.Revit.DB.GeometryElement geometryElement = element.get_Geometry(options);
        if (geometryElement is not null)
        {
            Accumulate(geometryElement, ref accumulator);
        }
        // Volume only grows from solids above 1e-9, so zero means no solid was counted; the box
        // then reports zeros instead of the sentinels, and the slope list is empty.
        if (accumulator.volume <= 0.0)
        {
            return new Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofMeasurement(0.0, 0.0, 0.0, new Tekla.Common.Geometry.Vector3(0.0, 0.0, 0.0), new Tekla.Common.Geometry.Vector3(0.0, 0.0, 0.0), accumulator.slopes);
        }
        return new Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofMeasurement(
            accumulator.projected,
            accumulator.top,
            accumulator.volume,
            new Tekla.Common.Geometry.Vector3(accumulator.min[0], accumulator.min[1], accumulator.min[2]),
            new Tekla.Common.Geometry.Vector3(accumulator.max[0], accumulator.max[1], accumulator.max[2]),
            accumulator.slopes)
        {
            TopFaces = accumulator.faces
        };
    }

    /// <summary>
    /// The accumulator is a struct, so it goes by ref: the recursion must add into the caller's
    /// totals rather than into a copy.
    /// </summary>
    private static void Accumulate(Autodesk.Revit.DB.GeometryElement elements, ref RoofMeasurer.Accumulator accumulator)
    {
        foreach (Autodesk.Revit.DB.GeometryObject geometryObject in elements)
        {
            if (geometryObject is Autodesk.Revit.DB.GeometryInstance geometryInstance)
            {
                using Autodesk.Revit.DB.GeometryElement geometryElement = geometryInstance.GetInstanceGeometry();
                Accumulate(geometryElement, ref accumulator);
                continue;
            }
            if (geometryObject is not Autodesk.Revit.DB.Solid solid || !(solid.Volume > 1E-09))
            {
                continue;
            }
            accumulator.volume += solid.Volume;
            foreach (object face in solid.Faces)
            {
                if (face is not Autodesk.Revit.DB.PlanarFace planarFace)
                {
                    continue;
                }
                // The box comes from triangulated vertices of planar faces only; curved faces do
                // not widen it.
                foreach (Autodesk.Revit.DB.XYZ vertex in planarFace.Triangulate().Vertices)
                {
                    accumulator.min[0] = System.Math.Min(accumulator.min[0], vertex.X);
                    accumulator.min[1] = System.Math.Min(accumulator.min[1], vertex.Y);
                    accumulator.min[2] = System.Math.Min(accumulator.min[2], vertex.Z);
                    accumulator.max[0] = System.Math.Max(accumulator.max[0], vertex.X);
                    accumulator.max[1] = System.Math.Max(accumulator.max[1], vertex.Y);
                    accumulator.max[2] = System.Math.Max(accumulator.max[2], vertex.Z);
                }
                double z = planarFace.FaceNormal.Z;
                if (z > UpwardNormalZ)
                {
                    accumulator.top += planarFace.Area;
                    // Area times the normal's Z is the face's plan projection: a 10 sq ft face
                    // with Z 0.5 projects to 5 and has a 60 degree slope.
                    accumulator.projected += planarFace.Area * z;
                    // Z is clamped to 1 so rounding just above 1 cannot make Acos return NaN.
                    accumulator.slopes.Add(System.Math.Acos(System.Math.Min(1.0, z)) * 180.0 / System.Math.PI);
                    accumulator.faces.Add(new Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofTopFace(new Tekla.Common.Geometry.Vector3(planarFace.FaceNormal.X, planarFace.FaceNormal.Y, planarFace.FaceNormal.Z), new Tekla.Common.Geometry.Vector3(planarFace.Origin.X, planarFace.Origin.Y, planarFace.Origin.Z), planarFace.Area * z));
                }
            }
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct Accumulator
    {
        public double volume;

        public double[] min;

        public double[] max;

        public double top;

        public double projected;

        public System.Collections.Generic.List<double> slopes;

        public System.Collections.Generic.List<Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.RoofTopFace> faces;
    }
}
