using System;

namespace ElbeDor.Connector.Dalveren3
{
    /// <summary>
    /// A Dalveren 3 API call was refused; the message is the reason text of the Dalveren 3 server.
    /// </summary>
    public class Dalveren3ClientException : Exception
    {
        public Dalveren3ClientException(string message, int statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        /// <summary>HTTP status code of the answer.</summary>
        public int StatusCode { get; private set; }
    }
}
