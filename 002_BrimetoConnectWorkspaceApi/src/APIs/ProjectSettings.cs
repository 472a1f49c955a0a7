/*
 * Project settings, holding only the FormattingSettings.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ProjectSettings
    {
        public FormattingSettings Formatting { get; set; }
    }
}
