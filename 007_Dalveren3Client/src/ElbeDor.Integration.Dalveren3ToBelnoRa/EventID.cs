/*
 * Defines numeric event identifiers for the integration's log entries. Each member is given an
 * explicit value, so its number stays fixed no matter how members are ordered. The values fall
 * into bands: service-level events from 5200, business-side add and update entries from 5300, and
 * Dalveren-side add and update entries from 5350.
 */
namespace ElbeDor.Integration
{
    public enum EventID
    {
        // Service level events
        General = 5200,
        Trace = 5201,
        Transfer = 5202,
        Error = 5203,
        DalverenError = 5204,
        ViBuError = 5205,
        IntegrationError = 5206,
        TransferStarted = 5207,
        TransferComplete = 5208,

        // Business add log entries
        BusinessAdd_Address = 5300,
        BusinessAdd_Contact = 5301,
        BusinessAdd_Customer = 5302,
        BusinessAdd_Department = 5303,
        BusinessAdd_Employee = 5304,
        BusinessAdd_Order = 5305,
        BusinessAdd_Product = 5306,
        BusinessAdd_Project = 5307,

        // Business update log entries
        BusinessUpdate_Address = 5308,
        BusinessUpdate_AddressGUID = 5309,
        BusinessUpdate_Contact = 5310,
        BusinessUpdate_Customer = 5311,
        BusinessUpdate_Customer_AccountGUID = 5312,
        BusinessUpdate_Customer_BillingAddressGUID = 5313,
        BusinessUpdate_CustomerBillingAddress = 5314,
        BusinessUpdate_Department = 5315,
        BusinessUpdate_Department_BusinessUnitGUID = 5316,
        BusinessUpdate_Employee = 5317,
        BusinessUpdate_Employee_Disable = 5318,
        BusinessUpdate_Employee_UserGUID = 5319,
        BusinessUpdate_Product = 5320,
        BusinessUpdate_Product_ProductGUID = 5321,
        BusinessUpdate_Project = 5322,
        BusinessUpdate_Project_CaseGUID = 5323,
        BusinessAdd_ProductCategory = 5324,
        BusinessUpdate_ProductCategory = 5325,
        BusinessAdd_Workhour = 5326,
        BusinessUpdate_Workhour = 5327,
        BusinessUpdate_Product_WorkhourGUID = 5328,

        // Dalveren add log entries
        DalverenAdd_Account = 5350,
        DalverenAdd_AccountBillingAddress = 5351,
        DalverenAdd_Address = 5352,
        DalverenAdd_BusinessUnit = 5353,
        DalverenAdd_Case = 5354,
        DalverenAdd_Contact = 5355,
        DalverenAdd_InvoiceLogEntry = 5356,
        DalverenAdd_Item = 5357,
        DalverenAdd_Product = 5358,
        DalverenAdd_ProdudctCategory = 5359,

        // Dalveren update log entries
        DalverenUpdate_Account = 5360,
        DalverenUpdate_AccountBillingAddress = 5361,
        DalverenUpdate_Address = 5362,
        DalverenUpdate_BusinessUnit = 5363,
        DalverenUpdate_Case = 5364,
        DalverenUpdate_Contact = 5365,
        DalverenUpdate_Invoice_NumberStatus = 5366,
        DalverenUpdate_Invoice_Status = 5367,
        DalverenUpdate_Product = 5368,
        DalverenUpdate_ProductCategory = 5369,
        DalverenUpdate_User = 5370,
        DalverenUpdate_User_Disable = 5371,
        DalverenUpdate_User_Enable = 5372,
        /// <summary>
        /// The User, TravelExpense and WorkType adds share the update run, so a value alone does
        /// not tell an add from an update here.
        /// </summary>
        DalverenAdd_User = 5374,
        DalverenAdd_TravelExpense = 5375,
        DalverenUpdate_TravelExpense = 5376,
        DalverenAdd_WorkType = 5377,
        /// <summary>
        /// A member added after this one without an explicit value would take 5379, the previous
        /// value plus one.
        /// </summary>
        DalverenUpdate_WorkType = 5378
    }
}
