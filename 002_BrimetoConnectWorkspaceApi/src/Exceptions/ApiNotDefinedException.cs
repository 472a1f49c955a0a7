/*
 * Signals an API that is not defined; the name alone is the message.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class ApiNotDefinedException : Exception
    {
        public ApiNotDefinedException(string apiName) : base(apiName) {
        }
    }

}
