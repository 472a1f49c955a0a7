/*
 * LineMarkup with a Text string attached.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class TextMarkup: LineMarkup
    {
        public string Text { get; set; }
    }
}
