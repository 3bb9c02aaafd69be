/*
 * Project record whose number may be a string or a number. Helper properties convert that number
 * to a long or to text.
 */
using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Project : BelnoRaEntity
	{
		public object No;

		public string Guid;

		public string Name;

		public string ShortName;

		public long CustomerNo;

		public object DepartmentNo;

		public long ResponsibleEmployeeNo;

		public long ContactNo;

		public long CurrencyNo;

		public bool SyncToDalveren;

		/// <summary>
		/// Reads an int or long directly and parses numeric strings, so "42" gives 42 and "P-1"
		/// gives null. The setter stores a boxed long or null, which replaces any string.
		/// </summary>
		public long? NoAsInt64
		{
			get
			{
				if (No is int || No is long)
					return Convert.ToInt64(No);
				long val;
				if (No is string && long.TryParse(Convert.ToString(No), out val))
					return val;
				return null;
			}
			set
			{
				if (value != null)
					No = value.Value;
				else
					No = null;
			}
		}

		public string NoAsString
		{
			get
			{
				if (No is string)
					return Convert.ToString(No);
				if (No is int || No is long)
					return No.ToString();
				return null;
			}
		}
	}
}
