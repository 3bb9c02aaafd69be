/*
 * The exception type the utility throws, for example when a mapped configuration file cannot be
 * loaded; it adds only the standard constructors, including the serialization one.
 */
namespace ElbeDor.Integration
{
    using System;
    using System.Security.Permissions;
    using System.Runtime.Serialization;

	[Serializable]
	public class ElbeDorIntegrationUtilityException : Exception
	{
		public ElbeDorIntegrationUtilityException()
		{
		}

		public ElbeDorIntegrationUtilityException(string message) : base(message)
		{
		}

		public ElbeDorIntegrationUtilityException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected ElbeDorIntegrationUtilityException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
