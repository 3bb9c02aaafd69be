/*
 * Employee record whose department id may arrive as a string or a number. IsActive maps onto the
 * integer Inactive flag, and two properties read the department id as text or as a long.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Employee : BelnoRaEntity
	{
		public int AssociateNo { get; set; }

		public int EmployeeNo { get; set; }

		public int MainAssociateNo { get; set; }

		// ReSharper disable once InconsistentNaming
		public object DepartmentId { get; set; }

		public string Guid { get; set; }

		public long LanguageNo { get; set; }

		public string EmailAddress { get; set; }

		public string Title { get; set; }

		public string Name { get; set; }

		public string AddressLine1 { get; set; }

		public string AddressLine2 { get; set; }

		public string AddressLine3 { get; set; }

		public string AddressLine4 { get; set; }

		public string PostCode { get; set; }

		public string PostalArea { get; set; }

		public long CountryNo { get; set; }

		public string CountryIsoCode { get; set; }

		public string Phone { get; set; }

		public int Inactive { get; set; }

		/// <summary>
		/// True only when Inactive is 0, so any non-zero value reads as inactive; the setter writes
		/// 0 for true and 1 for false.
		/// </summary>
		public bool IsActive
		{
			get { return Inactive == 0; }
			set { this.Inactive = value ? 0 : 1; }
		}
		/// <summary>
		/// A string id is returned as it is, even when empty. A numeric id of 0 becomes null, so 5
		/// gives "5" and 0 gives null; null and other types also give null.
		/// </summary>
		public string DepartmentIdString
		{
			get
			{
				if (this.DepartmentId is string)
					return (string)this.DepartmentId;
				if (this.DepartmentId is int || this.DepartmentId is long)
				{
					if (System.Convert.ToInt64(this.DepartmentId) != 0)
						return (this.DepartmentId.ToString());
					else
						return null;
				}
				return null;

			}
		}
		/// <summary>
		/// Only int or long ids yield a value. Strings, including numeric ones such as "7", give 0,
		/// as do null and other types.
		/// </summary>
		public long DepartmentIdLong
		{
			get
			{
				if (this.DepartmentId is string)
					return 0;
				if (this.DepartmentId is int || this.DepartmentId is long)
					return System.Convert.ToInt64(this.DepartmentId);
				return 0;
			}
		}
	}
}
