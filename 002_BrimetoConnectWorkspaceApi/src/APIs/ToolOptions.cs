/*
 * Tool options: an optional ToolInstruction and a list of snap type names.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ToolOptions
    {
        public ToolInstruction Instruction { get; set; }
        public List<string> SnapTypes { get; set; }
    }
}
