/*
 * Pairs a window Guid with the connect request message meant for it.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Models
{
    public class PendingConnectRequest
    {
        public Guid WindowId { get; set; }
        public WorkspaceApiRequestMessage Message { get; set; } 
    }
}
