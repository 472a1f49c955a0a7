using System;

namespace Brimeto.Connect.WorkspaceApi.Interfaces
{
    /// <summary>
    /// A window taking part in a Workspace API connection, with the id its messages are logged under.
    /// </summary>
    public interface IWindowContainer<TWindow>
    {
        TWindow Window { get; }
        Guid WindowId { get; }
    }
}
