// Stand-in for the Revit host API (Autodesk.Revit.DB units), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        /// <summary>
        /// These type id strings are this stub's own. Revit's unit ids carry an autodesk.unit
        /// prefix and a version suffix, so code that compares TypeId text will see other strings in
        /// Revit.
        /// </summary>
        public static ForgeTypeId Megapascals { get; } = new("unit:megapascals");
        public static ForgeTypeId Pascals { get; } = new("unit:pascals");
        public static ForgeTypeId PascalSeconds { get; } = new("unit:pascalSeconds");
        public static ForgeTypeId KilogramsPerCubicMeter { get; } = new("unit:kilogramsPerCubicMeter");
        public static ForgeTypeId InverseDegreesCelsius { get; } = new("unit:inverseDegreesCelsius");
        public static ForgeTypeId WattsPerMeterKelvin { get; } = new("unit:wattsPerMeterKelvin");
        public static ForgeTypeId JoulesPerGramDegreeCelsius { get; } = new("unit:joulesPerGramDegreeCelsius");
        public static ForgeTypeId JoulesPerGram { get; } = new("unit:joulesPerGram");
        public static ForgeTypeId NanogramsPerPascalSecondSquareMeter { get; } = new("unit:nanogramsPerPascalSecondSquareMeter");
        public static ForgeTypeId OhmMeters { get; } = new("unit:ohmMeters");
    }
}
