/*
 * Exception type raised by the Dalveren 3 and BelnoRa transfer code, for example when a user
 * cannot be disabled or a language is missing; it has the four standard Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace ElbeDor.Integration
{
    public class Dalveren3ToBelnoRaException : Exception
    {
        public Dalveren3ToBelnoRaException()
        {
        }

        public Dalveren3ToBelnoRaException(string message)
            : base(message)
        {
        }

        public Dalveren3ToBelnoRaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected Dalveren3ToBelnoRaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
