/*
 * One object's data: runtime Id, class, product info, property sets and a hex color string.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ObjectProperties
    {
        public int Id { get; set; }
        public string Class { get; set; }
        public Product Product { get; set; }
        public List<PropertySet> Properties { get; set; }
        public string HexColor { get; set; }

    }
}
