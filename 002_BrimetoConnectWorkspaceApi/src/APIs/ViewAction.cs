/*
 * Pairs a ViewActionType with the ViewSpec it applies to.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ViewAction
    {
        public ViewActionType Action { get; set; }
        public ViewSpec View { get; set; }
    }
}
