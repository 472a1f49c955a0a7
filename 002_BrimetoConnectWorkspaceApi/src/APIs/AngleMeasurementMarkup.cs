/*
 * Markup for angle measurements: an optional XYZ position plus Start and End picks, with Id and
 * Color inherited.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class AngleMeasurementMarkup : Markup
    {
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public double? PositionZ { get; set; }

        public MarkupPick Start { get; set; }
        public MarkupPick End { get; set; }
    }
}
