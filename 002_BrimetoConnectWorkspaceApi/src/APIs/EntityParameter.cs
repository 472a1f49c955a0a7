using System;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Object filter. Class is matched as a regular expression. Properties is obsolete and dynamic,
    /// so its shape is not checked.
    /// </summary>
    public class EntityParameter
    {
        public string Class { get; set; } //Class field value for the filtering (Retrieves the entities matching the regular expression provided)

        [Obsolete]
        public dynamic Properties { get; set; } //String array of Property/Parameter names (default to all) to include in output
    }
}
