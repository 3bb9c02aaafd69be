/*
 * Exception for client errors that can carry an optional numeric error number alongside the usual
 * message and inner exception. Only the constructors that take an int set GlobalErrorNumber and
 * all others leave it null, so handlers must check HasValue before reading it.
 */
using System;
using System.Runtime.Serialization;

namespace ElbeDor.Connector.VismaGlobal
{
    public class VismaGlobalClientException : Exception
    {
        public readonly int? GlobalErrorNumber;

        public VismaGlobalClientException()
        {
        }

        public VismaGlobalClientException(int globalErrorNumber)
        {
            GlobalErrorNumber = globalErrorNumber;
        }

        public VismaGlobalClientException(string message) : base(message)
        {
        }

        public VismaGlobalClientException(int globalErrorNumber, string message) : base(message)
        {
            GlobalErrorNumber = globalErrorNumber;
        }

        public VismaGlobalClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public VismaGlobalClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }
}
