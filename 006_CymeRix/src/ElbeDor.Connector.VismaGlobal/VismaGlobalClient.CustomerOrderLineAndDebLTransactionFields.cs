/*
 * Moves values between entity objects and a GlobalComponent record buffer, addressing every column
 * by a numeric field id. UpdateVismaCustomerOrderLine and UpdateVismaDebLTransaction push entity
 * properties into the component's current record. ReadDebLTransaction pulls the current record
 * back into a DebLTransaction, and GetDebLTransaction first positions the component by filtering
 * on the transaction's UniqueNo. The caller passes in the component, and it holds all state
 * between calls, so whichever record is current when an Update or Read method runs is the one
 * affected. Nullable properties are flattened with GetValueOrDefault on the way in, so an unset
 * value is written as zero or its type's default, not skipped.
 */
using System;
using System.Collections.Generic;
using ElbeDor.Connector.VismaGlobal.Entities;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient
    {
        /// <summary>
        /// Writes a CustomerOrderLine into the component's current record. A small core set (GUID,
        /// article number, name, quantity, unit type, employee, project, department and net price)
        /// is written on every call. PurchasePrice is added only when ShouldTransferInvoiceRowCost
        /// is true. All other fields are written only when updateAll is true, so a call with
        /// updateAll false leaves those columns holding whatever the record already had. The method
        /// does not fetch or save anything itself; the caller positions the record and commits it.
        /// </summary>
        private void UpdateVismaCustomerOrderLine(GlobalComponent globalComponent, CustomerOrderLine entity, bool updateAll)
        {
            // DalverenGUID and the other string properties are passed through without a default,
            // so a null string reaches UpdateStr unchanged.
            globalComponent.UpdateStr(9324, entity.DalverenGUID);
            globalComponent.UpdateStr(2269, entity.ArticleNo);
            globalComponent.UpdateStr(2270, entity.Name);
            // A null numeric property becomes 0 here; for example, a line with Quantity unset is
            // written with quantity 0.0, the same value an explicit zero would give.
            globalComponent.UpdateDouble(2281, entity.Quantity.GetValueOrDefault());
            globalComponent.UpdateInt(5492, entity.UnitTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2264, entity.EmployeeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2266, entity.ProjectNo.GetValueOrDefault());
            globalComponent.UpdateInt(2575, entity.DepNo.GetValueOrDefault());
            // Purchase cost is only sent when the client is set to transfer invoice row cost.
            // Otherwise the cost column keeps its existing value even when updateAll is true,
            // because this field id is not repeated in the updateAll block.
            if (this.ShouldTransferInvoiceRowCost)
            {
                globalComponent.UpdateDouble(2581, entity.PurchasePrice.GetValueOrDefault());
            }
            // NetPrice is the last core field and is written whatever the value of updateAll.
            globalComponent.UpdateDouble(2278, entity.NetPrice.GetValueOrDefault());
            // Everything inside this block is the full column set. Each call writes its own field
            // id and reads only the entity, so the calls do not depend on one another's results.
            if (updateAll)
            {
                globalComponent.UpdateStr(2584, entity.AltArtNo);
                globalComponent.UpdateInt(2576, entity.DiscountGrpArtNo.GetValueOrDefault());
                globalComponent.UpdateStr(2577, entity.EANNo);
                // Properties named YesNo go through UpdateInt, so these flags travel as integers
                // and an unset flag becomes 0.
                globalComponent.UpdateInt(2578, entity.OneSerialNoPerLineYesNo.GetValueOrDefault());
                // Dates go through SetTimeStamp instead of an Update call; an unset date is passed
                // as its type's default value rather than left untouched.
                globalComponent.SetTimeStamp(2579, entity.OrderDate.GetValueOrDefault());
                globalComponent.UpdateInt(2706, entity.OrderType.GetValueOrDefault());
                globalComponent.UpdateStr(2580, entity.PLUNo);
                globalComponent.UpdateInt(2574, entity.PostingTemplateNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2583, entity.TotalDelivered.GetValueOrDefault());
                globalComponent.UpdateDouble(5607, entity.Volume.GetValueOrDefault());
                globalComponent.UpdateInt(2301, entity.AffectSaleYesNo.GetValueOrDefault());
                globalComponent.UpdateDouble(5551, entity.AgreedCurrencyRate.GetValueOrDefault());
                // Amount is written as supplied; this method does not recalculate it from
                // quantity, price or discounts.
                globalComponent.UpdateDouble(2284, entity.Amount.GetValueOrDefault());
                globalComponent.UpdateInt(2784, entity.ArtTypeNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(5632, entity.AvailableFromDate.GetValueOrDefault());
                globalComponent.UpdateStr(7549, entity.BasicUnitText);
                globalComponent.UpdateDouble(5358, entity.BonusAmount.GetValueOrDefault());
                globalComponent.UpdateDouble(5357, entity.BonusPercent.GetValueOrDefault());
                globalComponent.UpdateDouble(2285, entity.CalcFactor.GetValueOrDefault());
                globalComponent.UpdateInt(6091, entity.CampaignPriceListNo.GetValueOrDefault());
                globalComponent.UpdateStr(6385, entity.CatalogRef);
                globalComponent.UpdateDouble(6591, entity.ConfirmedFullCost.GetValueOrDefault());
                globalComponent.UpdateDouble(6590, entity.ConfirmedPurchasePrice.GetValueOrDefault());
                globalComponent.UpdateInt(5550, entity.ContactNo.GetValueOrDefault());
                globalComponent.UpdateInt(6663, entity.CopyToPurchaseOrderYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(2261, entity.CurrencyNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(3861, entity.DateReturned.GetValueOrDefault());
                globalComponent.UpdateDouble(3646, entity.DeductionArticleSubstituted.GetValueOrDefault());
                globalComponent.SetTimeStamp(2287, entity.DeliveryDate.GetValueOrDefault());
                // Week, month and year numbers are separate int fields next to DeliveryDate.
                // Nothing here derives them from the date, so they match it only if the entity
                // supplies matching values.
                globalComponent.UpdateInt(4006, entity.DeliveryDateWeekNo.GetValueOrDefault());
                globalComponent.UpdateInt(4116, entity.DeliveryMonthNo.GetValueOrDefault());
                globalComponent.UpdateInt(5631, entity.DeliveryOrderYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(4117, entity.DeliveryYearNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(6589, entity.DesiredDeliveryDate.GetValueOrDefault());
                // The three discount levels are independent fields, and no combined discount is
                // computed here.
                globalComponent.UpdateDouble(2274, entity.DiscountI.GetValueOrDefault());
                globalComponent.UpdateDouble(2275, entity.DiscountII.GetValueOrDefault());
                globalComponent.UpdateDouble(2276, entity.DiscountIII.GetValueOrDefault());
                globalComponent.SetTimeStamp(3537, entity.DispatchDate.GetValueOrDefault());
                globalComponent.UpdateInt(6187, entity.DistributionFormulaNo.GetValueOrDefault());
                globalComponent.UpdateInt(5461, entity.EnvironmentDutyProfileNo.GetValueOrDefault());
                globalComponent.UpdateInt(6092, entity.EUFiguresNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2292, entity.ExchangeAmount.GetValueOrDefault());
                globalComponent.UpdateDouble(2291, entity.ExchangeRate.GetValueOrDefault());
                globalComponent.UpdateDouble(2800, entity.ExchangeSalesPrice.GetValueOrDefault());
                globalComponent.UpdateInt(4437, entity.ExtraCostUnitIIINo.GetValueOrDefault());
                globalComponent.UpdateInt(4436, entity.ExtraCostUnitIINo.GetValueOrDefault());
                globalComponent.UpdateInt(4435, entity.ExtraCostUnitINo.GetValueOrDefault());
                globalComponent.UpdateInt(4438, entity.ExtraCostUnitIVNo.GetValueOrDefault());
                globalComponent.UpdateInt(7506, entity.FactorCalcMethod.GetValueOrDefault());
                globalComponent.UpdateInt(2298, entity.FIFOYesNo.GetValueOrDefault());
                globalComponent.UpdateDouble(6095, entity.FullCost.GetValueOrDefault());
                globalComponent.UpdateInt(2262, entity.GLSalesAccountNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2279, entity.GrossPrice.GetValueOrDefault());
                globalComponent.UpdateInt(5735, entity.IntermediateGroupNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2286, entity.Invoiced.GetValueOrDefault());
                globalComponent.UpdateInt(2304, entity.InvoiceYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(2259, entity.LanguageNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(4008, entity.LastConfirmationDate.GetValueOrDefault());
                globalComponent.SetTimeStamp(4010, entity.LastInvoiceDate.GetValueOrDefault());
                globalComponent.SetTimeStamp(3863, entity.LastLoanInvoiceDate.GetValueOrDefault());
                globalComponent.SetTimeStamp(4007, entity.LastPackingDate.GetValueOrDefault());
                globalComponent.SetTimeStamp(4009, entity.LastRealDeliveryDate.GetValueOrDefault());
                globalComponent.SetTimeStamp(3858, entity.LoanExpiryDate.GetValueOrDefault());
                globalComponent.UpdateInt(4119, entity.LoanExpiryDateMonthNo.GetValueOrDefault());
                globalComponent.UpdateInt(4118, entity.LoanExpiryDateWeekNo.GetValueOrDefault());
                globalComponent.UpdateInt(4120, entity.LoanExpiryDateYear.GetValueOrDefault());
                globalComponent.UpdateDouble(3859, entity.LoanPrice.GetValueOrDefault());
                globalComponent.UpdateInt(3860, entity.LoanPricePeriodInDays.GetValueOrDefault());
                globalComponent.SetTimeStamp(3857, entity.LoanStartDate.GetValueOrDefault());
                globalComponent.UpdateStr(2268, entity.Location);
                globalComponent.UpdateInt(3918, entity.LotEntryNo.GetValueOrDefault());
                globalComponent.UpdateInt(2290, entity.LotNo.GetValueOrDefault());
                globalComponent.UpdateInt(2258, entity.MainGroupNo.GetValueOrDefault());
                globalComponent.UpdateInt(6924, entity.MiscArticleYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(5497, entity.ModifiedYesNo.GetValueOrDefault());
                globalComponent.UpdateDouble(4649, entity.NetDeliveryAmount.GetValueOrDefault());
                globalComponent.UpdateDouble(4648, entity.NetRemainderAmount.GetValueOrDefault());
                globalComponent.SetTimeStamp(3534, entity.NewDeliveryDate.GetValueOrDefault());
                globalComponent.UpdateInt(5812, entity.NotBreakageYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(4434, entity.NumberOfPackages.GetValueOrDefault());
                globalComponent.UpdateInt(2305, entity.OrderConfirmationYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(5463, entity.OrderCreatedBy.GetValueOrDefault());
                globalComponent.UpdateInt(4005, entity.OrderDateWeekNo.GetValueOrDefault());
                globalComponent.UpdateInt(6193, entity.OrderDelivDateEqualPurchYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(6806, entity.OrderMonthNo.GetValueOrDefault());
                globalComponent.UpdateInt(2302, entity.OrderRegYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(3449, entity.OrderStatus.GetValueOrDefault());
                globalComponent.UpdateInt(6805, entity.OrderYearNo.GetValueOrDefault());
                globalComponent.UpdateInt(6575, entity.OriginalLineNo.GetValueOrDefault());
                globalComponent.UpdateDouble(3402, entity.OriginalPrice.GetValueOrDefault());
                globalComponent.UpdateInt(2303, entity.PackingListYesNo.GetValueOrDefault());
                globalComponent.UpdateStr(3916, entity.Padd1);
                globalComponent.UpdateStr(3917, entity.Padd2);
                // Delivery progress figures such as PartDelivered and Remainder are copied
                // straight from the entity; no check here keeps them in line with Quantity.
                globalComponent.UpdateDouble(2282, entity.PartDelivered.GetValueOrDefault());
                globalComponent.UpdateDouble(5495, entity.PartDeliveredPerUnit.GetValueOrDefault());
                globalComponent.UpdateInt(6659, entity.PickedBy.GetValueOrDefault());
                globalComponent.UpdateInt(3647, entity.PickedYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(6573, entity.PickingListNo.GetValueOrDefault());
                globalComponent.UpdateInt(2306, entity.PickingListYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(4157, entity.PriceListNo.GetValueOrDefault());
                globalComponent.UpdateInt(6101, entity.PriceRoundingCode.GetValueOrDefault());
                globalComponent.UpdateInt(4334, entity.Priority.GetValueOrDefault());
                globalComponent.UpdateInt(2265, entity.ProductNo.GetValueOrDefault());
                globalComponent.UpdateDouble(6329, entity.QtyConfirmed.GetValueOrDefault());
                globalComponent.UpdateDouble(6332, entity.QtyLastConfirmed.GetValueOrDefault());
                globalComponent.UpdateDouble(6339, entity.QtyLastPacked.GetValueOrDefault());
                globalComponent.UpdateDouble(6337, entity.QtyLastPicked.GetValueOrDefault());
                globalComponent.UpdateDouble(6640, entity.QtyManualReserved.GetValueOrDefault());
                globalComponent.UpdateDouble(6331, entity.QtyPacked.GetValueOrDefault());
                globalComponent.UpdateDouble(5494, entity.QtyPerUnit.GetValueOrDefault());
                globalComponent.UpdateDouble(6330, entity.QtyPicked.GetValueOrDefault());
                globalComponent.UpdateDouble(3862, entity.QtyReturned.GetValueOrDefault());
                globalComponent.UpdateDouble(6343, entity.QtyToBasisOfInvoice.GetValueOrDefault());
                globalComponent.UpdateDouble(6333, entity.QtyToConfirmation.GetValueOrDefault());
                globalComponent.UpdateDouble(6338, entity.QtyToPacking.GetValueOrDefault());
                globalComponent.UpdateDouble(6336, entity.QtyToPicking.GetValueOrDefault());
                // QtyPerUnit above and QuantityPerUnit here are different entity properties
                // written to different field ids.
                globalComponent.UpdateDouble(2272, entity.QuantityPerUnit.GetValueOrDefault());
                globalComponent.UpdateStr(2271, entity.QuantityPerUnitText);
                globalComponent.UpdateStr(3535, entity.ReferenceID);
                globalComponent.SetTimeStamp(4057, entity.RegistrationDate.GetValueOrDefault());
                globalComponent.UpdateDouble(2283, entity.Remainder.GetValueOrDefault());
                globalComponent.UpdateDouble(5496, entity.RemainderPerUnit.GetValueOrDefault());
                globalComponent.UpdateInt(2296, entity.ReminderYesNo.GetValueOrDefault());
                globalComponent.UpdateStr(5764, entity.ReplacedArticleNo);
                globalComponent.UpdateInt(5762, entity.ReplacementArticleType.GetValueOrDefault());
                globalComponent.UpdateInt(5341, entity.SalaryDeductionTypeNo.GetValueOrDefault());
                globalComponent.UpdateInt(3022, entity.SerialNoProfileNo.GetValueOrDefault());
                globalComponent.UpdateInt(2293, entity.SerialNoYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(5462, entity.SpecialDutyProfileNo.GetValueOrDefault());
                globalComponent.UpdateInt(6661, entity.SplitLineYesNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(5464, entity.StartDate.GetValueOrDefault());
                globalComponent.UpdateInt(2297, entity.StockControlYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(3538, entity.StockProfileNo.GetValueOrDefault());
                globalComponent.SetTimeStamp(5465, entity.StopDate.GetValueOrDefault());
                globalComponent.UpdateInt(4433, entity.StorageTypeNo.GetValueOrDefault());
                globalComponent.UpdateInt(6799, entity.StructureID.GetValueOrDefault());
                globalComponent.UpdateInt(2300, entity.StructureLevel.GetValueOrDefault());
                globalComponent.UpdateDouble(2299, entity.StructureQuantity.GetValueOrDefault());
                globalComponent.UpdateInt(2294, entity.StructurOfMaterialYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(2254, entity.SubGroupNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2280, entity.SuggestedRetailPrice.GetValueOrDefault());
                globalComponent.UpdateStr(7035, entity.SupplArtName);
                globalComponent.UpdateStr(7034, entity.SupplArtNo);
                globalComponent.UpdateInt(2260, entity.SupplierNo.GetValueOrDefault());
                globalComponent.UpdateInt(2257, entity.TaxClassNo.GetValueOrDefault());
                globalComponent.UpdateInt(4333, entity.TraceStatusNo.GetValueOrDefault());
                globalComponent.UpdateInt(5342, entity.TransferToOrderYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(5343, entity.TransferToSalaryYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(3536, entity.TreatmentCode.GetValueOrDefault());
                globalComponent.UpdateInt(3376, entity.TypeOfGuaranteeNo.GetValueOrDefault());
                globalComponent.UpdateInt(6576, entity.TypeOfReservation.GetValueOrDefault());
                globalComponent.UpdateDouble(5493, entity.UnitFactor.GetValueOrDefault());
                globalComponent.UpdateDouble(7512, entity.UnitHeight.GetValueOrDefault());
                globalComponent.UpdateDouble(7510, entity.UnitLength.GetValueOrDefault());
                globalComponent.UpdateInt(7513, entity.UnitRounding.GetValueOrDefault());
                globalComponent.UpdateInt(7556, entity.UnitVariableQtyYesNo.GetValueOrDefault());
                globalComponent.UpdateDouble(7511, entity.UnitWidth.GetValueOrDefault());
                globalComponent.UpdateInt(2903, entity.UsedPriceType.GetValueOrDefault());
                globalComponent.UpdateInt(2288, entity.VATCode.GetValueOrDefault());
                globalComponent.UpdateDouble(2289, entity.VATPer.GetValueOrDefault());
                globalComponent.UpdateInt(2267, entity.WareHouseNo.GetValueOrDefault());
                globalComponent.UpdateDouble(2277, entity.Weight.GetValueOrDefault());
                globalComponent.UpdateDouble(7591, entity.TotalDeliveredPerUnit.GetValueOrDefault());
                globalComponent.UpdateDouble(7724, entity.OriginalQuantity.GetValueOrDefault());
                globalComponent.UpdateInt(7758, entity.UltimateCustomerNo.GetValueOrDefault());
                globalComponent.UpdateStr(7759, entity.PackagingDescription);
                globalComponent.UpdateDouble(8077, entity.Postage.GetValueOrDefault());
                globalComponent.UpdateDouble(8078, entity.HandlingCharge.GetValueOrDefault());
                globalComponent.UpdateStr(8101, entity.GiftCardNo);
                globalComponent.UpdateInt(8298, entity.BuyersOrderLineNo.GetValueOrDefault());
                globalComponent.UpdateStr(8299, entity.BuyersArticleNo);
                globalComponent.UpdateStr(8300, entity.BuyersDescription);
                globalComponent.UpdateDouble(8344, entity.PriceLabeled.GetValueOrDefault());
                globalComponent.UpdateDouble(8352, entity.RequestedQuantity.GetValueOrDefault());
                globalComponent.UpdateStr(8353, entity.RequestedUnit);
                globalComponent.UpdateInt(8354, entity.EDIAcceptCode.GetValueOrDefault());
                globalComponent.UpdateStr(8355, entity.EDIAcceptText);
                globalComponent.UpdateInt(8434, entity.ServiceArticleTypeYesNo.GetValueOrDefault());
                globalComponent.UpdateInt(8470, entity.AlwaysSetDeliveredQtyToZeroYesNo.GetValueOrDefault());
                globalComponent.UpdateStr(8497, entity.Name2);
                globalComponent.UpdateDouble(8532, entity.QtyToBasisOfInvoicePerUnit.GetValueOrDefault());
                globalComponent.UpdateInt(8719, entity.TimeInvHandlingHdrNo.GetValueOrDefault());
                globalComponent.UpdateInt(8770, entity.DeliveryDateVersion.GetValueOrDefault());
                globalComponent.UpdateInt(8794, entity.RefOrgLineNo.GetValueOrDefault());
                globalComponent.UpdateInt(8837, entity.EDILineNo.GetValueOrDefault());
                globalComponent.UpdateStr(8921, entity.OriginalOrderNo);
                globalComponent.UpdateInt(8922, entity.PackingListNo.GetValueOrDefault());
                globalComponent.UpdateStr(9000, entity.EDIUnitCode);
                // UniqueID is the only non-string property in this method passed without
                // GetValueOrDefault, so it is written exactly as the entity holds it.
                globalComponent.UpdateInt(9009, entity.UniqueID);
                globalComponent.UpdateInt(9157, entity.TravelNo.GetValueOrDefault());
                // The travel transfer date follows the same rule as the other dates: an unset
                // value is written as its type's default.
                globalComponent.SetTimeStamp(9158, entity.TravelTransferDate.GetValueOrDefault());
                globalComponent.UpdateInt(9159, entity.TravelTransferRef.GetValueOrDefault());
                globalComponent.UpdateStr(9160, entity.TravelVoucherTypeName);
                globalComponent.UpdateInt(9200, entity.UltimateCustomerDeliveryAddressNo.GetValueOrDefault());
                globalComponent.UpdateInt(9206, entity.TravelCustomerNo.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Copies the component's current record into each listed DebLTransaction property,
        /// overwriting whatever the entity held. It reads whichever record is current, so the
        /// component must be positioned first, as GetDebLTransaction does with FetchFirst or with
        /// InitData and SetInitialValues. Field ids match those used by UpdateVismaDebLTransaction,
        /// so a read followed by an update writes the shared columns back unchanged.
        /// </summary>
        private void ReadDebLTransaction(GlobalComponent globalComponent, DebLTransaction entity)
        {
            entity.AccountingYear = globalComponent.GetInt(1492);
            entity.AgreementCode = globalComponent.GetInt(1519);
            entity.Amount = globalComponent.GetDouble(1506);
            entity.BatchNo = globalComponent.GetInt(1503);
            entity.CollectionCode = globalComponent.GetInt(1516);
            entity.CollectionDate = globalComponent.GetTimeStamp(1517);
            entity.ContraEntryChainNo = globalComponent.GetInt(1509);
            entity.ContraEntryNo = globalComponent.GetInt(1508);
            entity.CorrectedFromUniqueNo = globalComponent.GetInt(4639);
            entity.CountryType = globalComponent.GetInt(7054);
            // Created, CreatedBy, LastUpdate, LastUpdatedBy, UniqueNo and UtilityBits are read
            // here but not written by UpdateVismaDebLTransaction. Changes made to them on the
            // entity therefore do not reach the record through that method.
            entity.Created = globalComponent.GetTimeStamp(4793);
            entity.CreatedBy = globalComponent.GetInt(4792);
            entity.CurrencyNo = globalComponent.GetInt(1499);
            entity.CustomerNo = globalComponent.GetInt(2063);
            entity.DebtColAgencyCaseNo = globalComponent.GetStr(6249);
            entity.DebtColAgencyStatus = globalComponent.GetInt(6243);
            entity.DelayDate = globalComponent.GetTimeStamp(1520);
            entity.DepNo = globalComponent.GetInt(1501);
            entity.Description = globalComponent.GetStr(1505);
            entity.DueDate = globalComponent.GetTimeStamp(1511);
            entity.EmployeeNo = globalComponent.GetInt(1495);
            entity.ExchangeAmount = globalComponent.GetDouble(1507);
            entity.ExchangeRate = globalComponent.GetDouble(3638);
            entity.ExtraCostUnitIIINo = globalComponent.GetInt(4395);
            entity.ExtraCostUnitIINo = globalComponent.GetInt(4394);
            entity.ExtraCostUnitINo = globalComponent.GetInt(4393);
            entity.ExtraCostUnitIVNo = globalComponent.GetInt(4396);
            entity.GLAccRec = globalComponent.GetInt(1943);
            // The explicit cast narrows the int field to short for this property; LedgerFlag below
            // is handled the same way.
            entity.InterestCalcYesNo = (short)globalComponent.GetInt(1518);
            entity.Kid = globalComponent.GetStr(1510);
            entity.LastDateInterestCalculation = globalComponent.GetTimeStamp(1515);
            entity.LastDateReminder = globalComponent.GetTimeStamp(1514);
            entity.LastUpdate = globalComponent.GetTimeStamp(4795);
            entity.LastUpdatedBy = globalComponent.GetInt(4794);
            entity.NumberOfReminders = globalComponent.GetInt(1513);
            entity.OldCustomerNo = globalComponent.GetStr(7566);
            entity.PaymentCode = globalComponent.GetInt(1512);
            entity.Period = globalComponent.GetInt(1493);
            entity.PLDocNo = globalComponent.GetInt(6430);
            entity.ProductNo = globalComponent.GetInt(1497);
            entity.ProjectNo = globalComponent.GetInt(1498);
            entity.Quantity = globalComponent.GetDouble(1522);
            entity.RemitDate = globalComponent.GetTimeStamp(6163);
            entity.RemittanceProfileNo = globalComponent.GetInt(5406);
            entity.RestAmount = globalComponent.GetDouble(1944);
            entity.StatusTransaction = globalComponent.GetInt(4638);
            entity.SuppliersInvoiceNo = globalComponent.GetStr(1521);
            entity.TermsOfPayCustNo = globalComponent.GetInt(1496);
            // UniqueNo comes from field 1502, the same field GetDebLTransaction filters on. After
            // a read the entity carries the key needed to fetch this record again.
            entity.UniqueNo = globalComponent.GetInt(1502);
            entity.UtilityBits = globalComponent.GetStr(4205);
            entity.VoucherDate = globalComponent.GetTimeStamp(1494);
            entity.VoucherNo = globalComponent.GetInt(1504);
            entity.VoucherTypeNo = globalComponent.GetInt(1500);
            entity.WeekNo = globalComponent.GetInt(2728);
            entity.EntryDate = globalComponent.GetTimeStamp(7808);
            entity.BankReconciliationRef = globalComponent.GetStr(7876);
            entity.VoucherChainNo = globalComponent.GetInt(7887);
            entity.ChangeDone = globalComponent.GetInt(7934);
            // These fields have much larger ids than the rest but go through the same Get calls
            // with no special handling.
            entity.VoucherSerialNo = globalComponent.GetStr(10011169);
            entity.CustomerInvoiceNo = globalComponent.GetStr(10011188);
            entity.LedgerFlag = (short)globalComponent.GetInt(10011328);
            entity.VoucherID = globalComponent.GetInt(8668);
            entity.BankReconciliationStatus = globalComponent.GetInt(8914);
        }

        /// <summary>
        /// Writes a DebLTransaction into the component's current record, mirroring
        /// ReadDebLTransaction field for field except for the audit, key and UtilityBits fields
        /// noted there. Every listed property is written on each call. Unset nullable values are
        /// sent as 0 or their type's default, and string properties are passed through as they are.
        /// </summary>
        private void UpdateVismaDebLTransaction(GlobalComponent globalComponent, DebLTransaction entity, bool updateAll)
        {
            // AccountingYear, Period and WeekNo are written as given; none of them is derived from
            // VoucherDate here.
            globalComponent.UpdateInt(1492, entity.AccountingYear.GetValueOrDefault());
            globalComponent.UpdateInt(1519, entity.AgreementCode.GetValueOrDefault());
            globalComponent.UpdateDouble(1506, entity.Amount.GetValueOrDefault());
            globalComponent.UpdateInt(1503, entity.BatchNo.GetValueOrDefault());
            globalComponent.UpdateInt(1516, entity.CollectionCode.GetValueOrDefault());
            globalComponent.SetTimeStamp(1517, entity.CollectionDate.GetValueOrDefault());
            globalComponent.UpdateInt(1509, entity.ContraEntryChainNo.GetValueOrDefault());
            globalComponent.UpdateInt(1508, entity.ContraEntryNo.GetValueOrDefault());
            globalComponent.UpdateInt(4639, entity.CorrectedFromUniqueNo.GetValueOrDefault());
            globalComponent.UpdateInt(7054, entity.CountryType.GetValueOrDefault());
            globalComponent.UpdateInt(1499, entity.CurrencyNo.GetValueOrDefault());
            globalComponent.UpdateInt(2063, entity.CustomerNo.GetValueOrDefault());
            globalComponent.UpdateStr(6249, entity.DebtColAgencyCaseNo);
            globalComponent.UpdateInt(6243, entity.DebtColAgencyStatus.GetValueOrDefault());
            globalComponent.SetTimeStamp(1520, entity.DelayDate.GetValueOrDefault());
            globalComponent.UpdateInt(1501, entity.DepNo.GetValueOrDefault());
            globalComponent.UpdateStr(1505, entity.Description);
            globalComponent.SetTimeStamp(1511, entity.DueDate.GetValueOrDefault());
            globalComponent.UpdateInt(1495, entity.EmployeeNo.GetValueOrDefault());
            globalComponent.UpdateDouble(1507, entity.ExchangeAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(3638, entity.ExchangeRate.GetValueOrDefault());
            globalComponent.UpdateInt(4395, entity.ExtraCostUnitIIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4394, entity.ExtraCostUnitIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4393, entity.ExtraCostUnitINo.GetValueOrDefault());
            globalComponent.UpdateInt(4396, entity.ExtraCostUnitIVNo.GetValueOrDefault());
            globalComponent.UpdateInt(1943, entity.GLAccRec.GetValueOrDefault());
            // InterestCalcYesNo is read back through a short cast but written through UpdateInt;
            // the short value widens to int without loss, and LedgerFlag below works the same way.
            globalComponent.UpdateInt(1518, entity.InterestCalcYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(1510, entity.Kid);
            globalComponent.SetTimeStamp(1515, entity.LastDateInterestCalculation.GetValueOrDefault());
            globalComponent.SetTimeStamp(1514, entity.LastDateReminder.GetValueOrDefault());
            globalComponent.UpdateInt(1513, entity.NumberOfReminders.GetValueOrDefault());
            globalComponent.UpdateStr(7566, entity.OldCustomerNo);
            globalComponent.UpdateInt(1512, entity.PaymentCode.GetValueOrDefault());
            globalComponent.UpdateInt(1493, entity.Period.GetValueOrDefault());
            globalComponent.UpdateInt(6430, entity.PLDocNo.GetValueOrDefault());
            globalComponent.UpdateInt(1497, entity.ProductNo.GetValueOrDefault());
            globalComponent.UpdateInt(1498, entity.ProjectNo.GetValueOrDefault());
            globalComponent.UpdateDouble(1522, entity.Quantity.GetValueOrDefault());
            globalComponent.SetTimeStamp(6163, entity.RemitDate.GetValueOrDefault());
            globalComponent.UpdateInt(5406, entity.RemittanceProfileNo.GetValueOrDefault());
            // RestAmount is written alongside Amount with no relation between the two enforced
            // here.
            globalComponent.UpdateDouble(1944, entity.RestAmount.GetValueOrDefault());
            globalComponent.UpdateInt(4638, entity.StatusTransaction.GetValueOrDefault());
            globalComponent.UpdateStr(1521, entity.SuppliersInvoiceNo);
            globalComponent.UpdateInt(1496, entity.TermsOfPayCustNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(1494, entity.VoucherDate.GetValueOrDefault());
            globalComponent.UpdateInt(1504, entity.VoucherNo.GetValueOrDefault());
            globalComponent.UpdateInt(1500, entity.VoucherTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2728, entity.WeekNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(7808, entity.EntryDate.GetValueOrDefault());
            globalComponent.UpdateStr(7876, entity.BankReconciliationRef);
            globalComponent.UpdateInt(7887, entity.VoucherChainNo.GetValueOrDefault());
            globalComponent.UpdateInt(7934, entity.ChangeDone.GetValueOrDefault());
            globalComponent.UpdateStr(10011169, entity.VoucherSerialNo);
            globalComponent.UpdateStr(10011188, entity.CustomerInvoiceNo);
            globalComponent.UpdateInt(10011328, entity.LedgerFlag.GetValueOrDefault());
            globalComponent.UpdateInt(8668, entity.VoucherID.GetValueOrDefault());
            globalComponent.UpdateInt(8914, entity.BankReconciliationStatus.GetValueOrDefault());
        }

        /// <summary>
        /// Loads the DebLTransaction identified by its UniqueNo, or prepares defaults, and reports
        /// whether a stored record was found. With forEdit false the entity is filled in both
        /// cases: from the matched record when one exists, otherwise from the component's initial
        /// values. With forEdit true the method only positions the component and leaves the entity
        /// unchanged, so the fetched record stays current for a following write such as
        /// UpdateVismaDebLTransaction.
        /// </summary>
        private bool GetDebLTransaction(GlobalComponent globalComponent, DebLTransaction debLTransaction, bool forEdit)
        {
            // A null entity is rejected before the component is touched, so no filter or fetch
            // happens on that path.
            if (debLTransaction == null)
            {
                throw new ArgumentNullException("debLTransaction");
            }
            // Without a UniqueNo there is nothing to look up, so the fetch is skipped and control
            // falls through to the not-found path.
            if (debLTransaction.UniqueNo.HasValue)
            {
                // The filter compares the column name for field 1502, obtained from the component,
                // with the key. For UniqueNo 42 the string is " <column> = 42", with a leading
                // space. The integer is formatted without quotes.
                string requeryStr = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(1502), debLTransaction.UniqueNo.Value);
                // The filter is set on the component and is not cleared in this method, so later
                // fetches on the same component run with it unless something resets it.
                globalComponent.SetFilterRequeryStr(requeryStr);
                // forEdit is passed through to FetchFirst, which decides how the record is
                // fetched; a false result means no record matched, and control falls through
                // below.
                if (globalComponent.FetchFirst(forEdit))
                {
                    // In edit mode the entity is not overwritten, so values already set on it
                    // survive for a following update.
                    if (!forEdit)
                    {
                        ReadDebLTransaction(globalComponent, debLTransaction);
                    }
                    // true means a stored record matched, whatever the value of forEdit.
                    return true;
                }
            }
            // Reached when UniqueNo is unset or no record matched. In edit mode nothing else
            // happens and false is returned, leaving the component as the filter and fetch, if
            // any, left it.
            if (!forEdit)
            {
                // The buffer is reset and given initial values before the read. A caller asking
                // for a UniqueNo that does not exist gets an entity filled with those initial
                // values, including whatever UniqueNo the component then holds in place of its own
                // key.
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadDebLTransaction(globalComponent, debLTransaction);
            }
            // false tells the caller that the entity holds initial values, or in edit mode that
            // nothing was read, rather than a stored record.
            return false;
        }
    }
}
