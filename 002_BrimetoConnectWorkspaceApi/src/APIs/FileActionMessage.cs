/*
 * Message text with a FileActionAlertType giving its kind.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FileActionMessage
    {
        public string Text { get; set; }

        public FileActionAlertType Type { get; set; }
    }
}
