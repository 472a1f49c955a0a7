/*
 * Exception that carries two failures: the primary one as InnerException and a second one as
 * NestedException. ToString lays both out in labeled primary and nested blocks after the type and
 * message. The serialization constructor and GetObjectData use the same key for NestedException,
 * so it survives a round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

#nullable disable
namespace d
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        /// <summary>
        /// Second failure kept next to the primary InnerException; it may be null.
        /// </summary>
        private System.Exception nestedException;

        protected ModuleLoadExceptionHandlerException(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context)
        {
            string index = "NestedException";
            Type type = typeof(System.Exception);
            // Reads back what GetObjectData wrote; the key and the System.Exception type must
            // match the ones used there.
            NestedException = (System.Exception)info.GetValue(index, type);
            GC.KeepAlive((object)this);
        }

        public ModuleLoadExceptionHandlerException(
          string message,
          System.Exception innerException,
          System.Exception nestedException)
          : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get => this.nestedException;
            set => this.nestedException = value;
        }

        /// <summary>
        /// A null inner exception, nested exception or message becomes an empty string, so a
        /// missing part leaves its block empty instead of failing.
        /// </summary>
        public override string ToString()
        {
            string str1;
            if (this.InnerException != null)
                str1 = this.InnerException.ToString();
            else
                str1 = string.Empty;
            string str2;
            if (this.NestedException != null)
                str2 = this.NestedException.ToString();
            else
                str2 = string.Empty;
            object[] objArray = new object[4];
            Type type = this.GetType();
            objArray[0] = (object)type;
            string str3;
            if (this.Message != null)
                str3 = this.Message;
            else
                str3 = string.Empty;
            objArray[1] = (object)str3;
            string str4;
            if (str1 != null)
                str4 = str1;
            else
                str4 = string.Empty;
            objArray[2] = (object)str4;
            string str5;
            if (str2 != null)
                str5 = str2;
            else
                str5 = string.Empty;
            objArray[3] = (object)str5;
            // Placeholders: {0} is the runtime type, {1} the message, {2} the primary exception
            // text and {3} the nested exception text.
            string str6 = string.Format("\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n", objArray);
            GC.KeepAlive((object)this);
            return str6;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            Type type = typeof(System.Exception);
            System.Exception nestedException = this.NestedException;
            // Stored as System.Exception so the serialization constructor can request that type; a
            // null nested exception is stored as null.
            info.AddValue("NestedException", (object)nestedException, type);
            GC.KeepAlive((object)this);
        }
    }
}
