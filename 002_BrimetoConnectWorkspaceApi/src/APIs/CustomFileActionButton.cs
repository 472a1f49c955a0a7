/*
 * Pairs a FileActionButton with a FileActionMessage; FileActionConfig.ActionButton holds one.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class CustomFileActionButton
    {
        public FileActionButton Button { get;set; }
        public FileActionMessage Message { get; set; }
    }
}
