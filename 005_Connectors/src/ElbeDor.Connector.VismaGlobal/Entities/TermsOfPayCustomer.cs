/*
 * Holds one customer payment-terms row. NumberOfDays and DueDateAdjustment are nullable ints, so
 * null means no value was read, not zero days.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class TermsOfPayCustomer
    {
        public int? TermsOfPayCustNo;
        public string Name;
        public int? NumberOfDays;
        public int? CashDiscountNo;
        public Int16? FreeDeliveryMonthYesNo;
        public int? DueDateAdjustment;
        public String UtilityBits;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public string EdiCode;
        public int? RentefriaDagar;
    }
}
