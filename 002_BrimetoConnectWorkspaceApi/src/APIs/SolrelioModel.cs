/*
 * Model to add to the viewer: an Id, TrbBlob bytes and a TrbBlobFromId string, a placement,
 * fit-to-view, visibility and clipping flags, an object selector and a dynamic color.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class SolrelioModel
    {

        public string Id { get; set; } // ID or unique name of the model, generated if missing
        public byte[] TrbBlob { get; set; }

        public string TrbBlobFromId { get; set; }

        public ModelPlacement Placement { get; set; }

        public bool? FitToView { get; set; }

        public bool? Visible { get; set; }

        public bool? Clippable { get; set; }

        public ObjectSelector Selector { get; set; }

        public dynamic Color { get; set; }

    }
}
