/*
 * Declares the data shapes sent to and received from the Dalveren 3 web API. Each class is written
 * as a JSON object whose keys are its property names exactly as spelled, and replies are read back
 * into the same classes. Nullable properties can hold an explicit null. Plain bool, decimal and
 * DateTime properties fall back to false, 0 or DateTime.MinValue when the reply leaves them out,
 * and they are always written. Records point to each other through GUID strings, for example
 * Case.AccountGUID or InvoiceRow.ItemGUIDs, so following a link takes another request.
 */
using System;

namespace ElbeDor.Connector.Dalveren3.Dalveren3Api
{
    /// <summary>
    /// IsActive is a plain bool, so an Account built in code without setting it is sent with false.
    /// Number and IsInternal are nullable and go out as explicit nulls when unset.
    /// </summary>
    public class Account
    {
        public string GUID { get; set; }
        public string CompanyGUID { get; set; }
        public long? Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool? IsInternal { get; set; }
        public string AccountOwnerUserGUID { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyGUID { get; set; }
        public string LanguageCode { get; set; }
        public string LanguageGUID { get; set; }
        public int? PaymentTerm { get; set; }
        public decimal? OverdueInterest { get; set; }
        /// <summary>
        /// A lower-case first letter is written to JSON exactly as declared. Renaming the property
        /// to Pascal case would change the key the server receives.
        /// </summary>
        public string eInvoiceAddress { get; set; }
        public string eInvoiceOperator { get; set; }
    }

    /// <summary>
    /// Has no GUID of its own. AddNewAccount and UpdateAccount send it beside an Account, and
    /// Account.CompanyGUID is the only field here that refers to a company.
    /// </summary>
    public class Company
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string VatNumber { get; set; }
        public string Website { get; set; }
        public int? AnnualRevenue { get; set; }
        public int? Employees { get; set; }
        public string LanguageGUID { get; set; }
        public string TimezoneGUID { get; set; }
    }

    public class AccountGroup
    {
        public string GUID { get; set; }
        public string ParentGUID { get; set; }
        public string Name { get; set; }
    }

