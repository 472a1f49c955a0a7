/*
 * Explorer file entry: the ExplorerItem fields plus a list of thumbnail URLs, a status string and
 * a hash.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ConnectFile : ExplorerItem
    {
        public List<string> ThumbnailUrl { get; set; }
        public string Status { get; set; }
        public string Hash { get; set; }
    }
}
