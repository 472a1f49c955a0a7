/*
 * Object runtime ids within one model, with an optional Recursive flag.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ModelObjectIds
    {
        public string ModelId { get; set; }
        public List<int> ObjectRuntimeIds { get; set; }
        public bool? Recursive { get; set; }
    }
}