    public class Address
    {
        public string GUID { get; set; }
        public string CompanyGUID { get; set; }
        public string Addressline { get; set; }
        public string Addressline2 { get; set; }
        public string Addressline3 { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string CountryGUID { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// A plain bool, so an address read without this key counts as not a billing address.
        /// </summary>
        public bool IsBillingAddress { get; set; }
    }

    public class Contact
    {
        public string GUID { get; set; }
        public string AccountGUID { get; set; }
        public string AddressGUID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string JobTitle { get; set; }
        public string LanguageGUID { get; set; }
        public string TimeZoneGUID { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// An array, which is null rather than empty when the reply has no such key. Type is free
        /// text and is not checked against a fixed set.
        /// </summary>
        public CommunicationMethod[] CommunicationMethods { get; set; }

        public class CommunicationMethod
        {
            public string Type { get; set; }
            public string Value { get; set; }
        }
    }

    public class BusinessUnit
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyGUID { get; set; }
        public string ParentBusinessUnitGUID { get; set; }
    }

    public class User
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public bool IsActive { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Addressline { get; set; }
        public string PostalCode { get; set; }
        public string PostOffice { get; set; }
        public string BusinessUnitGUID { get; set; }
        public string LanguageGUID { get; set; }
        public string LanguageCode { get; set; }
        public string CountryGUID { get; set; }
        public string CountryCode { get; set; }
        public string SuperiorUserGUID { get; set; }
    }

    public class Case
    {
        public string GUID { get; set; }
        /// <summary>
        /// Nullable, matching GetCaseByNumber, which also accepts a long? and sends a null as-is.
        /// </summary>
        public long? CaseNumber { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string AccountGUID { get; set; }
        public string CaseOwnerUserGUID { get; set; }
        public string CaseOwnerUserCode { get; set; }
        public string BusinessUnitGUID { get; set; }
        public string ContactGUID { get; set; }
        public string CurrencyShortform { get; set; }
        public string CurrencyGUID { get; set; }
        public string SalesProcessGUID { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// Unlike Account.IsInternal, this is not nullable, so a case with no value reads as
        /// external (false).
        /// </summary>
        public bool IsInternal { get; set; }
        public decimal? ExpectedValue { get; set; }
        public DateTime? StartDate { get; set; }
        public bool UseDefaultProductsInWorkTimeEntry { get; set; }
        public bool UseDefaultWorkTypes { get; set; }
        public bool IsMileageBillable { get; set; }
        public bool IsOtherTravelExpensesBillable { get; set; }
        public bool IsDailyAllowanceBillable { get; set; }
    }

    public class SalesProcess
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public bool IsWon { get; set; }
    }

    /// <summary>
    /// Abstract base holding the members shared by Product and TravelExpense. Both serialize these
    /// under the same keys.
    /// </summary>
    public abstract class ProductBase
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string MeasurementUnit { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? UnitCost { get; set; }
        public bool IsActive { get; set; }
    }

    public class Product : ProductBase
    {
        public string ProductCategoryGUID { get; set; }
        public decimal? VAT { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Adds no members, so its JSON matches ProductBase. The separate type lets the travel-expense
    /// client methods keep their own signatures.
    /// </summary>
    public class TravelExpense : ProductBase
    {
    }

    public class WorkType
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class ProductCategory
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Quantity is a plain decimal and reads as 0 when absent. The prices, VAT and
    /// RecurrenceFrequency are nullable and stay null.
    /// </summary>
    public class Item
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? UnitCost { get; set; }
        public decimal? UnitPriceInBaseCurrency { get; set; }
        public bool IsBillable { get; set; }
        public DateTime? EventDate { get; set; }
        public decimal? VAT { get; set; }
        public string CaseGUID { get; set; }
        public string ProductType { get; set; }
        public string ProductCode { get; set; }
        public string ProductGUID { get; set; }
        public int? RecurrenceFrequency { get; set; }
    }

    /// <summary>
    /// Number is int? while AccountNumber is long?. InvoiceStatus is free text, the same kind of
    /// string that GetInvoicesByStatus and SetInvoiceStatus take.
    /// </summary>
    public class Invoice
    {
        public string GUID { get; set; }
        public int? Number { get; set; }
        public string ReferenceNumber { get; set; }
        public string InvoiceStatus { get; set; }
        public string AccountGUID { get; set; }
        public string AccountName { get; set; }
        public long? AccountNumber { get; set; }
        public InvoiceRow[] InvoiceRows { get; set; }
        public string Culture { get; set; }
        public string CurrencyGUID { get; set; }
        public string CurrencyShortform { get; set; }
        public bool IsCreditNote { get; set; }
        public string ReimburseInvoiceGUID { get; set; }
        public string BusinessUnitGUID { get; set; }
        public string LanguageGUID { get; set; }
        public string LanguageCode { get; set; }
        /// <summary>
        /// Not nullable, so an invoice read without a date gets DateTime.MinValue, whereas DueDate
        /// stays null.
        /// </summary>
        public DateTime Date { get; set; }
        public DateTime? DueDate { get; set; }
        public int? PaymentTerm { get; set; }
        public string OurReference { get; set; }
        public string YourReference { get; set; }
        public string ReceiverContactName { get; set; }
        public string SenderContactName { get; set; }
        public string ReceiverCustomerName { get; set; }
        public string ReceiverAddressline { get; set; }
        public string ReceiverPostalCode { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverCountry { get; set; }
        public string SenderCountry { get; set; }
        public string MainCaseGUID { get; set; }
        public string Notes { get; set; }
        public string NotesBeforeInvoiceRows { get; set; }
        public string NotesAfterInvoiceRows { get; set; }
        public string OrderNumber { get; set; }
        /// <summary>
        /// A second IsTaxFree also lives in InvoiceConfig. Nothing here keeps the two values the
        /// same.
        /// </summary>
        public bool IsTaxFree { get; set; }
        public InvoiceConfiguration InvoiceConfig { get; set; }
        public BuyerOrganizationDetails BuyerOrganization { get; set; }
        public SellerOrganizationDetails SellerOrganization { get; set; }

        public class InvoiceConfiguration
        {
            public bool IsTaxFree { get; set; }
        }

        public class BuyerOrganizationDetails
        {
            /// <summary>
            /// Keeps the lower-case key name, as does sellerPostalAddressDetails below. Both use
            /// the shared PostalAddressDetails type, whose only member is countryCode.
            /// </summary>
            public PostalAddressDetails buyerPostalAddressDetails { get; set; }
        }

        public class SellerOrganizationDetails
        {
            public PostalAddressDetails sellerPostalAddressDetails { get; set; }
        }

        public class PostalAddressDetails
        {
            public string countryCode { get; set; }
        }
    }

    /// <summary>
    /// Each row links to its sources only through GUID arrays, which are null when the reply omits
    /// them. The lower-case members are plain decimals and read as 0 when missing.
    /// </summary>
    public class InvoiceRow
    {
        public string GUID { get; set; }
        public string[] ProductGUIDs { get; set; }
        public string[] ItemGUIDs { get; set; }
        public string[] TravelExpenseGUIDs { get; set; }
        public string[] UserGUIDs { get; set; }
        public string[] HourGUIDs { get; set; }
        public string MainCaseGUID { get; set; }
        public string MainCaseName { get; set; }
        public string MainUserGUID { get; set; }
        public string articleName { get; set; }
        public decimal deliveredQuantity { get; set; }
        public decimal rowUnitPrice { get; set; }
        public decimal rowCostAmount { get; set; }
        public string quantityUnitCode { get; set; }
        public DateTime? EventDate { get; set; }
    }

    public class HourEntry
    {
        public string GUID { get; set; }
        /// <summary>
        /// Nullable, so it has three states: approved, not approved, and unknown (null).
        /// </summary>
        public bool? IsApproved { get; set; }
        public DateTime EventDate { get; set; }
        public decimal Quantity { get; set; }
        public string Description { get; set; }
        public string InvoiceDescription { get; set; }
        public string InvoiceGUID { get; set; }
        public string AccountGUID { get; set; }
        public string UserGUID { get; set; }
        public string CaseGUID { get; set; }
        public string OverTimeGUID { get; set; }
        public decimal UnitPriceInBaseCurrency { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Optional, unlike Quantity, which always has a value.
        /// </summary>
        public decimal? InvoiceQuantity { get; set; }
    }

    /// <summary>
    /// Adds no members. It exists so the reimbursed-hour methods return their own type while the
    /// JSON shape stays the same as HourEntry.
    /// </summary>
    public class ReimbursedHourEntry : HourEntry
    {
    }

    public class OverTime
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Carries only a rate and a symbol, with no GUID or code. The array from GetCurrencies
    /// therefore cannot be matched to CurrencyGUID values by these fields alone.
    /// </summary>
    public class Currency
    {
        public decimal Rate { get; set; }
        public string Symbol { get; set; }
    }

    public class Country
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The member name, including its lower-case a, is the JSON key.
        /// </summary>
        public string IsoCodea2 { get; set; }
        public string DefaultLanguageGUID { get; set; }
        public string TimezoneGUID { get; set; }
    }

    public class Language
    {
        public string GUID { get; set; }
        /// <summary>
        /// The tag value is what the LanguageMapping.Dalveren setting is matched against.
        /// </summary>
        public string IetfLanguageTag { get; set; }
    }
}
