namespace Brimeto.Connect.WorkspaceApi
{
    /// <summary>
    /// Kind of an incoming Workspace API message, as ParseBaseMessage classifies it.
    /// </summary>
    public enum MessageType
    {
        ConnectResponse,
        FunctionResponse,
        FunctionRequest,
        Event
    }
}
