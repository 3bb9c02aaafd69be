/*
 * Holds the BelnoRa integration settings as one flat object for a configuration service to fill,
 * for example through IConfigurationService.Get<T>. Every setting except the three mapping lists
 * is a string. Flags, numbers, percentages and dates therefore arrive unparsed, and each consumer
 * must convert and check them itself. No property has an initializer, so a setting absent from the
 * served data stays null. The lists hold LanguageMapping, PaymentTermMapping and PeriodKeyMapping
 * entries and are also null, not empty, until something assigns them.
 */
using System.Collections.Generic;
using ElbeDor.Integrations.Configurations.BelnoRa.Models;

namespace ElbeDor.Integrations.Configurations.BelnoRa
{
    /// <summary>
    /// Dalveren 3 to BelnoRa configuration, as served by the configuration service.
    /// </summary>
    public class Configuration
    {
        public string BelnoRaAccountNumberSeries { get; set; }
        /// <summary>
        /// The field-name and value settings in this class are separate strings. Nothing here links
        /// a FieldName setting to its Value partner, so each consumer has to read them as a pair.
        /// </summary>
        public string BelnoRaApiAssociateDoNotTransferFieldName { get; set; }
        public string BelnoRaApiAssociateDoNotTransferValue { get; set; }
        public string BelnoRaApiAssociateInactiveFieldName { get; set; }
        public string BelnoRaApiAssociateInactiveValue { get; set; }
        public string BelnoRaAPICaseShortName { get; set; }
        public string BelnoRaApiCostAccountNumbers { get; set; }
        public string BelnoRaApiCostCreditNoteVoucherTypes { get; set; }
        public string BelnoRaApiCostExcludeVoucherTypes { get; set; }
        public string BelnoRaApiCostItemDescription { get; set; }
        public string BelnoRaApiCostProductCode { get; set; }
        /// <summary>
        /// A percentage kept as text. A caller has to parse it and decide on its range, for example
        /// whether 25 or 0.25 means a quarter.
        /// </summary>
        public string BelnoRaApiCostSalesValuePercentage { get; set; }
        public string BelnoRaApiCostVoucherTypes { get; set; }
        public string BelnoRaApiCustomerBillingAddressFlag { get; set; }
        public string BelnoRaApiCustomerBillingAddressGuid { get; set; }
        public string BelnoRaApiCustomerBillingAddresslineFieldNames { get; set; }
        public string BelnoRaApiCustomerGuid { get; set; }
        public string BelnoRaApiDepartment { get; set; }
        public string BelnoRaApiDepartmentDoNotTransferFieldName { get; set; }
        public string BelnoRaApiDepartmentDoNotTransferValue { get; set; }
        public string BelnoRaApiDepartmentGuid { get; set; }
        public string BelnoRaApiEmployeeGUIDFieldName { get; set; }
        public string BelnoRaApiInvoiceOrderNumberFieldName { get; set; }
        public string BelnoRaApiInvoiceSenderEmployeeFieldName { get; set; }
        public string BelnoRaApiOrderGUID { get; set; }
        public string BelnoRaApiOrderLineDescriptionOnOwnLine { get; set; }
        public string BelnoRaApiProductDoNotTransferFieldName { get; set; }
        public string BelnoRaApiProductDoNotTransferValue { get; set; }
        public string BelnoRaApiProductGuidFieldName { get; set; }
        public string BelnoRaApiProductsProductCategoryFieldName { get; set; }
        public string BelnoRaApiProject { get; set; }
        public string BelnoRaApiProjectDoNotTransferFieldName { get; set; }
        public string BelnoRaApiProjectDoNotTransferValue { get; set; }
        public string BelnoRaApiProjectGuid { get; set; }
        public string BelnoRaApiReverseChargeTaxCode { get; set; }
        public string BelnoRaApiWorkHoursTable { get; set; }
        /// <summary>
        /// A date kept as text. This class sets no format, so whatever parses it must agree with
        /// how the configuration service writes it.
        /// </summary>
        public string BelnoRaApiWorkHourTransferStartDate { get; set; }
        public string BelnoRaCompany { get; set; }
        public string BelnoRaDefaultProductNo { get; set; }
        public string BelnoRaDefaultTravelExpenseProductNo { get; set; }
        public string BelnoRaHourProductNo { get; set; }
        public string BelnoRaPassword { get; set; }
        public string BelnoRaSite { get; set; }
        public string BelnoRaUserName { get; set; }
        public string CaseMaster { get; set; }
        public string Dalveren3CaseSalesStatus { get; set; }
        public string Dalveren3InvoiceRowBusinessUnitFromUser { get; set; }
        public string Dalveren3InvoiceStatusPaid { get; set; }
        public string Dalveren3InvoiceStatusSent { get; set; }
        public string Dalveren3InvoiceStatusTransfer { get; set; }
        public string Dalveren3InvoiceStatusTransferred { get; set; }
        public string Dalveren3MainAccountGroupNameForMappingToAccountSet { get; set; }
        /// <summary>
        /// Kept as text, whereas Account.OverdueInterest in the Dalveren 3 API is a decimal?, so a
        /// fallback from this default needs a parse step.
        /// </summary>
        public string DefaultOverdueInterestRate { get; set; }
        /// <summary>
        /// Both sides of each pair are strings, so a tag such as en-GB is matched as text. Nothing
        /// here stops two entries from mapping the same tag.
        /// </summary>
        public List<LanguageMapping> LanguageMappings { get; set; }
        public string LogFilePath { get; set; }
        public string LogMaxSize { get; set; }
        public string MailHost { get; set; }
        public string MailPassword { get; set; }
        public string MailPort { get; set; }
        public string MailUsername { get; set; }
        public string Master { get; set; }
        public string NotificationEmail { get; set; }
        public string NotificationEmailSender { get; set; }
        /// <summary>
        /// Each entry carries only a BelnoRa key. The other two mapping lists pair a Dalveren value
        /// with a BelnoRa one.
        /// </summary>
        public List<PaymentTermMapping> PaymentTermMappings { get; set; }
        /// <summary>
        /// FrequencyInDalveren is a string, while Item.RecurrenceFrequency is an int?. A lookup
        /// must either compare the number as text, for example 12 against "12", or parse the
        /// setting.
        /// </summary>
        public List<PeriodKeyMapping> PeriodKeyMappings { get; set; }
        public string ProductMaster { get; set; }
        public string ProductNoForInvoiceNotes { get; set; }
        public string TransactionInitialSyncStartDate { get; set; }
        public string TransferApprovedWorkHours { get; set; }
        public string TransferCostsFromGeneralLedger { get; set; }
        /// <summary>
        /// A timestamp kept as text next to the flag it accompanies. Comparing it with a real time
        /// needs a parse step that this class does not provide.
        /// </summary>
        public string TransferCostsFromGeneralLedgerSettingLastModifiedTime { get; set; }
        public string TransferInternalCases { get; set; }
        public string TransferInvoiceNotes { get; set; }
        public string TransferInvoiceRowCost { get; set; }
        public string TransferProductCategories { get; set; }
    }
}
