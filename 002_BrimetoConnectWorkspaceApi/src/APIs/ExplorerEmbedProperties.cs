/*
 * Settings passed to EmbedApi.InitFileExplorer and ConfigFileExplorer: the project and folder ids,
 * a nullable Enable flag for each explorer feature, and a list of file types to filter by.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ExplorerEmbedProperties
    {
        public string ProjectId { get; set; }
        public string FolderId { get; set; }
        public bool? EnableSelect { get; set; }
        public bool? EnableAdd { get; set; }
        public bool? EnableExplorerKebabMenu { get; set; }
        public bool? EnableUploadFiles { get; set; }
        public bool? EnableCreateFolder { get; set; }
        public bool? EnableExplorerAllProjects { get; set; }
        public List<string> FileTypeFilter { get; set; }
    }
}
