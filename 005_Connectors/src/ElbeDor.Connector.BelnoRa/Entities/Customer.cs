using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Customers in Visma are generalized as identities. An identity can be a Customer, Lead, Supplier or a contact. 
    /// This entity is for customers.
    /// </summary>
    public class Customer : BelnoRaEntity
    {
        /// <summary>
        /// Associate ID - internal for Visma Identities.
        /// </summary>
        public long AssociateNo;

        /// <summary>
        /// Customer ID - use the INT-ID in Visma to identify customers.
        /// </summary>
        public long CustomerNo;

        /// <summary>
        /// Name of the customer
        /// </summary>
        public string Name;

        /// <summary>
        /// Organization or business number.
        /// </summary>
        public string BusinessNo;

        /// <summary>
        /// The Responsible account manager
        /// </summary>
        public long ResponsibleEmployeeNo;

        /// <summary>
        /// Visma Currency no
        /// </summary>
        public long CurrencyNo;

        /// <summary>
        /// Visma Language no
        /// </summary>
        public long LanguageNo;

        /// <summary>
        /// Payment term
        /// </summary>
        public long PaymentTermNo;

        /// <summary>
        /// Account set number
        /// </summary>
        public long AccountSetNo;

        /// <summary>
        /// Turnover this year
        /// </summary>
        public decimal Turnover;

        /// <summary>
        /// Email address
        /// </summary>
        public string EMailAddress;

        /// <summary>
        /// Number of employees
        /// </summary>
        public long NumberOfEmployees;

        /// <summary>
        /// Customer's website.
        /// </summary>
        public string Website;

        /// <summary>
        /// If customer is inactive, set this to 1
        /// </summary>
        public bool Inactive;

        /// <summary>
        /// GUID pointer to the table that Visma does not use to identify entities.
        /// </summary>
        public string Guid;

        /// <summary>
        /// Code for Auto Invoice Operator field.
        /// </summary>
        public long AutoInvoiceOperatorNo;

        /// <summary>
        /// Auto Invoice Operator field
        /// </summary>
        public string EanLocationCode;

        /// <summary>
        /// Rate for interest
        /// </summary>
        public decimal InterestRate;

        /// <summary>
        /// GUID pointer to the table that Visma does not use to identify entities.
        /// </summary>
        public string BillingAddressGuid;

        /// <summary>
        /// True if there is a billing address
        /// </summary>
        public bool BillingAddressFlag;

        /// <summary>
        /// Billing Address, the main billing address
        /// </summary>
        public string BillingAddressline1;

        /// <summary>
        /// Billing Address2
        /// </summary>
        public string BillingAddressline2;

        /// <summary>
        /// Billing Address3
        /// </summary>
        public string BillingAddressline3;

        /// <summary>
        /// Billing Address4
        /// </summary>
        public string BillingAddressline4;

        /// <summary>
        /// Zip code
        /// </summary>
        public string BillingPostalCode;

        /// <summary>
        /// City name
        /// </summary>
        public string BillingCity;

        /// <summary>
        /// Country code
        /// </summary>
        public long BillingCountryNo;

        /// <summary>
        /// Customer's phone
        /// </summary>
        public string BillingPhone;

        /// <summary>
        /// Customer's fax
        /// </summary>
        public string BillingFax;

        /// <summary>
        /// Customer sync flag
        /// </summary>
        public bool SyncToDalveren;
    }
}
