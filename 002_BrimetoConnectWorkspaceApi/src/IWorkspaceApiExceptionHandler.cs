using System;

namespace Brimeto.Connect.WorkspaceApi
{
    /// <summary>
    /// Receives every exception the client catches while handling or delivering Workspace API messages.
    /// </summary>
    public interface IWorkspaceApiExceptionHandler
    {
        void OnException(Exception e);
    }
}
