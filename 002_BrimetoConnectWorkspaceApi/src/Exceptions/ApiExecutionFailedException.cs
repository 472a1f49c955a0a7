/*
 * Signals a failed API call: the message is the API name, and the cause is the inner exception.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class ApiExecutionFailedException : Exception
    {
        public ApiExecutionFailedException(string apiName, Exception innerException) : base(apiName, innerException)
        {
        }
    }
}
