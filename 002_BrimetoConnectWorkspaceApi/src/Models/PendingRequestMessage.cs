/*
 * Links a request id to the completion source that its awaiting caller holds.
 */
using System.Threading.Tasks;

namespace Brimeto.Connect.WorkspaceApi.Models
{
    public class PendingRequestMessage
    {
        public int RequestId { get; set; }
        public TaskCompletionSource<bool> TaskSource { get; set; }
    }
}
