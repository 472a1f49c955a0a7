/*
 * Title and Entities are public fields, not properties like the other types use.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class PropertyPanelData
    {
        public string Title;
        public string[] Entities;
    }
}
