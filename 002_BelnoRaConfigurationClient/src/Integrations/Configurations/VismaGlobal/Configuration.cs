/*
 * Holds the Visma Global integration settings as one flat object for a configuration service to
 * fill. Every property is a string without an initializer, so a setting missing from the served
 * data is null. Ports, sizes, flags and number lists must be parsed by the consumer. Several names
 * also appear in the BelnoRa settings, such as CaseMaster, Master, ProductMaster, the invoice
 * statuses and the mail settings. The two are still separate types, both named Configuration, told
 * apart only by namespace.
 */
namespace ElbeDor.Integrations.Configurations.VismaGlobal
{
    /// <summary>
    /// Dalveren 3 to Visma Global configuration, as served by the configuration service.
    /// </summary>
    public class Configuration
    {
        public string AccountMaster { get; set; }
        public string BusinessUnitMaster { get; set; }
        public string CaseIsInternalProjectCategoryNo { get; set; }
        public string CaseMaster { get; set; }
        public string CostSalesValuePercentage { get; set; }
        /// <summary>
        /// Settings with plural Nos names hold several values in one string. This class defines no
        /// separator, so the reader and the configured value must agree on one.
        /// </summary>
        public string CostTransferGLAccountNos { get; set; }
        public string CostTransferProductCode { get; set; }
        public string CostTransferVoucherTypes { get; set; }
        public string Dalveren3CaseSalesStatus { get; set; }
        /// <summary>
        /// Differs from the BelnoRa settings, which have Dalveren3InvoiceRowBusinessUnitFromUser
        /// instead.
        /// </summary>
        public string Dalveren3InvoiceRowBusinessUnitFromCase { get; set; }
        public string Dalveren3InvoiceStatusPaid { get; set; }
        public string Dalveren3InvoiceStatusSent { get; set; }
        public string Dalveren3InvoiceStatusTransfer { get; set; }
        public string Dalveren3InvoiceStatusTransferred { get; set; }
        public string FollowedVoucherTypeNos { get; set; }
        public string LogFilePath { get; set; }
        public string LogMaxSize { get; set; }
        public string MailHost { get; set; }
        public string MailPassword { get; set; }
        public string MailPort { get; set; }
        public string MailUsername { get; set; }
        public string Master { get; set; }
        public string NotificationEmail { get; set; }
        public string NotificationEmailSender { get; set; }
        public string ProductMaster { get; set; }
        public string TransferInvoiceAttachments { get; set; }
        public string TransferInvoiceRowCost { get; set; }
        public string TransferrableArticleTypeNos { get; set; }
        public string TransferrableCustomerTypeNos { get; set; }
        public string TransferrableEmployeeCatNos { get; set; }
        public string TransferrableProjectTypeNos { get; set; }
        public string UserMaster { get; set; }
        public string VismaGlobalDataConnection { get; set; }
        public string VismaGlobalDefaultArticleNo { get; set; }
        public string VismaGlobalDefaultProductNo { get; set; }
        public string VismaGlobalDefaultTravelExpenseArticleNo { get; set; }
        public string VismaGlobalDefaultTravelExpenseProductNo { get; set; }
        public string VismaGlobalHourArticleNo { get; set; }
        public string VismaGlobalPassword { get; set; }
        public string VismaGlobalServerLanguage { get; set; }
        public string VismaGlobalSite { get; set; }
        public string VismaGlobalUserName { get; set; }
    }
}
