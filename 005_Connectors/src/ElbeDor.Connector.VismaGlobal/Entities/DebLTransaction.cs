/*
 * Holds one customer ledger transaction row as a flat set of public fields with no behaviour.
 * Every value-type field is nullable, so a missing value stays null instead of turning into zero
 * or a default date. Reference fields can also be null. Code reading this type must therefore
 * check HasValue, or supply a default, before doing arithmetic or comparing dates.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class DebLTransaction
    {
        public int? AccountingYear;
        public int? AgreementCode;
        /// <summary>
        /// Amounts here are Double? rather than decimal, so sums can carry binary rounding and
        /// should be rounded before they are compared with exact figures.
        /// </summary>
        public Double? Amount;
        public int? BatchNo;
        public int? CollectionCode;
        public DateTime? CollectionDate;
        public int? ContraEntryChainNo;
        public int? ContraEntryNo;
        public int? CorrectedFromUniqueNo;
        public int? CountryType;
        public DateTime? Created;
        public int? CreatedBy;
        public int? CurrencyNo;
        public int? CustomerNo;
        public String DebtColAgencyCaseNo;
        public int? DebtColAgencyStatus;
        public DateTime? DelayDate;
        public int? DepNo;
        public String Description;
        public DateTime? DueDate;
        public int? EmployeeNo;
        public Double? ExchangeAmount;
        public Double? ExchangeRate;
        public int? ExtraCostUnitIIINo;
        public int? ExtraCostUnitIINo;
        public int? ExtraCostUnitINo;
        public int? ExtraCostUnitIVNo;
        public int? GLAccRec;
        /// <summary>
        /// Flags such as this one and LedgerFlag are stored as Int16? rather than bool, so callers
        /// compare them with numbers, and null is a separate third state.
        /// </summary>
        public Int16? InterestCalcYesNo;
        public String Kid;
        public DateTime? LastDateInterestCalculation;
        public DateTime? LastDateReminder;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public int? NumberOfReminders;
        public String OldCustomerNo;
        public int? PaymentCode;
        public int? Period;
        public int? PLDocNo;
        public int? ProductNo;
        public int? ProjectNo;
        public Double? Quantity;
        public DateTime? RemitDate;
        public int? RemittanceProfileNo;
        public Double? RestAmount;
        public int? StatusTransaction;
        public String SuppliersInvoiceNo;
        public int? TermsOfPayCustNo;
        public int? UniqueNo;
        public String UtilityBits;
        public DateTime? VoucherDate;
        public int? VoucherNo;
        public int? VoucherTypeNo;
        public int? WeekNo;
        public DateTime? EntryDate;
        public String BankReconciliationRef;
        public int? VoucherChainNo;
        public int? ChangeDone;
        public String VoucherSerialNo;
        public String CustomerInvoiceNo;
        public Int16? LedgerFlag;
        public int? VoucherID;
        public int? BankReconciliationStatus;
    }
}
