/*
 * Table column: the Label shown for a Field, with optional grouping, sorting and aggregation
 * settings.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Column
    {
        public string Label { get; set; }
        public string Field { get; set; }
        public bool? Grouped { get; set; }
        public SortDirection? SortDirection { get; set; }
        public bool? Aggregated { get; set; }
    }
}
