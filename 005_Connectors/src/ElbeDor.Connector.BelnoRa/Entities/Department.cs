/*
 * Department record whose number and parent number may hold either a string or an integer. Helper
 * properties turn these into a parent check and a text number.
 */
using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Department : BelnoRaEntity
	{
		public object No;

		public string Name;

		public long CurrencyNo;

		public string Guid;

		public object ParentNo;

		public bool SyncToDalveren;

		/// <summary>
		/// A string parent counts when it is non-empty, and an int or long counts when it is
		/// non-zero, so 0, null and other types give false.
		/// </summary>
		public bool HasParent
		{
			get
			{
				var s = ParentNo as string;
				if (s != null)
					return s.Length > 0;
				return (ParentNo is long || ParentNo is int) && Convert.ToInt64(ParentNo) != 0;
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
