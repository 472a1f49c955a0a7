/*
 * Display settings: ghost, transparent and wireframe modes, a transparency level, flags enabling
 * the New, Pending, Critical, Resolved, Ignored, Notes and Documents categories, element types,
 * per-element entries and the models they apply to.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Presentation
    {
        public bool? Ghost { get; set; } //Relevant for RHINO only
        public bool? Transparent { get; set; }
        public bool? Wireframe { get; set; }
        public double? TransparencyLevel { get; set; }
        public bool? IsNewEnabled { get; set; }
        public bool? IsPendingEnabled { get; set; }
        public bool? IsCriticalEnabled { get; set; }
        public bool? IsResolvedEnabled { get; set; }
        public bool? IsIgnoredEnabled { get; set; }
        public bool? IsNotesEnabled { get; set; }
        public bool? IsDocumentsEnabled { get; set; }
        public List<ElementType> ElementTypes { get; set; }
        public List<Element> Elements { get; set; }
        public List<string> ApplyToModels { get; set; }
    }
}
