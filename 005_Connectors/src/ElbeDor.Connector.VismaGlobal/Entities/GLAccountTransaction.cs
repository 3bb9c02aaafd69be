/*
 * Holds one general ledger account transaction row as public fields with no behaviour. Almost
 * every number and date is nullable, so absent values stay null, and amounts and rates are Double.
 * The exception is the last field, which is a plain Double.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class GLAccountTransaction
    {
        public int? GLAccountNo;
        public DateTime? VoucherDate;
        public int? VoucherNo;
        /// <summary>
        /// This amount is Double?, so totals made from it can carry binary rounding.
        /// </summary>
        public Double? Amount;
        public int? AccountingYear;
        public int? AttestStatus;
        public int? BatchNo;
        public int? CorrectedFromUniqueNo;
        public int? CountryType;
        public DateTime? Created;
        public int? CreatedBy;
        public int? CurrencyNo;
        public int? DepNo;
        public String Description;
        public int? EmployeeNo;
        public Double? ExchangeAmount;
        public Double? ExchangeRate;
        public int? ExtraCostUnitIIINo;
        public int? ExtraCostUnitIINo;
        public int? ExtraCostUnitINo;
        public int? ExtraCostUnitIVNo;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public String OldGLAccountNo;
        public int? Period;
        public int? PLDocNo;
        public int? ProductNo;
        public int? ProjectNo;
        public Double? Quantity;
        public int? SLAccount;
        public int? StatusTransaction;
        public int? TaxClassNo;
        public int? UniqueNo;
        public String UtilityBits;
        public int? VATCode;
        public int? VoucherTypeNo;
        public int? WeekNo;
        public String VATReportCode;
        public int? VatReportID;
        public DateTime? EntryDate;
        public String BankReconciliationRef;
        public int? BankReconciliationStatus;
        public int? VoucherChainNo;
        public int? ChangeDone;
        public String VoucherSerialNo;
        public String MainVoucherText;
        public int? CustomerNo;
        public int? SupplierNo;
        public int? ContraEntryChainNo;
        public int? StatusChain;
        public int? VoucherID;
        public int? ReferenceType;
        public String ReferenceId;
        public Double? ReferenceRemainderValue;
        public string DalverenGUID;
        /// <summary>
        /// Unlike the other numeric fields, this Double is not nullable. An unset value therefore
        /// reads as 0 and cannot be told apart from a real zero.
        /// </summary>
        public Double OutputVatPer;
    }
}
