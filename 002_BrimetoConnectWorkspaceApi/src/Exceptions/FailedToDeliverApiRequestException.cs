/*
 * Signals that an API request could not be delivered, naming the API in its text.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class FailedToDeliverApiRequestException : Exception
    {
        public FailedToDeliverApiRequestException(string apiName) : base($"Failed to deliver api request '{apiName}'")
        {
        }
    }
}
