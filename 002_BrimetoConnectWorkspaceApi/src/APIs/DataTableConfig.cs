/*
 * Data table settings: Show is a plain bool that defaults to false, while Mode and ColumnSet are
 * optional.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class DataTableConfig
    {
        public bool Show { get; set; }
        
        public DataTableMode? Mode { get; set; }
        public ColumnSet ColumnSet { get; set; }
    }
}
