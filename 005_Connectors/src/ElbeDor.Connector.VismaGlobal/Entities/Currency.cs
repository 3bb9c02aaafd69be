/*
 * Data record for one currency: its code and description, plus nullable numbers for account links,
 * currency type, decimal digits and rounding code, and creation and update stamps.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Currency
    {
        public int? CurrencyNo;
        public string CurrencyCode;
        public string Description;
        public int? Unit;
        public string BankAccount;
        public int? CurrencyType;
        public int? GLAccount;
        public int? ExchangeLossesAccount;
        public int? ExchangeProfitAccount;
        public int? NumberOfDigitsAfterDecimal;
        public int? RoundingCode;
        public DateTime? LastUpdate;
        public string UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
    }
}
