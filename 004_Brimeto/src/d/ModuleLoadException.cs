/*
 * Exception type whose constructors all forward to System.Exception; it is the base of
 * ModuleLoadExceptionHandlerException.
 */
using System;
using System.Runtime.Serialization;

#nullable disable
namespace d
{
    [Serializable]
    internal class ModuleLoadException : System.Exception
    {
        /// <summary>
        /// Message text for a second failure that happens after the primary load failure. Being
        /// public, it can be used by other code as a message prefix.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }

        public ModuleLoadException(string message, System.Exception innerException)
          : base(message, innerException)
        {
        }

        public ModuleLoadException(string message)
          : base(message)
        {
        }
    }
}
