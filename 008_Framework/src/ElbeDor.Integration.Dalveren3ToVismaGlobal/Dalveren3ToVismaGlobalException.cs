/*
 * Defines an exception type for this integration that adds no state of its own; each constructor
 * passes its arguments unchanged to System.Exception.
 */
using System;
using System.Runtime.Serialization;

namespace ElbeDor.Integration
{
    public class Dalveren3ToVismaGlobalException : System.Exception
    {
        public Dalveren3ToVismaGlobalException()
        {
        }

        public Dalveren3ToVismaGlobalException(string message) : base(message)
        {
        }

        public Dalveren3ToVismaGlobalException(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor: the base class restores the message and inner exception
        /// from the SerializationInfo.
        /// </summary>
        public Dalveren3ToVismaGlobalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
