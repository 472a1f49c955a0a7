/*
 * Objects of one model, each given as an ObjectProperties entry.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    
    public class ModelObjects
    {
        public string ModelId { get; set; }
        public List<ObjectProperties> Objects { get; set; }
    }
}
