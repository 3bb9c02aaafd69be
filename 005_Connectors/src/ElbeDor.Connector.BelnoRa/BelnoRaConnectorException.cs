/*
 * Exception type for connector failures, offering the standard constructors for a message and an
 * underlying cause.
 */
using System;
using System.Runtime.Serialization;

namespace ElbeDor.Connector.BelnoRa
{
    [Serializable]
    public class BelnoRaConnectorException : Exception
    {
        public BelnoRaConnectorException()
        {
        }

        public BelnoRaConnectorException(string message) : base(message)
        {
        }

        public BelnoRaConnectorException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, which lets a [Serializable] exception be rebuilt from stored
        /// data through the base class.
        /// </summary>
        protected BelnoRaConnectorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
