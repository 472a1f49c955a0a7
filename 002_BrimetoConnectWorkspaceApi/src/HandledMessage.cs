/*
 * Immutable value pairing a message type with its workspace API response, both set once at
 * construction.
 */
using Brimeto.Connect.WorkspaceApi.Models;

namespace Brimeto.Connect.WorkspaceApi
{
    public readonly struct HandledMessage
    {
        /// <summary>
        /// Both arguments are stored exactly as given, with no null or validity checks.
        /// </summary>
        public HandledMessage(
            MessageType messageType,
            WorkspaceApiResponseMessage response)
        {
            MessageType = messageType;
            Response = response;
        }

        public MessageType MessageType { get; }

        public WorkspaceApiResponseMessage Response { get; }
    }
}
