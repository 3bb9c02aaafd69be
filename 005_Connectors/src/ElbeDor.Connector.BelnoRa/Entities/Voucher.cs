/*
 * Voucher line holding amounts, VAT rates, accounts, and links to an employee and a project. The
 * project number may be a string or a number.
 */
using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Voucher : BelnoRaEntity
	{
		public long BatchNo;
		public long LineNo;
		public long VoucherJournalNo;
		public long VoucherNo;
		public long OrderNo;
		public string InvoiceNo;
		public long SupplierNo;
		public string SupplierName;
		public decimal AmountInBaseCurrency;
		public decimal AmountExcludingVatInBaseCurrency;
		public decimal DebitVATRate;
		public decimal CreditVATRate;
		public string Text;
		public string AdditionalText;
		public long VoucherType;
		public long DebitAccountNo;
		public long CreditAccountNo;
		public DateTime VoucherDate;
		public long EmployeeNo;
		public string EmployeeGuid;
		public object ProjectNo;
		public string ProjectGuid;

		/// <summary>
		/// Numeric project numbers of 0 become null. Strings pass through unchanged, including
		/// empty ones; null and other types give null.
		/// </summary>
		public string ProjectNoString
		{
			get
			{
				if (ProjectNo is string)
					return (string) ProjectNo;
				if(ProjectNo is long)
					return ((long)ProjectNo) != 0 ? ProjectNo.ToString() : null;
				if(ProjectNo is int)
					return ((int)ProjectNo) != 0 ? ProjectNo.ToString() : null;
				return null;
			}
		}

		/// <summary>
		/// Joins the batch, line and journal numbers with hyphens, so 12, 3 and 7 give "12-3-7".
		/// Vouchers that share all three numbers get the same id.
		/// </summary>
		public string UniqueId
		{
			get { return string.Format("{0}-{1}-{2}", BatchNo, LineNo, VoucherJournalNo); }
		}
	}
}
