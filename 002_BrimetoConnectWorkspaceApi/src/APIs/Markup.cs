/*
 * Base class carrying the optional Id and the Color shared by the markup types.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Markup
    {
        public int? Id { get; set; }
        public ColorRGBA Color { get; set; }

    }
}
