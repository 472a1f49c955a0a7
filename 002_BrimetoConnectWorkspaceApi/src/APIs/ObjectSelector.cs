using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Chooses objects by model and runtime id, optionally filters them, and optionally sets their
    /// selection state. A null Selected leaves selection as it is.
    /// </summary>
    public class ObjectSelector
    {
        public List<ModelObjectIds> ModelObjectIds { get; set; } // Array of models including the runtime Ids of the objects to select/hide etc.

        public bool? Selected { get; set; } //New selection state for the entities

        public EntityParameter Parameter { get; set; } //Filter to apply on input objects (includes retrieval of the objects)

        [System.Obsolete]
        public ObjectOutputOptions Output { get; set; } //Signals function to retrieve each matching object with its properties
    }
}
