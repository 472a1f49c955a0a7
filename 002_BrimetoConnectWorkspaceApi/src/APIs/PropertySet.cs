/*
 * Named group of Property entries, listed in ObjectProperties.Properties.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class PropertySet
    {
        public string Set { get; set; }

        public List<Property> Properties { get; set; }
    }
}
