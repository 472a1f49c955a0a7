/*
 * Derives from Markup directly rather than LineMarkup, yet also has Start and End.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class SlopeMeasurementMarkup : Markup
    {
        public MarkupPick Start { get; set; }
        public MarkupPick End { get; set; }
    }
}
