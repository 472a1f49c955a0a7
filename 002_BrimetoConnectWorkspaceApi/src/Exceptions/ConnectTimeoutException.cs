/*
 * Signals that Connect() got no reply before its timeout, with a fixed message.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class ConnectTimeoutException : Exception
    {
        public ConnectTimeoutException() : base("Connect() request timed out. Is Connect Web initialized?")
        {
        }
    }
}
