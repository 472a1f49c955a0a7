/*
 * Converts Revit points from millimetres to feet by dividing each coordinate by 304.8, so (609.6,
 * 0, 304.8) becomes (2, 0, 1).
 */
using Autodesk.Revit.DB;

namespace WelleVia.Utils.Revit
{
    public static class UnitConverters
    {
        private const double MillimetersPerFoot = 304.8;

        public static XYZ MmToFeet(XYZ point)
        {
            return new XYZ(point.X / MillimetersPerFoot, point.Y / MillimetersPerFoot, point.Z / MillimetersPerFoot);
        }
    }
}
