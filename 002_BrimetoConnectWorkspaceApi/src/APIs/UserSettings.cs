/*
 * User settings: a background color value and a language string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class UserSettings
    {
        public UserBackgroundColor BackgroundColor { get; set; }
        public string Language { get; set; }
    }
}
