/*
 * Exception that can be raised with or without a message; it adds no fields of its own.
 */
using System;

namespace Brimeto.Connect.WorkspaceApi.Exceptions
{
    public class NoFunctionSignatureFoundException : Exception
    {
        public NoFunctionSignatureFoundException() : base()
        {
        }

        public NoFunctionSignatureFoundException(string message) : base(message)
        {
        }
    }
}
