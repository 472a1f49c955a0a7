/*
 * Exception whose message is supplied entirely by the caller.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class NoAddressDefinedException : Exception
    {
        public NoAddressDefinedException(string message) : base(message)
        {
        }
    }
}
