/*
 * Arrow markup that adds no members, so its shape is LineMarkup's Start and End.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ArrowMarkup: LineMarkup
    {
    }
}
