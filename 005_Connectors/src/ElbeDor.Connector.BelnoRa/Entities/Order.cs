/*
 * Order header and its lines. Department and project numbers are typed object so they can hold
 * either strings or numbers. Each order carries its lines in a collection that is created together
 * with the order.
 */
using System;
using System.Collections.Generic;

namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Order : BelnoRaEntity
	{
		public long No;

		public string Guid;

		public long CustomerNo;

		public object DepartmentNo;

		public long LanguageNo;

		public long CurrencyNo;

		public DateTime? OrderDate;

		public DateTime? DueDate;

		public string InvoiceNumber;

		public string Cid;

		public long PaymentTermNo;

		public string OurReference;

		public string YourReference;

		public long ContactAssociateNo;

		public long EmployeeNo;

		public long Official;

		public string Addressline1;

		public string Addressline2;

		public string Addressline3;

		public string Addressline4;

		public string PostCode;

		public string PostalArea;

		public long CountryNo;

		public long OrderType;

		public object ProjectNo;

		public string Notes;

		public string NotesBeforeInvoiceRows;

		public string NotesAfterInvoiceRows;

		public string OrderNumber;

		public bool IsTaxFree;

		/// <summary>
		/// Readonly, so the list reference cannot be replaced, but lines are added and removed
		/// through it. A new Order starts with an empty list rather than null.
		/// </summary>
		public readonly ICollection<OrderLine> OrderLines = new List<OrderLine>();
	}

	/// <summary>
	/// One row of an order. Its project and department numbers are object-typed fields of their own
	/// and are set separately from the header's.
	/// </summary>
	public class OrderLine : BelnoRaEntity
	{
		public long OrderNo;

		public long LineNo;

		public string ProductNo;

		public string Description;

		public decimal Quantity;

		public decimal Price;

		public decimal Cost;

		public long PeriodKey;

		public long UnitNo;

		public decimal OutstandingAmount;

		public object ProjectNo;

		public long EmployeeNo;

		public object DepartmentNo;

		public DateTime? TransactionDate;
	}
}
