/*
 * Feature switches for the embedded project list: a region string, nullable flags for new, clone,
 * leave, thumbnail and view mode, and the column names to list.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ProjectEmbedFeatures
    {
        public string EnableRegion { get; set; }
        public bool? EnableNewProject { get; set; }
        public bool? EnableCloneProject { get; set; }
        public bool? EnableLeaveProject { get; set; }
        public bool? EnableThumbnail { get; set; }
        public bool? EnableViewMode { get; set; }
        public List<string> ProjectsListColumns { get; set; }
    }
}
