/*
 * Selects customer order copies that have at least one related row dated at or after a cut-off,
 * and maps one order-line row onto a CustomerOrderLine entity. The query method opens a
 * GlobalComponent, prepares it with EstablishData and BindData, sets a raw SQL EXISTS filter, and
 * then walks the result with FetchFirst and FetchNext. It hands each positioned row to
 * ReadCustomerOrderCopy. ReadCustomerOrderLine follows the same cursor pattern: it reads whatever
 * row the component is on and never moves the cursor, so a caller must fetch before calling it. A
 * configuration-backed flag, ShouldTransferInvoiceRowCost, is also exposed to the rest of the
 * partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;
using ElbeDor.Integration;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Returns a newly built list that is empty rather than null when nothing matches. Each
        /// element is filled from one row of the filtered component, so one filter run yields one
        /// list.
        /// </summary>
        public ICollection<CustomerOrderCopy> GetCustomerOrderCopiesInvoicedSince(DateTime fromUtc)
        {
            // The cut-off is written into the SQL below as a literal, and the code turns it into
            // machine-local time first. For example, 08:00 UTC on a UTC+2 machine becomes '…
            // 10:00:00'. ConvertTimeFromUtc treats a value of Kind Unspecified as UTC and throws
            // ArgumentException for Kind Local, so callers must not pass local times.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            // The using block disposes the component when the method returns or throws. The list
            // is complete before that happens, because the return sits inside the block.
            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                // The code calls these two steps in this order, before the filter is set and
                // before any fetch. Keep that sequence when adding calls here.
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The filter resolves the subquery table through GetTableName and all column names
                // through GetTableObjectName, so no names are hard-coded. A row of the outer set
                // is kept when a related row exists where column {1} equals column {2}, column {3}
                // is 0, and column {4} is on or after the cut-off. When {4} is null, IsNull
                // compares column {5} instead. The date uses InvariantCulture so that ':' and '-'
                // don't vary with the machine culture, and SQL Server style 121 reads that
                // yyyy-MM-dd HH:mm:ss text. Fractional seconds are dropped, so 10:15:30.750
                // becomes '10:15:30' and a related row at 10:15:30.200 also qualifies. EXISTS
                // returns an outer row once however many related rows match.
                var filter = string.Format(CultureInfo.InvariantCulture, " exists (select * from {0} where {1} = {2} and {3} = 0 and IsNull({4}, {5}) >= convert(datetime, '{6:yyyy-MM-dd HH:mm:ss}', 121) ) ",
                    globalComponent.GetTableName(137),
                    globalComponent.GetTableObjectName(1504),
                    globalComponent.GetTableObjectName(2184),
                    globalComponent.GetTableObjectName(1944),
                    globalComponent.GetTableObjectName(4795),
                    globalComponent.GetTableObjectName(4793),
                    fromUtc
                );

                // The filter must be set before FetchFirst so that the first fetch already runs
                // against it.
                globalComponent.SetFilterRequeryStr(filter);

                // The list is created before fetching, so when FetchFirst finds no row the caller
                // still gets an empty list.
                var customerOrderCopies = new List<CustomerOrderCopy>();
                // A false result means nothing matched, and the loop is skipped entirely.
                if (globalComponent.FetchFirst(false))
                {
                    // A do/while is used because FetchFirst has already positioned the first row.
                    // A plain while over FetchNext would skip that first row.
                    do
                    {
                        // A new entity is created per row, so each list entry is a separate
                        // instance. ReadCustomerOrderCopy fills it from the current row.
                        var copy = new CustomerOrderCopy();
                        ReadCustomerOrderCopy(globalComponent, copy);
                        customerOrderCopies.Add(copy);
                    } while (globalComponent.FetchNext(false));
                }

                // Returning inside the using block means the list is handed back before the
                // component is disposed.
                return customerOrderCopies;
            }
        }

        /// <summary>
        /// This expression-bodied property calls ConfigurationUtil on every access instead of
        /// storing the value once. Each read therefore gets whatever the configuration call returns
        /// at that moment.
        /// </summary>
        private bool ShouldTransferInvoiceRowCost => ConfigurationUtil.GetConfigurationValueAsBoolean(Configuration.TransferInvoiceRowCost);

        #region Read

        /// <summary>
        /// Copies the listed columns of the component's current row into the supplied entity, in
        /// place. It neither fetches nor checks that a row is positioned, so the caller owns cursor
        /// placement and creation of the entity. Properties not assigned here keep their earlier
        /// values, so a reused entity carries stale data in unmapped fields. Each numeric id is
        /// passed straight to a typed getter (GetStr, GetInt, GetDouble, GetTimeStamp), and the
        /// getter chosen must fit the property it feeds. Timestamps are stored as the getter
        /// returns them, with no UTC conversion in this method, unlike the cut-off handling above.
        /// </summary>
        private void ReadCustomerOrderLine(GlobalComponent globalComponent, CustomerOrderLine entity)
        {
            // This first group is alphabetical by property name on its own, separate from the
            // larger alphabetical block that follows.
            entity.AltArtNo = globalComponent.GetStr(2584);
            entity.DepNo = globalComponent.GetInt(2575);
            entity.DiscountGrpArtNo = globalComponent.GetInt(2576);
            entity.EANNo = globalComponent.GetStr(2577);
            // The (short?) cast narrows the getter's result to the property's type. Some YesNo
            // fields, such as CopyToPurchaseOrderYesNo, OrderConfirmationYesNo, PickingListYesNo,
            // SplitLineYesNo and ServiceArticleTypeYesNo, are assigned without a cast. Check the
            // property's type before copying either pattern to a new field.
            entity.OneSerialNoPerLineYesNo = (short?)globalComponent.GetInt(2578);
            entity.OrderDate = globalComponent.GetTimeStamp(2579);
            entity.OrderType = globalComponent.GetInt(2706);
            entity.PLUNo = globalComponent.GetStr(2580);
            entity.PostingTemplateNo = globalComponent.GetInt(2574);
            entity.PurchasePrice = globalComponent.GetDouble(2581);
            entity.TotalDelivered = globalComponent.GetDouble(2583);
            entity.Volume = globalComponent.GetDouble(5607);

            // This block runs alphabetically by property name, so a duplicate or missing mapping
            // is easy to spot when a field is added in its sorted place.
            entity.AffectSaleYesNo = (short?)globalComponent.GetInt(2301);
            entity.AgreedCurrencyRate = globalComponent.GetDouble(5551);
            entity.Amount = globalComponent.GetDouble(2284);
            entity.ArticleNo = globalComponent.GetStr(2269);
            entity.ArtTypeNo = globalComponent.GetInt(2784);
            entity.AvailableFromDate = globalComponent.GetTimeStamp(5632);
            entity.BasicUnitText = globalComponent.GetStr(7549);
            entity.BonusAmount = globalComponent.GetDouble(5358);
            entity.BonusPercent = globalComponent.GetDouble(5357);
            entity.CalcFactor = globalComponent.GetDouble(2285);
            entity.CampaignPriceListNo = globalComponent.GetInt(6091);
            entity.CatalogRef = globalComponent.GetStr(6385);
            entity.ConfirmedFullCost = globalComponent.GetDouble(6591);
            entity.ConfirmedPurchasePrice = globalComponent.GetDouble(6590);
            entity.ContactNo = globalComponent.GetInt(5550);
            // No cast here, unlike most YesNo fields, so this property takes GetInt's type
            // directly.
            entity.CopyToPurchaseOrderYesNo = globalComponent.GetInt(6663);
            entity.Created = globalComponent.GetTimeStamp(5000);
            entity.CreatedBy = globalComponent.GetInt(4999);
            entity.CurrencyNo = globalComponent.GetInt(2261);
            entity.DateReturned = globalComponent.GetTimeStamp(3861);
            entity.DeductionArticleSubstituted = globalComponent.GetDouble(3646);
            entity.DeliveryDate = globalComponent.GetTimeStamp(2287);
            entity.DeliveryDateWeekNo = globalComponent.GetInt(4006);
            entity.DeliveryMonthNo = globalComponent.GetInt(4116);
            entity.DeliveryOrderYesNo = (short?)globalComponent.GetInt(5631);
            entity.DeliveryYearNo = globalComponent.GetInt(4117);
            entity.DesiredDeliveryDate = globalComponent.GetTimeStamp(6589);
            entity.DiscountI = globalComponent.GetDouble(2274);
            entity.DiscountII = globalComponent.GetDouble(2275);
            entity.DiscountIII = globalComponent.GetDouble(2276);
            entity.DispatchDate = globalComponent.GetTimeStamp(3537);
            entity.DistributionFormulaNo = globalComponent.GetInt(6187);
            entity.EmployeeNo = globalComponent.GetInt(2264);
            entity.EnvironmentDutyProfileNo = globalComponent.GetInt(5461);
            entity.EUFiguresNo = globalComponent.GetInt(6092);
            entity.ExchangeAmount = globalComponent.GetDouble(2292);
            entity.ExchangeRate = globalComponent.GetDouble(2291);
            entity.ExchangeSalesPrice = globalComponent.GetDouble(2800);
            entity.ExtraCostUnitIIINo = globalComponent.GetInt(4437);
            entity.ExtraCostUnitIINo = globalComponent.GetInt(4436);
            entity.ExtraCostUnitINo = globalComponent.GetInt(4435);
            entity.ExtraCostUnitIVNo = globalComponent.GetInt(4438);
            entity.FactorCalcMethod = globalComponent.GetInt(7506);
            entity.FIFOYesNo = (short?)globalComponent.GetInt(2298);
            entity.FullCost = globalComponent.GetDouble(6095);
            entity.GLSalesAccountNo = globalComponent.GetInt(2262);
            entity.GrossPrice = globalComponent.GetDouble(2279);
            entity.IntermediateGroupNo = globalComponent.GetInt(5735);
            entity.Invoiced = globalComponent.GetDouble(2286);
            entity.InvoiceYesNo = (short?)globalComponent.GetInt(2304);
            entity.LanguageNo = globalComponent.GetInt(2259);
            entity.LastConfirmationDate = globalComponent.GetTimeStamp(4008);
            entity.LastInvoiceDate = globalComponent.GetTimeStamp(4010);
            entity.LastLoanInvoiceDate = globalComponent.GetTimeStamp(3863);
            entity.LastPackingDate = globalComponent.GetTimeStamp(4007);
            entity.LastRealDeliveryDate = globalComponent.GetTimeStamp(4009);
            entity.LastUpdate = globalComponent.GetTimeStamp(5002);
            entity.LastUpdatedBy = globalComponent.GetInt(5001);
            entity.LoanExpiryDate = globalComponent.GetTimeStamp(3858);
            entity.LoanExpiryDateMonthNo = globalComponent.GetInt(4119);
            entity.LoanExpiryDateWeekNo = globalComponent.GetInt(4118);
            entity.LoanExpiryDateYear = globalComponent.GetInt(4120);
            entity.LoanPrice = globalComponent.GetDouble(3859);
            entity.LoanPricePeriodInDays = globalComponent.GetInt(3860);
            entity.LoanStartDate = globalComponent.GetTimeStamp(3857);
            entity.Location = globalComponent.GetStr(2268);
            entity.LotEntryNo = globalComponent.GetInt(3918);
            entity.LotNo = globalComponent.GetInt(2290);
            entity.MainGroupNo = globalComponent.GetInt(2258);
            entity.MiscArticleYesNo = (short?)globalComponent.GetInt(6924);
            entity.ModifiedYesNo = (short?)globalComponent.GetInt(5497);
            entity.Name = globalComponent.GetStr(2270);
            entity.NetDeliveryAmount = globalComponent.GetDouble(4649);
            entity.NetPrice = globalComponent.GetDouble(2278);
            entity.NetRemainderAmount = globalComponent.GetDouble(4648);
            entity.NewDeliveryDate = globalComponent.GetTimeStamp(3534);
            entity.NotBreakageYesNo = (short?)globalComponent.GetInt(5812);
            entity.NumberOfPackages = globalComponent.GetInt(4434);
            entity.OrderConfirmationYesNo = globalComponent.GetInt(2305);
            entity.OrderCreatedBy = globalComponent.GetInt(5463);
            entity.OrderDateWeekNo = globalComponent.GetInt(4005);
            entity.OrderDelivDateEqualPurchYesNo = (short?)globalComponent.GetInt(6193);
            entity.OrderMonthNo = globalComponent.GetInt(6806);
            entity.OrderNo = globalComponent.GetStr(2255);
            entity.OrderRegYesNo = (short?)globalComponent.GetInt(2302);
            entity.OrderStatus = globalComponent.GetInt(3449);
            entity.OrderYearNo = globalComponent.GetInt(6805);
            entity.OriginalLineNo = globalComponent.GetInt(6575);
            entity.OriginalPrice = globalComponent.GetDouble(3402);
            entity.PackingListYesNo = (short?)globalComponent.GetInt(2303);
            entity.Padd1 = globalComponent.GetStr(3916);
            entity.Padd2 = globalComponent.GetStr(3917);
            entity.PartDelivered = globalComponent.GetDouble(2282);
            entity.PartDeliveredPerUnit = globalComponent.GetDouble(5495);
            entity.PickedBy = globalComponent.GetInt(6659);
            entity.PickedYesNo = (short?)globalComponent.GetInt(3647);
            entity.PickingListNo = globalComponent.GetInt(6573);
            entity.PickingListYesNo = globalComponent.GetInt(2306);
            entity.PriceListNo = globalComponent.GetInt(4157);
            entity.PriceRoundingCode = globalComponent.GetInt(6101);
            entity.Priority = globalComponent.GetInt(4334);
            entity.ProductNo = globalComponent.GetInt(2265);
            entity.ProjectNo = globalComponent.GetInt(2266);
            entity.QtyConfirmed = globalComponent.GetDouble(6329);
            entity.QtyLastConfirmed = globalComponent.GetDouble(6332);
            entity.QtyLastPacked = globalComponent.GetDouble(6339);
            entity.QtyLastPicked = globalComponent.GetDouble(6337);
            entity.QtyManualReserved = globalComponent.GetDouble(6640);
            entity.QtyPacked = globalComponent.GetDouble(6331);
            entity.QtyPerUnit = globalComponent.GetDouble(5494);
            entity.QtyPicked = globalComponent.GetDouble(6330);
            entity.QtyReturned = globalComponent.GetDouble(3862);
            entity.QtyToBasisOfInvoice = globalComponent.GetDouble(6343);
            entity.QtyToConfirmation = globalComponent.GetDouble(6333);
            entity.QtyToPacking = globalComponent.GetDouble(6338);
            entity.QtyToPicking = globalComponent.GetDouble(6336);
            entity.Quantity = globalComponent.GetDouble(2281);
            entity.QuantityPerUnit = globalComponent.GetDouble(2272);
            entity.QuantityPerUnitText = globalComponent.GetStr(2271);
            entity.ReferenceID = globalComponent.GetStr(3535);
            entity.RegistrationDate = globalComponent.GetTimeStamp(4057);
            entity.Remainder = globalComponent.GetDouble(2283);
            entity.RemainderPerUnit = globalComponent.GetDouble(5496);
            entity.ReminderYesNo = (short?)globalComponent.GetInt(2296);
            entity.ReplacedArticleNo = globalComponent.GetStr(5764);
            entity.ReplacementArticleType = globalComponent.GetInt(5762);
            entity.SalaryDeductionTypeNo = globalComponent.GetInt(5341);
            entity.SeqNo = globalComponent.GetInt(2256);
            entity.SerialNoProfileNo = globalComponent.GetInt(3022);
            entity.SerialNoYesNo = (short?)globalComponent.GetInt(2293);
            entity.SpecialDutyProfileNo = globalComponent.GetInt(5462);
            entity.SplitLineYesNo = globalComponent.GetInt(6661);
            entity.StartDate = globalComponent.GetTimeStamp(5464);
            entity.StockControlYesNo = (short?)globalComponent.GetInt(2297);
            entity.StockProfileNo = globalComponent.GetInt(3538);
            entity.StopDate = globalComponent.GetTimeStamp(5465);
            entity.StorageTypeNo = globalComponent.GetInt(4433);
            entity.StructureID = globalComponent.GetInt(6799);
            entity.StructureLevel = globalComponent.GetInt(2300);
            entity.StructureQuantity = globalComponent.GetDouble(2299);
            entity.StructurOfMaterialYesNo = (short?)globalComponent.GetInt(2294);
            entity.SubGroupNo = globalComponent.GetInt(2254);
            entity.SuggestedRetailPrice = globalComponent.GetDouble(2280);
            entity.SupplArtName = globalComponent.GetStr(7035);
            entity.SupplArtNo = globalComponent.GetStr(7034);
            entity.SupplierNo = globalComponent.GetInt(2260);
            entity.TaxClassNo = globalComponent.GetInt(2257);
            entity.TraceStatusNo = globalComponent.GetInt(4333);
            entity.TransferToOrderYesNo = (short?)globalComponent.GetInt(5342);
            entity.TransferToSalaryYesNo = (short?)globalComponent.GetInt(5343);
            entity.TreatmentCode = globalComponent.GetInt(3536);
            entity.TypeOfGuaranteeNo = globalComponent.GetInt(3376);
            entity.TypeOfReservation = globalComponent.GetInt(6576);
            entity.UnitFactor = globalComponent.GetDouble(5493);
            entity.UnitHeight = globalComponent.GetDouble(7512);
            entity.UnitLength = globalComponent.GetDouble(7510);
            entity.UnitRounding = globalComponent.GetInt(7513);
            entity.UnitTypeNo = globalComponent.GetInt(5492);
            entity.UnitVariableQtyYesNo = (short?)globalComponent.GetInt(7556);
            entity.UnitWidth = globalComponent.GetDouble(7511);
            entity.UsedPriceType = globalComponent.GetInt(2903);
            entity.UtilityBits = globalComponent.GetStr(4251);
            entity.VATCode = globalComponent.GetInt(2288);
            entity.VATPer = globalComponent.GetDouble(2289);
            entity.WareHouseNo = globalComponent.GetInt(2267);
            entity.Weight = globalComponent.GetDouble(2277);

            // This trailing group is ordered by ascending column id, from 7591 up to 9324, rather
            // than by property name. A new id can be placed by its number.
            entity.TotalDeliveredPerUnit = globalComponent.GetDouble(7591);
            entity.OriginalQuantity = globalComponent.GetDouble(7724);
            entity.UltimateCustomerNo = globalComponent.GetInt(7758);
            entity.PackagingDescription = globalComponent.GetStr(7759);
            entity.Postage = globalComponent.GetDouble(8077);
            entity.HandlingCharge = globalComponent.GetDouble(8078);
            entity.GiftCardNo = globalComponent.GetStr(8101);
            entity.BuyersOrderLineNo = globalComponent.GetInt(8298);
            entity.BuyersArticleNo = globalComponent.GetStr(8299);
            entity.BuyersDescription = globalComponent.GetStr(8300);
            entity.PriceLabeled = globalComponent.GetDouble(8344);
            entity.RequestedQuantity = globalComponent.GetDouble(8352);
            entity.RequestedUnit = globalComponent.GetStr(8353);
            entity.EDIAcceptCode = globalComponent.GetInt(8354);
            entity.EDIAcceptText = globalComponent.GetStr(8355);
            entity.ServiceArticleTypeYesNo = globalComponent.GetInt(8434);
            // This one uses the (short?) cast like the earlier flag fields, while
            // ServiceArticleTypeYesNo just above it does not.
            entity.AlwaysSetDeliveredQtyToZeroYesNo = (short?)globalComponent.GetInt(8470);
            entity.Name2 = globalComponent.GetStr(8497);
            entity.QtyToBasisOfInvoicePerUnit = globalComponent.GetDouble(8532);
            entity.TimeInvHandlingHdrNo = globalComponent.GetInt(8719);
            entity.DeliveryDateVersion = globalComponent.GetInt(8770);
            entity.RefOrgLineNo = globalComponent.GetInt(8794);
            entity.EDILineNo = globalComponent.GetInt(8837);
            entity.OriginalOrderNo = globalComponent.GetStr(8921);
            entity.PackingListNo = globalComponent.GetInt(8922);
            entity.EDIUnitCode = globalComponent.GetStr(9000);
            entity.UniqueID = globalComponent.GetInt(9009);
            entity.TravelNo = globalComponent.GetInt(9157);
            entity.TravelTransferDate = globalComponent.GetTimeStamp(9158);
            entity.TravelTransferRef = globalComponent.GetInt(9159);
            entity.TravelVoucherTypeName = globalComponent.GetStr(9160);
            entity.UltimateCustomerDeliveryAddressNo = globalComponent.GetInt(9200);
            entity.TravelCustomerNo = globalComponent.GetInt(9206);
            // This is the last mapping. The method returns nothing, and the caller reads the
            // results from the entity it passed in.
            entity.DalverenGUID = globalComponent.GetStr(9324);
        }

        #endregion
    }
}
