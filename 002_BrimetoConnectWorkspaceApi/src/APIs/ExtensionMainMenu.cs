/*
 * Main menu entry of an extension: title, icon and command string, with a sequence of
 * ExtensionSubMenu items.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ExtensionMainMenu
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Command { get; set; }
        public IEnumerable<ExtensionSubMenu> SubMenus { get; set; }
    }
}
