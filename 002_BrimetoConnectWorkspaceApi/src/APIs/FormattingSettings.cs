/*
 * Unit and number formatting held in ProjectSettings.Formatting: unit choices and decimal counts
 * for length, area, volume, mass and angle, plus generic decimals, all nullable.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FormattingSettings
    {
        public UnitSystem? UnitSystem { get; set; }
        public LengthUnit? LengthUnit { get; set; }
        public int? LengthDecimals { get; set; }
        public LengthFormatting? LengthFormatting { get; set; }
        public int? LengthFractions { get; set; }
        /// <summary>
        /// The LengthMeasurement fields repeat the unit, decimals, formatting and fractions choices
        /// of the Length fields as a second, independent set.
        /// </summary>
        public LengthUnit? LengthMeasurementUnit { get; set; }
        public int? LengthMeasurementDecimals { get; set; }
        public LengthFormatting? LengthMeasurementFormatting { get; set; }
        public int? LengthMeasurementFractions { get; set; }
        public AreaUnit? AreaUnit { get; set; }
        public int? AreaDecimals { get; set; }
        public VolumeUnit? VolumeUnit { get; set; }
        public int? VolumeDecimals { get; set; }
        public MassUnit? MassUnit { get; set; }
        public int? MassDecimals { get; set; }
        public AngleUnit? AngleUnit { get; set; }
        public int? AngleDecimals { get; set; }
        public int? GenericDecimals { get; set; }
    }
}
