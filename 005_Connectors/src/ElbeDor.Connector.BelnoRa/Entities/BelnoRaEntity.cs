/*
 * Base class that gives each derived entity a nullable change timestamp.
 */
using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class BelnoRaEntity
	{
		public DateTime? ChangedDateTime;
	}
}
