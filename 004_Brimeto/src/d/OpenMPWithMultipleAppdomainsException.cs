/*
 * Exception type with no message of its own. The parameterless constructor leaves the message to
 * the System.Exception default, and the protected constructor supports deserialization.
 */
using System;
using System.Runtime.Serialization;

#nullable disable
namespace d
{
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
