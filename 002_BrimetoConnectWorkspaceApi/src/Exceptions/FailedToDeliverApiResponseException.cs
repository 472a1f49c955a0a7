/*
 * Signals that a response to an API request could not be delivered, naming the API in it.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class FailedToDeliverApiResponseException : Exception
    {
        public FailedToDeliverApiResponseException(string apiName) : base($"Failed to deliver response for api request '{apiName}'")
        {
        }
    }
}
