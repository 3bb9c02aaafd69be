using System;
using System.Runtime.Serialization;

namespace ElbeDor.Connector.GalbemexGlobal
{
    public class GalbemexGlobalClientException : Exception
    {
        public readonly int? GlobalErrorNumber;

        public GalbemexGlobalClientException()
        {
        }

        public GalbemexGlobalClientException(int globalErrorNumber)
        {
            GlobalErrorNumber = globalErrorNumber;
        }

        public GalbemexGlobalClientException(string message) : base(message)
        {
        }

        public GalbemexGlobalClientException(int globalErrorNumber, string message) : base(message)
        {
            GlobalErrorNumber = globalErrorNumber;
        }

        public GalbemexGlobalClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public GalbemexGlobalClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }
}
