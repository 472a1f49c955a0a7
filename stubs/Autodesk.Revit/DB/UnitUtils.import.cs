// Stand-in for the Revit host API (Autodesk.Revit.DB units), written from this project's callers; not the API itself.
// The internal units here are this stand-in's own: feet for lengths, the SI unit for everything else.

namespace Autodesk.Revit.DB
{
    public static partial class UnitUtils
    {
        /// <summary>How many internal units one of the unit is.</summary>
        private static double Factor(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Feet) return 1.0;
            if (unit == UnitTypeId.Inches) return 1.0 / 12.0;
            if (unit == UnitTypeId.Millimeters) return 1.0 / 304.8;
            if (unit == UnitTypeId.Megapascals) return 1e6;
            if (unit == UnitTypeId.JoulesPerGramDegreeCelsius || unit == UnitTypeId.JoulesPerGram) return 1000.0;
            if (unit == UnitTypeId.NanogramsPerPascalSecondSquareMeter) return 1e-12;
            if (unit == UnitTypeId.Pascals || unit == UnitTypeId.PascalSeconds || unit == UnitTypeId.KilogramsPerCubicMeter
                || unit == UnitTypeId.InverseDegreesCelsius || unit == UnitTypeId.WattsPerMeterKelvin || unit == UnitTypeId.OhmMeters)
                return 1.0;
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The unit {unit} cannot be converted.");
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        /// <summary>From one unit to another, through the internal units.</summary>
        public static double Convert(double value, ForgeTypeId currentUnit, ForgeTypeId desiredUnit) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnit), desiredUnit);
    }
}
