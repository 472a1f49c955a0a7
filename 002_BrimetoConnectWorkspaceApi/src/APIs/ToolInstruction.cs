/*
 * Tool instruction: title, text and an integer Timeout.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ToolInstruction
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public int Timeout { get; set; }
    }
}
