// Stand-in for the Revit host API (Autodesk.Revit.UI commands an add-in can post), written from this project's callers;
// not the API itself.

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { TypeProperties }

    /// <summary>A host command by name; the names of the postable commands are their enum names here.</summary>
    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command.ToString());

        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
    }

    public partial class UIApplication
    {
        /// <summary>The commands posted, oldest first; nothing runs them here.</summary>
        internal List<RevitCommandId> PostedCommands { get; } = new();

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null;

        public void PostCommand(RevitCommandId commandId) => PostedCommands.Add(commandId);
    }
}
