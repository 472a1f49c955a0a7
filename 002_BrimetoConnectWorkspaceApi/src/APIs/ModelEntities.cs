/*
 * A model id with a list of integer entity ids.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ModelEntities
    {
        public string ModelId { get; set; }
        public List<int> EntityIds { get; set; }
    }
}
