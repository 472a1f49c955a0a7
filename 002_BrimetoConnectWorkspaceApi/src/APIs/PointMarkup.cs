/*
 * Markup at a single point, given by its Start pick.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class PointMarkup : Markup {
        public MarkupPick Start { get; set; }
    }
}
