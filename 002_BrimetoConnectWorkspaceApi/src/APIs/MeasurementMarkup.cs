/*
 * LineMarkup with an extra pair of main line start and end picks.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class MeasurementMarkup:LineMarkup
    {

        public MarkupPick MainLineStart { get; set; }
        public MarkupPick MainLineEnd { get; set; }
    }
}
