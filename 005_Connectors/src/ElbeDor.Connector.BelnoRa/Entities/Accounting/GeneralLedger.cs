using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// General ledger entry in Visma
    /// </summary>
    public class GeneralLedger : BelnoRaEntity
    {
        /// <summary>Entry no.</summary>
        public long EntryNo;
        /// <summary>Batch no.</summary>
        public long BatchNo;
        /// <summary>VoucherJournal no (back-reference w/loop).</summary>
        public long VoucherJournalNo;
        /// <summary>The voucher number, typically mirroring the OrderNo.</summary>
        public long VoucherNo;
        /// <summary>Order No</summary>
        public long OrderNo;
        /// <summary>Invoice no</summary>
        public string InvoiceNo;
        /// <summary>Supplier No</summary>
        public long SupplierNo;
        /// <summary>Supplier Name</summary>
        public string SupplierName;
        /// <summary>IsCredit is true if this is a credit.</summary>
        public bool IsCredit;
        ///<summary>The actual value of the entry, including tax.</summary>
        public decimal Basis;
        ///<summary>Tax rate, e.g. 25 for standard tax and 0 for no tax.</summary>
        public decimal VATRate;
        ///<summary>The primary text of the entry. Invoices may include this.</summary>
        public string Text;
        ///<summary>Additional text for the entry.</summary>
        public string AdditionalText;
        ///<summary> Voucher type (typically 20, but account sets can be set to always 20 in Visma).</summary>
        public long VoucherType;
        ///<summary> 
        ///Account number that the entry goes on. 
        ///This relates to the chart of accounts and the account set.
        ///See TargetError exception
        ///</summary>
        public long AccountNo;
        ///<summary>Date of the voucher.</summary>
        public DateTime VoucherDate;
        ///<summary>Employee no</summary>
        public long EmployeeNo;
        ///<summary>Employee GUID</summary>
        public string EmployeeGuid;
        ///<summary>Project no. Almost always zero.</summary>
        public object ProjectNo;
        ///<summary>Project GUID</summary>
        public string ProjectGuid;

        /// <summary>ProjectNo as string. Can be null, empty or a valid number as string.</summary>
        public string ProjectNoString
        {
            // ProjectNo is an object because its source type varies. A string passes through
            // unchanged, including an empty string.
            get
            {
                if (ProjectNo is string)
                    return (string)ProjectNo;
                // A zero long or int means no project and maps to null. For example, 0 gives null
                // and 42 gives "42".
                if (ProjectNo is Int64)
                {
                    if (((long)ProjectNo) != 0)
                        return ProjectNo.ToString();
                    return null;
                }
                if (ProjectNo is Int32)
                {
                    if (((int)ProjectNo) != 0)
                        return ProjectNo.ToString();
                    return null;
                }
                // Any other type, including null, a short or a decimal, yields null.
                return null;
            }
        }

        /// <summary>
        /// A unique ID. Note: Visma does not provide a unique key for general ledger entries.
        /// </summary>
        public string UniqueId
        {
            get
            {
                // Joins EntryNo and VoucherJournalNo with a hyphen, so 15 and 3 give "15-3".
                // Changing this format changes every ID produced.
                return $"{EntryNo}-{VoucherJournalNo}";
            }
        }
    }
}
