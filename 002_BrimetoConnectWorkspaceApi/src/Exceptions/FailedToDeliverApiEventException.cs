/*
 * Signals that an event message could not be delivered, naming the event in its text.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class FailedToDeliverApiEventException : Exception
    {
        public FailedToDeliverApiEventException(string eventName) : base($"Failed to deliver event '{eventName}'")
        {
        }
    }
}
