/*
 * Moves customer orders between CustomerOrder entities and Visma Global through a GlobalComponent,
 * and stores order PDFs in the server's attachment folder. UpdateVismaCustomerOrder copies entity
 * properties into numbered fields of the component's current record: a small header set always,
 * and the rest only when updateAll is true. GetCustomerOrder positions the component on an
 * existing order by Dalveren GUID or by order number, and then either leaves it ready for editing
 * or reads it into the entity. GetCustomerOrderByDalverenGUID wraps that lookup in a component of
 * its own. TransferInvoicePdfToOrderDocument registers an attachment and writes the bytes under
 * the folder from GetAttachmentFolder, and ValidateLine turns a failed order-line validation into
 * a VismaGlobalClientException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Net.Configuration;
using System.Linq;

using ElbeDor.Connector.VismaGlobal.Entities;
using RG_SRVLib.Interop;
using static RG_SRVLib.Interop.BisComConst;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Update all fields and tables that constitute an order
        /// </summary>
        void UpdateVismaCustomerOrder(GlobalComponent globalComponent, CustomerOrder entity
                                                                 , bool updateAll)
        {
                
            // Most numeric writes follow one rule: a null nullable becomes 0 before it is cast.
            // For example, DepNo = null writes 0 to field 2122, and DepNo = 7 writes 7. A missing
            // value therefore overwrites whatever the record held with zero rather than leaving
            // the field alone.
            globalComponent.UpdateInt(2122, (entity.DepNo == null) ? 0 : (int)entity.DepNo);
            globalComponent.UpdateInt(2128, (entity.LanguageNo == null) ? 0 : (int)entity.LanguageNo);
            // CurrencyNo goes through SetInt rather than UpdateInt, but it keeps the same rule of
            // writing 0 when the value is null.
            globalComponent.SetInt(2117, (entity.CurrencyNo == null) ? 0 : (int)entity.CurrencyNo);
            // Null dates are written as DateTime.MinValue instead of being skipped, so an order
            // with no OrderDate still has field 2155 set to that minimum value. Every SetTimeStamp
            // call in this method uses the same substitution.
            globalComponent.SetTimeStamp(2155, (entity.OrderDate == null) ? DateTime.MinValue : (DateTime)entity.OrderDate);
            globalComponent.SetTimeStamp(2156, (entity.DeliveryDate == null) ? DateTime.MinValue : (DateTime)entity.DeliveryDate);
            // String properties are passed through unchanged, with no null-to-empty conversion, so
            // a null OurRef reaches UpdateStr as null.
            globalComponent.UpdateStr(2132, entity.OurRef);
            globalComponent.UpdateInt(2137, (entity.CustomerNo == null) ? 0 : (int)entity.CustomerNo);
            globalComponent.UpdateStr(2140, entity.CustomerName);
            // Field 2133 is written only when ContactNoInvoice has a non-zero value. With null or
            // 0 the record keeps its current contact, unlike the other numeric fields, where null
            // forces a 0. Because of the guard, the inner ternary always takes its cast branch.
            if ((entity.ContactNoInvoice ?? 0) != 0)
                globalComponent.UpdateInt(2133, (entity.ContactNoInvoice == null) ? 0 : (int)entity.ContactNoInvoice);
            // The contact name is written even when the contact number above was skipped, so a
            // null name still reaches field 2134.
            globalComponent.UpdateStr(2134, entity.NameContactNoInvoice);
            globalComponent.UpdateStr(2141, entity.InvoiceAddress1);
            globalComponent.UpdateStr(4047, entity.InvoiceAddress2);
            globalComponent.UpdateStr(4048, entity.InvoiceAddress3);
            globalComponent.UpdateStr(2138, entity.InvoicePostCode);
            globalComponent.UpdateStr(2142, entity.InvoicePostOffice);
            globalComponent.UpdateInt(2182, (entity.InvoiceCountryNo == null) ? 0 : (int)entity.InvoiceCountryNo);
            globalComponent.UpdateInt(2131, (entity.EmployeeNo == null) ? 0 : (int)entity.EmployeeNo);
            globalComponent.UpdateStr(2900, entity.CustomerPurchaseNo);
            globalComponent.UpdateInt(2121, (entity.ProjectNo == null) ? 0 : (int)entity.ProjectNo);
            // Payment terms (2124) and VAT code (2119) are guarded by a null check and cast
            // directly. A null leaves the existing value in place, but 0 is written as 0. This
            // differs from the 2133 guard, which also skips zero.
            if (entity.TermsOfPayCustNo != null)
                globalComponent.UpdateInt(2124, (int)entity.TermsOfPayCustNo);
            if (entity.VATCode != null)
                globalComponent.UpdateInt(2119, (int)entity.VATCode);
            globalComponent.UpdateStr(9601, entity.FreeText1);
            globalComponent.UpdateStr(9602, entity.FreeText2);
            globalComponent.UpdateStr(9603, entity.FreeText3);

            // The Dalveren GUID goes into field 9323, the same column GetCustomerOrder filters on.
            // An order saved through this method can therefore later be found again by
            // GetCustomerOrderByDalverenGUID.
            globalComponent.UpdateStr(9323, entity.DalverenGUID);

            // Everything above is written on every call. The block below runs only when updateAll
            // is true, so a caller passing false touches just the header fields and leaves totals,
            // statuses, delivery data, EDI and card-payment fields as the record already has them.
            if (updateAll == true)
            {
                // Inside this block no field is guarded. Every nullable number is written with a 0
                // default and every date with DateTime.MinValue, so a partially filled entity
                // clears the fields it leaves null.
                globalComponent.UpdateInt(6217, (entity.InvoiceAdressNo == null) ? 0 : (int)entity.InvoiceAdressNo);
                globalComponent.UpdateInt(2153, (entity.OrderType == null) ? 0 : (int)entity.OrderType);
                // The amount fields use UpdateDouble with the same null-to-0 rule. For example,
                // TotalAmount = null writes 0.0 to field 2167.
                globalComponent.UpdateDouble(2167, (entity.TotalAmount == null) ? 0 : (double)entity.TotalAmount);
                globalComponent.UpdateDouble(2168, (entity.TotalDelivery == null) ? 0 : (double)entity.TotalDelivery);
                globalComponent.UpdateInt(2127, (entity.DistrictNo == null) ? 0 : (int)entity.DistrictNo);
                globalComponent.UpdateInt(2126, (entity.WareHouseNo == null) ? 0 : (int)entity.WareHouseNo);
                globalComponent.UpdateInt(2125, (entity.CustomerProfileNo == null) ? 0 : (int)entity.CustomerProfileNo);
                globalComponent.UpdateInt(2123, (entity.CustomerGrpNo == null) ? 0 : (int)entity.CustomerGrpNo);
                globalComponent.UpdateDouble(2120, (entity.VATPer == null) ? 0 : (double)entity.VATPer);
                globalComponent.UpdateInt(2118, (entity.TaxClassNo == null) ? 0 : (int)entity.TaxClassNo);
                globalComponent.UpdateInt(2114, (entity.ShipmentTypeNo == null) ? 0 : (int)entity.ShipmentTypeNo);
                globalComponent.UpdateInt(2143, (entity.TypeOfInvoiceDate == null) ? 0 : (int)entity.TypeOfInvoiceDate);
                globalComponent.UpdateStr(2139, entity.DeliveryPostOffice);
                globalComponent.UpdateInt(2136, (entity.DeliveryCountryNo == null) ? 0 : (int)entity.DeliveryCountryNo);         
                globalComponent.UpdateInt(2135, (entity.BusinessNo == null) ? 0 : (int)entity.BusinessNo);
                globalComponent.UpdateInt(2130, (entity.DeliveryMethodsNo == null) ? 0 : (int)entity.DeliveryMethodsNo);
                globalComponent.UpdateInt(2129, (entity.TermsOfDeliveryNo == null) ? 0 : (int)entity.TermsOfDeliveryNo);        
                globalComponent.UpdateInt(2159, (entity.PriceCode == null) ? 0 : (int)entity.PriceCode);
                globalComponent.UpdateStr(2158, entity.DeliveryAddress1);
                globalComponent.UpdateInt(2154, (entity.OrderStatus == null) ? 0 : (int)entity.OrderStatus);
                globalComponent.UpdateInt(2152, (entity.DeliveredYesNo == null) ? 0 : (int)entity.DeliveredYesNo);
                globalComponent.UpdateDouble(2151, (entity.TotalDuty == null) ? 0 : (double)entity.TotalDuty);
                globalComponent.UpdateDouble(2150, (entity.TotalFee == null) ? 0 : (double)entity.TotalFee);
                globalComponent.UpdateInt(2149, (entity.CashPaymentYesNo == null) ? 0 : (int)entity.CashPaymentYesNo);
                globalComponent.UpdateInt(2148, (entity.SummaryInvoiceYesNo == null) ? 0 : (int)entity.SummaryInvoiceYesNo);
                // LastPackingDate is a date field inside the updateAll block, and it follows the
                // DateTime.MinValue substitution used for the header dates.
                globalComponent.SetTimeStamp(2144, (entity.LastPackingDate == null) ? DateTime.MinValue : (DateTime)entity.LastPackingDate);
                globalComponent.UpdateStr(2175, entity.CompanyNo);
                globalComponent.UpdateInt(2174, (entity.ContraEntryNo == null) ? 0 : (int)entity.ContraEntryNo);
                globalComponent.UpdateDouble(2173, (entity.NumberOfPackages == null) ? 0 : (double)entity.NumberOfPackages);
                globalComponent.UpdateDouble(2172, (entity.TotalWeight == null) ? 0 : (double)entity.TotalWeight);
                globalComponent.UpdateDouble(2171, (entity.TotalGross == null) ? 0 : (double)entity.TotalGross);
                globalComponent.UpdateDouble(2170, (entity.TotalVAT == null) ? 0 : (double)entity.TotalVAT);
                globalComponent.UpdateDouble(2169, (entity.TotalTaxFree == null) ? 0 : (double)entity.TotalTaxFree);
                globalComponent.UpdateDouble(2166, (entity.InvoiceFee == null) ? 0 : (double)entity.InvoiceFee);
                globalComponent.UpdateDouble(2165, (entity.HandlingCharge == null) ? 0 : (double)entity.HandlingCharge);
                globalComponent.UpdateDouble(2164, (entity.Postage == null) ? 0 : (double)entity.Postage);
                globalComponent.UpdateDouble(2163, (entity.InvoiceDiscount == null) ? 0 : (double)entity.InvoiceDiscount);
                globalComponent.UpdateDouble(2162, (entity.InvoiceDiscountPer == null) ? 0 : (double)entity.InvoiceDiscountPer);
                globalComponent.UpdateDouble(2161, (entity.CashDiscount == null) ? 0 : (double)entity.CashDiscount);
                globalComponent.UpdateDouble(2160, (entity.CashDiscountPer == null) ? 0 : (double)entity.CashDiscountPer);
                globalComponent.UpdateStr(2181, entity.DeliveryPostCode);
                globalComponent.UpdateDouble(2180, (entity.ExchangeHandlingCharge == null) ? 0 : (double)entity.ExchangeHandlingCharge);
                globalComponent.UpdateDouble(2179, (entity.ExchangeOrderPostage == null) ? 0 : (double)entity.ExchangeOrderPostage);
                globalComponent.UpdateDouble(2178, (entity.ExchangeAmount == null) ? 0 : (double)entity.ExchangeAmount);
                globalComponent.UpdateDouble(2177, (entity.ExchangeRate == null) ? 0 : (double)entity.ExchangeRate);
                globalComponent.UpdateInt(2176, (entity.PurchaseNo == null) ? 0 : (int)entity.PurchaseNo);
                globalComponent.UpdateInt(2572, (entity.ChainNo == null) ? 0 : (int)entity.ChainNo);
                globalComponent.UpdateStr(2571, entity.Telephone);
                globalComponent.UpdateStr(2570, entity.Telefax);
                globalComponent.UpdateInt(2569, (entity.ProductNo == null) ? 0 : (int)entity.ProductNo);
                globalComponent.UpdateInt(2568, (entity.GLAccountRec == null) ? 0 : (int)entity.GLAccountRec);
                globalComponent.UpdateDouble(2567, (entity.FreightCostPer == null) ? 0 : (double)entity.FreightCostPer);
                globalComponent.UpdateInt(2566, (entity.DiscountGrpCustNo == null) ? 0 : (int)entity.DiscountGrpCustNo);
                globalComponent.UpdateInt(2619, (entity.ContactNoDelivery == null) ? 0 : (int)entity.ContactNoDelivery);
                globalComponent.UpdateStr(2618, entity.NameContactNoDelivery);
                globalComponent.UpdateInt(2617, (entity.TypeOfChain == null) ? 0 : (int)entity.TypeOfChain);
                globalComponent.UpdateStr(2616, entity.SortName);
                globalComponent.UpdateStr(2680, entity.DeliveryCustomerName);
                globalComponent.SetTimeStamp(2788, (entity.LastConfirmationDate == null) ? DateTime.MinValue : (DateTime)entity.LastConfirmationDate);
                globalComponent.UpdateInt(2899, (entity.DeliveryAddressNo == null) ? 0 : (int)entity.DeliveryAddressNo);
                globalComponent.UpdateInt(3013, (entity.FormProfileCustNo == null) ? 0 : (int)entity.FormProfileCustNo);
                globalComponent.UpdateStr(3374, entity.OrderName);
                globalComponent.SetTimeStamp(3455, (entity.LastRealDeliveryDate == null) ? DateTime.MinValue : (DateTime)entity.LastRealDeliveryDate);
                globalComponent.UpdateInt(3507, (entity.RemainderOrderYesNo == null) ? 0 : (int)entity.RemainderOrderYesNo);
                globalComponent.SetTimeStamp(3529, (entity.DispatchDate == null) ? DateTime.MinValue : (DateTime)entity.DispatchDate);
                globalComponent.UpdateInt(3528, (entity.TreatmentCode == null) ? 0 : (int)entity.TreatmentCode);
                globalComponent.UpdateStr(3527, entity.ReferenceID);
                globalComponent.SetTimeStamp(3526, (entity.NewDeliveryDate == null) ? DateTime.MinValue : (DateTime)entity.NewDeliveryDate);
                globalComponent.SetTimeStamp(3850, (entity.LoanExpiryDate == null) ? DateTime.MinValue : (DateTime)entity.LoanExpiryDate);
                globalComponent.SetTimeStamp(3849, (entity.LoanStartDate == null) ? DateTime.MinValue : (DateTime)entity.LoanStartDate);
                globalComponent.SetTimeStamp(3848, (entity.OfferCanceledDate == null) ? DateTime.MinValue : (DateTime)entity.OfferCanceledDate);
                globalComponent.SetTimeStamp(3847, (entity.FollowUpDate == null) ? DateTime.MinValue : (DateTime)entity.FollowUpDate);
                globalComponent.UpdateInt(3846, (entity.ContractNo == null) ? 0 : (int)entity.ContractNo);
                globalComponent.UpdateDouble(3845, (entity.ProbabalityForSalePer == null) ? 0 : (double)entity.ProbabalityForSalePer);
                globalComponent.SetTimeStamp(3892, (entity.OfferExpiryDate == null) ? DateTime.MinValue : (DateTime)entity.OfferExpiryDate);
                globalComponent.UpdateStr(3915, entity.Padd2);
                globalComponent.UpdateStr(3914, entity.Padd1);
                globalComponent.SetTimeStamp(4002, (entity.LastInvoiceDate == null) ? DateTime.MinValue : (DateTime)entity.LastInvoiceDate);
                globalComponent.UpdateInt(4001, (entity.DeliveryDateWeekNo == null) ? 0 : (int)entity.DeliveryDateWeekNo);
                globalComponent.UpdateInt(4000, (entity.OrderDateWeekNo == null) ? 0 : (int)entity.OrderDateWeekNo);
                globalComponent.SetTimeStamp(4051, (entity.RegistrationDate == null) ? DateTime.MinValue : (DateTime)entity.RegistrationDate);
                globalComponent.UpdateStr(4050, entity.DeliveryAddress3);
                globalComponent.UpdateStr(4049, entity.DeliveryAddress2);
                globalComponent.UpdateInt(4084, (entity.FactNo == null) ? 0 : (int)entity.FactNo);
                globalComponent.UpdateInt(4111, (entity.DeliveryYearNo == null) ? 0 : (int)entity.DeliveryYearNo);
                globalComponent.UpdateInt(4110, (entity.DeliveryMonthNo == null) ? 0 : (int)entity.DeliveryMonthNo);
                globalComponent.UpdateInt(4112, (entity.ReasonNo == null) ? 0 : (int)entity.ReasonNo);
                globalComponent.UpdateInt(4155, (entity.PriceListNo == null) ? 0 : (int)entity.PriceListNo);
                globalComponent.UpdateInt(4330, (entity.Priority == null) ? 0 : (int)entity.Priority);
                globalComponent.UpdateInt(4329, (entity.TraceStatusNo == null) ? 0 : (int)entity.TraceStatusNo);
                globalComponent.UpdateInt(4425, (entity.ExtraCostUnitIVNo == null) ? 0 : (int)entity.ExtraCostUnitIVNo);
                globalComponent.UpdateInt(4424, (entity.ExtraCostUnitIIINo == null) ? 0 : (int)entity.ExtraCostUnitIIINo);
                globalComponent.UpdateInt(4423, (entity.ExtraCostUnitIINo == null) ? 0 : (int)entity.ExtraCostUnitIINo);
                globalComponent.UpdateInt(4422, (entity.ExtraCostUnitINo == null) ? 0 : (int)entity.ExtraCostUnitINo);
                globalComponent.UpdateInt(4421, (entity.OurSupplNo == null) ? 0 : (int)entity.OurSupplNo);
                globalComponent.UpdateStr(4420, entity.DescriptionOfPackages);
                globalComponent.UpdateInt(4419, (entity.ChartererCompanyNo == null) ? 0 : (int)entity.ChartererCompanyNo);
                globalComponent.UpdateInt(5407, (entity.AgentNo == null) ? 0 : (int)entity.AgentNo);
                globalComponent.UpdateInt(5396, (entity.PaymentTypeNo == null) ? 0 : (int)entity.PaymentTypeNo);
                globalComponent.UpdateInt(5459, (entity.OrderCreatedBy == null) ? 0 : (int)entity.OrderCreatedBy);
                globalComponent.UpdateDouble(5458, (entity.TotalEvironmentDuty == null) ? 0 : (double)entity.TotalEvironmentDuty);
                globalComponent.UpdateDouble(5457, (entity.TotalSpecialDuty == null) ? 0 : (double)entity.TotalSpecialDuty);
                globalComponent.UpdateDouble(5547, (entity.TotalWeightDelivered == null) ? 0 : (double)entity.TotalWeightDelivered);
                globalComponent.UpdateDouble(5546, (entity.CurrencyClause == null) ? 0 : (double)entity.CurrencyClause);
                globalComponent.UpdateDouble(5606, (entity.TotalVolumeDelivered == null) ? 0 : (double)entity.TotalVolumeDelivered);
                globalComponent.UpdateDouble(5605, (entity.TotalVolume == null) ? 0 : (double)entity.TotalVolume);
                globalComponent.UpdateInt(5629, (entity.DeliveryOrderYesNo == null) ? 0 : (int)entity.DeliveryOrderYesNo);
                globalComponent.UpdateStr(5624, entity.InvoiceName2);
                globalComponent.UpdateStr(5623, entity.InvoiceName1);
                globalComponent.UpdateStr(5622, entity.ExtraName1);
                globalComponent.UpdateInt(5747, (entity.CusRemainderOrderYesNo == null) ? 0 : (int)entity.CusRemainderOrderYesNo);
                globalComponent.UpdateInt(5810, (entity.NotBreakageYesNo == null) ? 0 : (int)entity.NotBreakageYesNo);
                globalComponent.UpdateStr(5886, entity.Location);
                globalComponent.UpdateDouble(5917, (entity.ReturnOrderReduction == null) ? 0 : (double)entity.ReturnOrderReduction);
                globalComponent.UpdateDouble(5915, (entity.ReturnOrderReductionPer == null) ? 0 : (double)entity.ReturnOrderReductionPer);
                globalComponent.UpdateInt(5912, (entity.ReturnTypeNo == null) ? 0 : (int)entity.ReturnTypeNo);
                globalComponent.UpdateInt(5928, (entity.PrintProfileNo == null) ? 0 : (int)entity.PrintProfileNo);
                globalComponent.UpdateInt(5978, (entity.BlockedYesNo == null) ? 0 : (int)entity.BlockedYesNo);
                globalComponent.UpdateInt(6031, (entity.CustomerTypeNo == null) ? 0 : (int)entity.CustomerTypeNo);
                globalComponent.UpdateInt(6029, (entity.AcceptReplacementArticleYesNo == null) ? 0 : (int)entity.AcceptReplacementArticleYesNo);
                globalComponent.UpdateDouble(6019, (entity.UpperAmountAltPriceList == null) ? 0 : (double)entity.UpperAmountAltPriceList);
                globalComponent.UpdateInt(6018, (entity.AltPriceListYesNo == null) ? 0 : (int)entity.AltPriceListYesNo);
                globalComponent.UpdateInt(6017, (entity.AltPriceListNo == null) ? 0 : (int)entity.AltPriceListNo);
                globalComponent.UpdateStr(6050, entity.FactCustomerNo);
                globalComponent.UpdateInt(6108, (entity.AccountingRuleNo == null) ? 0 : (int)entity.AccountingRuleNo);
                globalComponent.UpdateDouble(6107, (entity.ExchangeRate2 == null) ? 0 : (double)entity.ExchangeRate2);
                globalComponent.UpdateInt(6106, (entity.CurrencyNo2 == null) ? 0 : (int)entity.CurrencyNo2);
                globalComponent.UpdateDouble(6105, (entity.ExchangePaidAmount2 == null) ? 0 : (double)entity.ExchangePaidAmount2);
                globalComponent.UpdateDouble(6104, (entity.ExchangePaidAmount == null) ? 0 : (double)entity.ExchangePaidAmount);
                globalComponent.UpdateInt(6126, (entity.PackListNo == null) ? 0 : (int)entity.PackListNo);
                globalComponent.UpdateDouble(6119, (entity.WithdrawalAmount == null) ? 0 : (double)entity.WithdrawalAmount);
                globalComponent.UpdateDouble(6117, (entity.PaidAmount == null) ? 0 : (double)entity.PaidAmount);
                globalComponent.UpdateInt(6136, (entity.PackingRemainderOrderYesNo == null) ? 0 : (int)entity.PackingRemainderOrderYesNo);
                globalComponent.UpdateInt(6135, (entity.PickingRemainderOrderYesNo == null) ? 0 : (int)entity.PickingRemainderOrderYesNo);
                globalComponent.UpdateDouble(6141, (entity.InvoiceIncreasePer == null) ? 0 : (double)entity.InvoiceIncreasePer);
                globalComponent.UpdateDouble(6144, (entity.InvoiceIncrease == null) ? 0 : (double)entity.InvoiceIncrease);
                globalComponent.UpdateInt(6146, (entity.UpdateStatus == null) ? 0 : (int)entity.UpdateStatus);
                globalComponent.UpdateStr(6164, entity.LastUsedPriority);
                globalComponent.UpdateInt(6194, (entity.DistributionFormulaNo == null) ? 0 : (int)entity.DistributionFormulaNo);
                globalComponent.UpdateInt(6199, (entity.TypeOfDueDate == null) ? 0 : (int)entity.TypeOfDueDate);
                globalComponent.UpdateInt(6219, (entity.ConfirmationBatchNo == null) ? 0 : (int)entity.ConfirmationBatchNo);
                globalComponent.UpdateInt(6220, (entity.PickingListBatchNo == null) ? 0 : (int)entity.PickingListBatchNo);
                globalComponent.UpdateInt(6221, (entity.PackingListBatchNo == null) ? 0 : (int)entity.PackingListBatchNo);
                globalComponent.UpdateDouble(6272, (entity.PurchaseValue == null) ? 0 : (double)entity.PurchaseValue);
                globalComponent.UpdateInt(6283, (entity.EdiStatus == null) ? 0 : (int)entity.EdiStatus);
                globalComponent.UpdateInt(6296, (entity.LeadingOrderYesNo == null) ? 0 : (int)entity.LeadingOrderYesNo);
                globalComponent.UpdateInt(6298, (entity.InterestNoteNo == null) ? 0 : (int)entity.InterestNoteNo);
                globalComponent.UpdateDouble(6302, (entity.SumInterestNote == null) ? 0 : (double)entity.SumInterestNote);
                globalComponent.UpdateDouble(6303, (entity.SumReminderFee == null) ? 0 : (double)entity.SumReminderFee);
                globalComponent.UpdateInt(6327, (entity.PrintOrderConfirmationYesNo == null) ? 0 : (int)entity.PrintOrderConfirmationYesNo);
                globalComponent.UpdateInt(6328, (entity.OrderConfirmationPrintedYesNo == null) ? 0 : (int)entity.OrderConfirmationPrintedYesNo);
                globalComponent.UpdateInt(6334, (entity.PackingListPrintedYesNo == null) ? 0 : (int)entity.PackingListPrintedYesNo);
                globalComponent.UpdateInt(6335, (entity.PickingListPrintedYesNo == null) ? 0 : (int)entity.PickingListPrintedYesNo);
                globalComponent.UpdateInt(6340, (entity.PrintPickingListYesNo == null) ? 0 : (int)entity.PrintPickingListYesNo);
                globalComponent.UpdateInt(6341, (entity.PrintPackingListYesNo == null) ? 0 : (int)entity.PrintPackingListYesNo);
                globalComponent.UpdateInt(6344, (entity.MakeBasisOfInvoiceYesNo == null) ? 0 : (int)entity.MakeBasisOfInvoiceYesNo);
                globalComponent.UpdateInt(6345, (entity.BasisOfInvoiceMaked == null) ? 0 : (int)entity.BasisOfInvoiceMaked);
                globalComponent.UpdateInt(6371, (entity.EDIProfileNo == null) ? 0 : (int)entity.EDIProfileNo);
                globalComponent.UpdateStr(6374, entity.DeliveryEANLocationNo);
                globalComponent.UpdateStr(6379, entity.InvoiceEANLocationNo);
                globalComponent.UpdateInt(6470, (entity.EinvoiceYesNo == null) ? 0 : (int)entity.EinvoiceYesNo);
                globalComponent.UpdateInt(6540, (entity.LineBasedTaxClassNo == null) ? 0 : (int)entity.LineBasedTaxClassNo);
                globalComponent.UpdateInt(6545, (entity.AgreementOrderTemplateNo == null) ? 0 : (int)entity.AgreementOrderTemplateNo);
                globalComponent.UpdateInt(6552, (entity.AgreementOrderCusGroupNo == null) ? 0 : (int)entity.AgreementOrderCusGroupNo);
                globalComponent.UpdateInt(6596, (entity.TypeOfPickingPackingList == null) ? 0 : (int)entity.TypeOfPickingPackingList);
                globalComponent.UpdateInt(6689, (entity.CashPointOfSaleNo == null) ? 0 : (int)entity.CashPointOfSaleNo);
                globalComponent.UpdateStr(6690, entity.BaxNo);
                globalComponent.UpdateStr(6691, entity.CashierTerminalTimeStamp);
                globalComponent.UpdateStr(6692, entity.AuthorizationCode);
                globalComponent.UpdateStr(6693, entity.CardNo);
                globalComponent.UpdateStr(6694, entity.CashierTermStan);
                globalComponent.UpdateInt(6695, (entity.CardIssuerNo == null) ? 0 : (int)entity.CardIssuerNo);
                globalComponent.UpdateStr(6696, entity.CardExpDate);
                globalComponent.UpdateInt(6736, (entity.OnlyCompleteDeliveryYesNo == null) ? 0 : (int)entity.OnlyCompleteDeliveryYesNo);
                globalComponent.UpdateInt(6762, (entity.LastPickingListNo == null) ? 0 : (int)entity.LastPickingListNo);
                globalComponent.UpdateDouble(6769, (entity.PaidAmountCash == null) ? 0 : (double)entity.PaidAmountCash);
                globalComponent.UpdateInt(6807, (entity.OrderMonthNo == null) ? 0 : (int)entity.OrderMonthNo);
                globalComponent.UpdateInt(6808, (entity.OrderYearNo == null) ? 0 : (int)entity.OrderYearNo);
                globalComponent.UpdateDouble(6820, (entity.FreightCost == null) ? 0 : (double)entity.FreightCost);
                globalComponent.UpdateDouble(6824, (entity.ExchangeFreightCost == null) ? 0 : (double)entity.ExchangeFreightCost);
                globalComponent.UpdateDouble(6850, (entity.FreightCostDelivered == null) ? 0 : (double)entity.FreightCostDelivered);
                globalComponent.UpdateDouble(6851, (entity.ExchangeFreightCostDelivered == null) ? 0 : (double)entity.ExchangeFreightCostDelivered);
                globalComponent.UpdateInt(6960, (entity.EDIOrderConfirmationStatus == null) ? 0 : (int)entity.EDIOrderConfirmationStatus);
                globalComponent.UpdateStr(6962, entity.EDISellerRefNo);
                globalComponent.UpdateStr(6963, entity.EDIBuyerRefNo);
                globalComponent.UpdateInt(7042, (entity.CountryType == null) ? 0 : (int)entity.CountryType);
                // Some ids in this block are in a much larger numeric range, such as 10010077 here
                // and 10011393 further down, and they are passed to UpdateStr and UpdateInt in the
                // same way as the smaller ids.
                globalComponent.UpdateStr(10010077, entity.VATRegNo);
                globalComponent.UpdateInt(7571, (entity.AgreementOrderNo == null) ? 0 : (int)entity.AgreementOrderNo);
                globalComponent.UpdateInt(7589, (entity.ChainPriceTypeHasPriorityYesNo == null) ? 0 : (int)entity.ChainPriceTypeHasPriorityYesNo);
                globalComponent.UpdateInt(7706, (entity.EU3PartYesNo == null) ? 0 : (int)entity.EU3PartYesNo);
                globalComponent.UpdateInt(7734, (entity.EDIMessageStatus == null) ? 0 : (int)entity.EDIMessageStatus);
                globalComponent.SetTimeStamp(7735, (entity.EDIMessageStatusTime == null) ? DateTime.MinValue : (DateTime)entity.EDIMessageStatusTime);
                globalComponent.UpdateStr(7736, entity.EDIMessageStatusText);
                globalComponent.UpdateInt(7756, (entity.UltimateCustomerNo == null) ? 0 : (int)entity.UltimateCustomerNo);
                globalComponent.UpdateStr(7785, entity.ShoppingCartID);
                globalComponent.UpdateDouble(7786, (entity.CardReservedAmount == null) ? 0 : (double)entity.CardReservedAmount);
                globalComponent.UpdateDouble(7787, (entity.CardExecutedAmount == null) ? 0 : (double)entity.CardExecutedAmount);
                globalComponent.UpdateInt(7788, (entity.CardPaymentStatus == null) ? 0 : (int)entity.CardPaymentStatus);
                globalComponent.UpdateStr(7790, entity.CardTypeName);
                globalComponent.UpdateInt(7791, (entity.CardCompanyCustomerNo == null) ? 0 : (int)entity.CardCompanyCustomerNo);
                globalComponent.UpdateInt(7801, (entity.NoAutoAdditionsAndDiscountsYesNo == null) ? 0 : (int)entity.NoAutoAdditionsAndDiscountsYesNo);
                globalComponent.UpdateDouble(7820, (entity.QtyNotReturned == null) ? 0 : (double)entity.QtyNotReturned);
                globalComponent.UpdateDouble(7821, (entity.QtySerialNotReturned == null) ? 0 : (double)entity.QtySerialNotReturned);
                globalComponent.UpdateInt(7837, (entity.ContactNoListOfContents == null) ? 0 : (int)entity.ContactNoListOfContents);
                globalComponent.UpdateStr(10010075, entity.GAN);
                globalComponent.UpdateInt(10010083, (entity.TypeOfTransactionNo == null) ? 0 : (int)entity.TypeOfTransactionNo);
                globalComponent.UpdateInt(10010085, (entity.TypeOfTransportNo == null) ? 0 : (int)entity.TypeOfTransportNo);
                globalComponent.UpdateStr(10011393, entity.TidFu);  
                globalComponent.UpdateInt(10011415, (entity.OfferMade == null) ? 0 : (int)entity.OfferMade);
                globalComponent.UpdateStr(10011582, entity.WebshopOrderBasisNo);

                // These fields are still inside the updateAll block, so they follow the same
                // null-to-0 and null-to-MinValue rules as the lines above.
                globalComponent.SetTimeStamp(8346, (entity.CustomersOrderDate == null) ? DateTime.MinValue : (DateTime)entity.CustomersOrderDate);
                globalComponent.SetTimeStamp(8347, (entity.RequestedDeliveryDate == null) ? DateTime.MinValue : (DateTime)entity.RequestedDeliveryDate);
                globalComponent.UpdateStr(8348, entity.RequestedDeliveryTerms);
                globalComponent.UpdateStr(8349, entity.RequestedDeliveryMethod);
                globalComponent.UpdateInt(8350, (entity.EDIAcceptCode == null) ? 0 : (int)entity.EDIAcceptCode);
                globalComponent.UpdateStr(8351, entity.EDIAcceptText);
                globalComponent.UpdateInt(8437, (entity.CustomerPaysMyOutgoingVatYesNo == null) ? 0 : (int)entity.CustomerPaysMyOutgoingVatYesNo);
                globalComponent.UpdateDouble(8495, (entity.ExchangeInvoiceFee == null) ? 0 : (double)entity.ExchangeInvoiceFee);
                globalComponent.UpdateStr(8530, entity.CardTransactionId);
                globalComponent.UpdateInt(8568, (entity.UseElectronicYesNo == null) ? 0 : (int)entity.UseElectronicYesNo);
                globalComponent.UpdateInt(8717, (entity.TimeExportStatus == null) ? 0 : (int)entity.TimeExportStatus);
                globalComponent.SetTimeStamp(8875, (entity.InvoicePeriodStartDate == null) ? DateTime.MinValue : (DateTime)entity.InvoicePeriodStartDate);
                globalComponent.SetTimeStamp(8876, (entity.InvoicePeriodStopDate == null) ? DateTime.MinValue : (DateTime)entity.InvoicePeriodStopDate);
                globalComponent.UpdateStr(8917, entity.OriginalOrderNo);
                globalComponent.UpdateInt(8925, (entity.LastPackingListNo == null) ? 0 : (int)entity.LastPackingListNo);
                globalComponent.UpdateStr(8991, entity.PdfOrderConfirmationLink);
                globalComponent.UpdateInt(9012, (entity.CalcSpecialDutiesYesNo == null) ? 0 : (int)entity.CalcSpecialDutiesYesNo);
                globalComponent.UpdateStr(9098, entity.POSReceiptNo);
                globalComponent.UpdateInt(9198, (entity.UltimateCustomerDeliveryAddressNo == null) ? 0 : (int)entity.UltimateCustomerDeliveryAddressNo);
                globalComponent.UpdateInt(9209, (entity.TreatmentFlags == null) ? 0 : (int)entity.TreatmentFlags);
                // This is the last write of the updateAll block. No save call is made here, so the
                // writes stay in the component's current record until the caller acts on it.
                globalComponent.UpdateInt(9211, (entity.CardVerificationMethod == null) ? 0 : (int)entity.CardVerificationMethod);
            }
        }

        /// <returns>true if order exist</returns>
        bool GetCustomerOrder(GlobalComponent globalComponent, CustomerOrder customerOrder, bool forEdit)
        {
            // A null entity is rejected before any filter is built, because both lookup branches
            // and the fallback read its properties.
            if (customerOrder == null)
                throw new ArgumentNullException("customerOrder");

            // The filter string is rebuilt for each branch. Every FetchFirst call runs against the
            // filter set just before it.
            string tempFilter;

            //Read using Dalveren GUID
            if (String.IsNullOrEmpty(customerOrder.DalverenGUID) == false && String.IsNullOrEmpty(customerOrder.OrderNo))
            {
                // The GUID branch runs only when a GUID is present and OrderNo is empty. Single
                // quotes are doubled so that the value stays inside the quoted literal; for
                // example, a GUID containing ab'c becomes 'ab''c' in the filter.
                tempFilter = String.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9323) //[9323] Dalveren GUID - Text
                                                         , customerOrder.DalverenGUID.Replace("'", "''"));
                // SetFilterRequeryStr applies the filter before FetchFirst, so FetchFirst returns
                // the first record matching the GUID.
                globalComponent.SetFilterRequeryStr(tempFilter);
                // When forEdit is true, the record is fetched for editing and the component stays
                // positioned on it, ready for UpdateVismaCustomerOrder.
                if (globalComponent.FetchFirst(forEdit) == true)
                {
                    // With forEdit false, the fetched record is read into customerOrder. In edit
                    // mode the entity is left untouched, because its values are the ones about to
                    // be written.
                    if (forEdit == false)
                        ReadCustomerOrder(globalComponent, customerOrder);
                    // A match returns at once, so a found GUID never reaches the order-number
                    // branch.
                    return true;
                }
            }

            //Read using order number
            if (String.IsNullOrEmpty(customerOrder.OrderNo) == false)
            {
                //Check to see if order already exists
                tempFilter = String.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(2113)
                                                         , customerOrder.OrderNo.Replace("'", "''"));
                // The order-number filter uses field 2113 and applies the same quote doubling.
                // This branch also handles the case where both GUID and OrderNo are set, in which
                // case the GUID is ignored.
                globalComponent.SetFilterRequeryStr(tempFilter);
                // The GUID branch requires OrderNo to be empty and this branch requires it to be
                // non-empty, so at most one fetch runs per call. A failed GUID lookup therefore
                // falls straight through to the not-found path.
                if (globalComponent.FetchFirst(forEdit) == true)
                {
                    // As in the GUID branch, the entity is filled only when the caller is not
                    // going to edit the record.
                    if (forEdit == false)
                        ReadCustomerOrder(globalComponent, customerOrder);
                    return true;
                }
            }
            
            // This is reached when neither key matched, or when both keys were empty. The method
            // returns false in both modes.
            if (forEdit == false)
            {
                // For a read, the component's data is reset and given its initial values, so
                // ReadCustomerOrder fills the entity from a blank new-order record rather than
                // from whatever the component held before. In edit mode the component is left as
                // it is.
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadCustomerOrder(globalComponent, customerOrder);
            }

            // A false result means no existing order was found. Callers in edit mode can use it to
            // decide between updating and creating.
            return false;
        }

        /// <summary>
        /// Get a customer order from vísma system using our unique key
        /// </summary>
        /// <returns>The order object</returns>
        public CustomerOrder GetCustomerOrderByDalverenGUID(string dalverenGUID)
        {
            // A null or empty GUID returns null without opening a component, because no filter
            // could be built from it.
            if (String.IsNullOrEmpty(dalverenGUID) == true)
                return null;

            // The temporary entity carries only the GUID, so GetCustomerOrder takes the GUID
            // branch as long as the new entity's OrderNo is empty.
            CustomerOrder customerOrder = new CustomerOrder();
            customerOrder.DalverenGUID = dalverenGUID;
            // The component lives only for this lookup and is disposed by the using block on every
            // path, including the early return of a found order.
            using (GlobalComponent globalComponent = new GlobalComponent(Server, 203))
            {
                // EstablishData and BindData are called before the lookup so that the component
                // has data to filter and fetch from.
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The lookup runs with forEdit false, so a found order is read into customerOrder
                // before it is returned.
                if (GetCustomerOrder(globalComponent, customerOrder, false) == true)
                    return customerOrder;

                // When nothing matches, GetCustomerOrder has already filled the entity with
                // initial values, but that entity is discarded and the caller gets null.
                return null;
            }
        }

        /// <summary>
        /// Store an attachment with a customer order in Visma
        /// </summary>
        /// <param name="attachmentFileBytes">The attachment content as byte array</param>
        public void TransferInvoicePdfToOrderDocument(string orderNo, ref byte[] attachmentFileBytes)
        {
            // The base folder always ends in "Attachments\" from GetAttachmentFolder, and the
            // sub-folder and file name are appended by plain concatenation.
            string attachmentFolder = GetAttachmentFolder();
            string attachmentExtension = "pdf";
            // The name is the UTC time to the minute followed by " - Order", the order number and
            // ".pdf". For order 1234 it ends in " - Order1234.pdf". A null orderNo concatenates as
            // an empty string.
            string attachmentFileName = DateTime.UtcNow.ToString("yyyyMMdd-HHmm") + " - Order" + orderNo + ".pdf";

            // The sub-folder starts empty and is filled through the ref parameter of
            // GetAttachmentId.
            string attachmentSubFolder = ""; //Attachment folderid is returned
            int attachmentNoteNo = 0;
            string attachmentNoteText = "";
            // The order's note number and text are looked up first, because GetAttachmentId needs
            // them to tie the attachment to the order's note.
            GetCustomerOrderNoteInfo(orderNo, ref attachmentNoteNo, ref attachmentNoteText);
            // The type id is resolved from the bare extension "pdf", without a dot. The file name
            // above carries its own ".pdf".
            int attachmentTypeId = GetAttachmentTypeId(attachmentExtension);
            // GetAttachmentId returns the attachment's id and, through ref, the sub-folder the
            // file must go in. Both determine the final path below.
            int attachmentId = GetAttachmentId(ref attachmentSubFolder, attachmentFileName, attachmentExtension, attachmentTypeId, attachmentNoteNo, attachmentNoteText);
            // The target folder is created on demand. Directory.CreateDirectory also creates any
            // missing parent folders, so a new sub-folder needs no separate setup.
            if (!Directory.Exists(attachmentFolder + attachmentSubFolder))
            {
                Directory.CreateDirectory(attachmentFolder + attachmentSubFolder);
            }
            // The file is stored as folder + sub-folder + id + "-" + name. With id 57 and
            // sub-folder "X\", for example, it lands at Attachments\X\57-<name>. No separator is
            // inserted after the sub-folder, so one missing a trailing backslash would merge into
            // the file name. File.WriteAllBytes overwrites any existing file with the same path.
            File.WriteAllBytes(attachmentFolder + attachmentSubFolder + attachmentId.ToString() + "-" + attachmentFileName, attachmentFileBytes);
        }

        /// <summary>
        /// Searches the lines in enumeration order and returns the first whose DalverenGUID equals
        /// the given one, using ordinal string equality, which is case-sensitive. A null GUID
        /// matches a line whose GUID is also null.
        /// </summary>
        CustomerOrderLine GetCustomerOrderLine(ICollection<CustomerOrderLine> customerOrderLines, string dalverenGUID)
        {
            // A null collection makes the foreach throw NullReferenceException. An empty
            // collection simply returns null.
            foreach(CustomerOrderLine line in customerOrderLines)
            {
                if (line.DalverenGUID == dalverenGUID)
                    return line;
            }

            // No match returns null, so callers must handle a missing line themselves.
            return null;
        }

        /// <summary>
        /// Returns normally when the order entry accepts the current line, and otherwise always
        /// throws VismaGlobalClientException carrying the messages the entry reports.
        /// </summary>
        void ValidateLine(IBisComOrderEntry orderNavigate)
        {
            // bcValidateLine returns 0 on success. Any other value is treated as a failure.
            if (orderNavigate.bcValidateLine() != 0)
            {
                //- When ValidateLine is not successful these settings gets updated:
                //bcStatus                Set to false 
                //bcStatusRequieredFields To the index of the first required field that is missing 
                //                        OR to 0 if other error(s)
                object status;
                // The three out values are untyped COM results. Only the third, the list of
                // messages, is used to build the exception.
                object statusReqField;
                // When the messages arrive as an array, each element becomes one line of the
                // exception text.
                object statusReqFields;
                orderNavigate.bcGetStatusRequieredFields(out status, out statusReqField, out statusReqFields);
                // The `as` cast yields null when the third value is not an object array, and that
                // case is handled separately below.
                object[] aStatusReqFields = statusReqFields as object[];
                // Without a message array, a generic message is thrown that names the order
                // through field 2113, the same field GetCustomerOrder uses for order numbers.
                if (aStatusReqFields == null)
                    throw new VismaGlobalClientException(String.Format("Unknown exception happend when validating order line in order {0}", orderNavigate.bcGetInt(2113)));
                StringBuilder messageBuilder = new StringBuilder();
                // The foreach casts each array element to string, so a non-string element throws
                // InvalidCastException instead of the client exception.
                foreach (string message in aStatusReqFields)
                {
                    messageBuilder.AppendLine(message);
                }
                // An empty array still throws, but with an empty message, because validation has
                // already failed.
                throw new VismaGlobalClientException(messageBuilder.ToString());
            }
        }

        /// <summary>
        /// Derives the attachment root from the server configuration by appending "Attachments\" to
        /// the component path that the server reports.
        /// </summary>
        string GetAttachmentFolder()
        {
            string serverComponentPath;
            // Only the component path from bcGetServerConfig is used here. The environment value
            // is filled by the call but not read.
            string serverEnvironment = "";
            Server.bcGetServerConfig(out serverEnvironment, out serverComponentPath);
            // A backslash is added only after "Attachments", so the reported path must already end
            // with a separator. Otherwise "Attachments" would be glued onto the last folder name.
            serverComponentPath = serverComponentPath + "Attachments\\";
            return serverComponentPath;
        }
    }
}
