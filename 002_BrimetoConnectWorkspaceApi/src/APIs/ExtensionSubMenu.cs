/*
 * Submenu item under ExtensionMainMenu: a command with its title and icon.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ExtensionSubMenu
    {
        public string Command { get; set; }
        public string Title { get; set; }

        public string Icon { get; set; }
    }
}
