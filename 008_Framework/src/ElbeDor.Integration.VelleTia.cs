using System;
using System.Runtime.Serialization;

namespace ElbeDor.Integration
{
    public class Dalveren3ToGalbemexGlobalException : System.Exception
    {
        public Dalveren3ToGalbemexGlobalException()
        {
        }

        public Dalveren3ToGalbemexGlobalException(string message) : base(message)
        {
        }

        public Dalveren3ToGalbemexGlobalException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        public Dalveren3ToGalbemexGlobalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
