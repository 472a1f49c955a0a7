/*
 * Markup made of a list of LineMarkup segments.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FreelineMarkup : Markup
    {
        public List<LineMarkup> Lines { get; set; }
    }
}
