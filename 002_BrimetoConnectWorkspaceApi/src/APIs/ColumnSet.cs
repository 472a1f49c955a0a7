/*
 * Named list of Column definitions, used as DataTableConfig.ColumnSet.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ColumnSet
    {
        public string Name { get; set; }
        public List<Column> Columns { get; set; }
    }
}
