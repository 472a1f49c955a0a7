/*
 * A class, not an interface: a Source string and a list of ConnectFile.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class IFileCustomActionData
    {
        public string Source { get; set; }
        public List<ConnectFile> Files { get; set; }
    }
}
