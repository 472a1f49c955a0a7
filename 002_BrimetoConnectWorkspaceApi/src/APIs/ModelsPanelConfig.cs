/*
 * Models panel settings holding a single ModelsPanelMode value.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ModelsPanelConfig
    {
        public ModelsPanelMode Mode { get; set; }
    }
}
