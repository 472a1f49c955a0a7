/*
 * Markup between two MarkupPick points; base of ArrowMarkup, TextMarkup and MeasurementMarkup.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class LineMarkup: Markup
    {
        public MarkupPick Start { get; set; }
        public MarkupPick End { get; set; }
    }
}
