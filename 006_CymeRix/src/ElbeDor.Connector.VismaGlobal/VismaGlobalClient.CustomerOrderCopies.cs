/*
 * Reads, creates and updates customer order copy records through a GlobalComponent, translating
 * between Entities.CustomerOrderCopy and numbered fields on the component. Each public method
 * opens its own component with Server and 204, calls EstablishData and then BindData, and disposes
 * the component when it finishes. The private GetCustomerOrderCopy overload is the shared lookup:
 * it positions the component on a matching record and optionally fills the entity.
 * UpdateVismaCustomerOrderCopy writes entity values into the positioned or freshly initialised
 * record, and ReadCustomerOrderCopy copies record values back into an entity. Writers call
 * SaveRecord for existing records and IncrementPrimaryKey followed by AddNew for new ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient
    {
        /// <summary>
        /// Copies entity values onto the component's current record. It changes nothing until the
        /// caller runs SaveRecord or AddNew. With updateAll false only the DalverenGUID field
        /// (9325) is written, so an update touches nothing else on the record. With updateAll true
        /// every listed field is written, ending with 9325, so both modes set the GUID.
        /// </summary>
        private void UpdateVismaCustomerOrderCopy(GlobalComponent globalComponent, Entities.CustomerOrderCopy entity, bool updateAll)
        {
            // The short path serves UpdateCustomerOrderCopy on a record that already exists, and
            // it returns before any other field is written.
            if (!updateAll)
            {
                globalComponent.UpdateStr(9325, entity.DalverenGUID);
                return;
            }
            // Nullable values are flattened with GetValueOrDefault, so an empty value overwrites
            // the field rather than leaving it as it was. For example, a null TotalVolume writes
            // 0.0 to 5608, and a null InvoiceNo writes 0 to 2184.
            globalComponent.UpdateDouble(5608, entity.TotalVolume.GetValueOrDefault());
            globalComponent.UpdateDouble(5609, entity.TotalVolumeDelivered.GetValueOrDefault());
            globalComponent.UpdateInt(2184, entity.InvoiceNo.GetValueOrDefault());
            // For nullable DateTime properties, GetValueOrDefault yields default(DateTime), so a
            // missing date is stored as that minimum value rather than skipped.
            globalComponent.SetTimeStamp(2228, entity.InvoiceDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(2226, entity.OrderDate.GetValueOrDefault());
            // String properties are passed through unchanged, including null. What a null string
            // becomes depends on UpdateStr.
            globalComponent.UpdateStr(2211, entity.CustomerName);
            globalComponent.UpdateInt(2224, entity.OrderType.GetValueOrDefault());
            globalComponent.UpdateDouble(2243, entity.TotalGross.GetValueOrDefault());
            globalComponent.UpdateInt(6030, entity.AcceptReplacementArticleYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(6113, entity.AccountingRuleNo.GetValueOrDefault());
            globalComponent.UpdateInt(5408, entity.AgentNo.GetValueOrDefault());
            globalComponent.UpdateInt(7178, entity.AgreementGiroShipmentNo.GetValueOrDefault());
            globalComponent.UpdateInt(6553, entity.AgreementOrderCusGroupNo.GetValueOrDefault());
            globalComponent.UpdateInt(7572, entity.AgreementOrderNo.GetValueOrDefault());
            globalComponent.UpdateInt(6546, entity.AgreementOrderTemplateNo.GetValueOrDefault());
            globalComponent.UpdateInt(6022, entity.AltPriceListNo.GetValueOrDefault());
            globalComponent.UpdateInt(6023, entity.AltPriceListYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(6700, entity.AuthorizationCode);
            globalComponent.UpdateInt(6349, entity.BasisOfInvoiceMaked.GetValueOrDefault());
            globalComponent.UpdateStr(6698, entity.BaxNo);
            globalComponent.UpdateInt(5979, entity.BlockedYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2187, entity.BusinessNo.GetValueOrDefault());
            globalComponent.UpdateStr(6704, entity.CardExpDate);
            globalComponent.UpdateInt(6703, entity.CardIssuerNo.GetValueOrDefault());
            globalComponent.UpdateStr(6701, entity.CardNo);
            globalComponent.UpdateDouble(2233, entity.CashDiscount.GetValueOrDefault());
            globalComponent.UpdateDouble(2232, entity.CashDiscountPer.GetValueOrDefault());
            globalComponent.UpdateStr(6699, entity.CashierTerminalTimeStamp);
            globalComponent.UpdateStr(6702, entity.CashierTermStan);
            globalComponent.UpdateInt(2220, entity.CashPaymentYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(6697, entity.CashPointOfSaleNo.GetValueOrDefault());
            globalComponent.UpdateStr(2783, entity.ChainName);
            globalComponent.UpdateInt(2626, entity.ChainNo.GetValueOrDefault());
            globalComponent.UpdateInt(4426, entity.ChartererCompanyNo.GetValueOrDefault());
            globalComponent.UpdateInt(6817, entity.CommonInvoiceID.GetValueOrDefault());
            globalComponent.UpdateStr(2635, entity.CompanyNo);
            globalComponent.UpdateInt(2620, entity.ContactNoDelivery.GetValueOrDefault());
            globalComponent.UpdateInt(2188, entity.ContactNoInvoice.GetValueOrDefault());
            globalComponent.UpdateInt(3852, entity.ContractNo.GetValueOrDefault());
            globalComponent.UpdateInt(2246, entity.ContraEntryNo.GetValueOrDefault());
            globalComponent.UpdateInt(7051, entity.CountryType.GetValueOrDefault());
            globalComponent.UpdateDouble(5548, entity.CurrencyClause.GetValueOrDefault());
            globalComponent.UpdateInt(2203, entity.CurrencyNo.GetValueOrDefault());
            globalComponent.UpdateInt(6111, entity.CurrencyNo2.GetValueOrDefault());
            globalComponent.UpdateInt(5745, entity.CusRemainderOrderYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2196, entity.CustomerGrpNo.GetValueOrDefault());
            globalComponent.UpdateInt(2193, entity.CustomerNo.GetValueOrDefault());
            globalComponent.UpdateInt(2633, entity.CustomerProfileNo.GetValueOrDefault());
            globalComponent.UpdateStr(2902, entity.CustomerPurchaseNo);
            globalComponent.UpdateInt(6032, entity.CustomerTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2223, entity.DeliveredYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(2230, entity.DeliveryAddress1);
            globalComponent.UpdateStr(4054, entity.DeliveryAddress2);
            globalComponent.UpdateStr(4055, entity.DeliveryAddress3);
            globalComponent.UpdateInt(2901, entity.DeliveryAddressNo.GetValueOrDefault());
            globalComponent.UpdateInt(2253, entity.DeliveryCountryNo.GetValueOrDefault());
            globalComponent.UpdateStr(2681, entity.DeliveryCustomerName);
            globalComponent.SetTimeStamp(2227, entity.DeliveryDate.GetValueOrDefault());
            globalComponent.UpdateInt(4004, entity.DeliveryDateWeekNo.GetValueOrDefault());
            globalComponent.UpdateStr(6375, entity.DeliveryEANLocationNo);
            globalComponent.UpdateInt(2189, entity.DeliveryMethodsNo.GetValueOrDefault());
            globalComponent.UpdateInt(4113, entity.DeliveryMonthNo.GetValueOrDefault());
            globalComponent.UpdateInt(5630, entity.DeliveryOrderYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(2252, entity.DeliveryPostCode);
            globalComponent.UpdateStr(2210, entity.DeliveryPostOffice);
            globalComponent.UpdateInt(4114, entity.DeliveryYearNo.GetValueOrDefault());
            globalComponent.UpdateInt(2199, entity.DepNo.GetValueOrDefault());
            globalComponent.UpdateStr(4427, entity.DescriptionOfPackages);
            globalComponent.UpdateInt(2636, entity.DiscountGrpCustNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(3533, entity.DispatchDate.GetValueOrDefault());
            globalComponent.UpdateInt(6195, entity.DistributionFormulaNo.GetValueOrDefault());
            globalComponent.UpdateInt(2194, entity.DistrictNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(2229, entity.DueDate.GetValueOrDefault());
            globalComponent.UpdateStr(6965, entity.EDIBuyerRefNo);
            globalComponent.UpdateInt(6961, entity.EDIOrderConfirmationStatus.GetValueOrDefault());
            globalComponent.UpdateInt(6372, entity.EDIProfileNo.GetValueOrDefault());
            globalComponent.UpdateStr(6964, entity.EDISellerRefNo);
            globalComponent.UpdateInt(6281, entity.EdiStatus.GetValueOrDefault());
            globalComponent.UpdateStr(6469, entity.EinvoiceJournalNo);
            globalComponent.SetTimeStamp(6535, entity.EinvoiceSentDate.GetValueOrDefault());
            globalComponent.UpdateStr(6538, entity.EinvoiceShipmentNo);
            globalComponent.UpdateInt(6468, entity.EinvoiceStatus.GetValueOrDefault());
            globalComponent.UpdateInt(2200, entity.EmployeeNo.GetValueOrDefault());
            globalComponent.UpdateDouble(2249, entity.ExchangeAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(6825, entity.ExchangeFreightCost.GetValueOrDefault());
            globalComponent.UpdateDouble(2251, entity.ExchangeHandlingCharge.GetValueOrDefault());
            globalComponent.UpdateDouble(2250, entity.ExchangeOrderPostage.GetValueOrDefault());
            globalComponent.UpdateDouble(6109, entity.ExchangePaidAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(6110, entity.ExchangePaidAmount2.GetValueOrDefault());
            globalComponent.UpdateDouble(2248, entity.ExchangeRate.GetValueOrDefault());
            globalComponent.UpdateDouble(6112, entity.ExchangeRate2.GetValueOrDefault());
            globalComponent.UpdateInt(4431, entity.ExtraCostUnitIIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4430, entity.ExtraCostUnitIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4429, entity.ExtraCostUnitINo.GetValueOrDefault());
            globalComponent.UpdateInt(4432, entity.ExtraCostUnitIVNo.GetValueOrDefault());
            globalComponent.UpdateStr(5625, entity.ExtraName1);
            globalComponent.UpdateStr(2780, entity.FactCustomerNo);
            globalComponent.UpdateInt(2781, entity.FactNo.GetValueOrDefault());
            globalComponent.UpdateStr(3014, entity.FixedFormText);
            globalComponent.SetTimeStamp(3853, entity.FollowUpDate.GetValueOrDefault());
            globalComponent.UpdateInt(3015, entity.FormProfileCustNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6821, entity.FreightCost.GetValueOrDefault());
            globalComponent.UpdateDouble(2632, entity.FreightCostPer.GetValueOrDefault());
            globalComponent.UpdateInt(2186, entity.GLAccountRec.GetValueOrDefault());
            globalComponent.UpdateDouble(7097, entity.GrossCashDiscount.GetValueOrDefault());
            globalComponent.UpdateDouble(7096, entity.GrossInvoiceDiscount.GetValueOrDefault());
            globalComponent.UpdateDouble(2237, entity.HandlingCharge.GetValueOrDefault());
            globalComponent.UpdateInt(6299, entity.InterestNoteNo.GetValueOrDefault());
            globalComponent.UpdateStr(2212, entity.InvoiceAddress1);
            globalComponent.UpdateStr(4052, entity.InvoiceAddress2);
            globalComponent.UpdateStr(4053, entity.InvoiceAddress3);
            globalComponent.UpdateInt(6218, entity.InvoiceAdressNo.GetValueOrDefault());
            globalComponent.UpdateInt(2191, entity.InvoiceCountryNo.GetValueOrDefault());
            globalComponent.UpdateDouble(2235, entity.InvoiceDiscount.GetValueOrDefault());
            globalComponent.UpdateDouble(2234, entity.InvoiceDiscountPer.GetValueOrDefault());
            globalComponent.UpdateStr(6378, entity.InvoiceEANLocationNo);
            globalComponent.UpdateDouble(2238, entity.InvoiceFee.GetValueOrDefault());
            globalComponent.UpdateDouble(6145, entity.InvoiceIncrease.GetValueOrDefault());
            globalComponent.UpdateDouble(6142, entity.InvoiceIncreasePer.GetValueOrDefault());
            globalComponent.UpdateStr(5626, entity.InvoiceName1);
            globalComponent.UpdateStr(5627, entity.InvoiceName2);
            globalComponent.UpdateStr(2192, entity.InvoicePostCode);
            globalComponent.UpdateStr(2213, entity.InvoicePostOffice);
            globalComponent.UpdateInt(2573, entity.JournalNo.GetValueOrDefault());
            globalComponent.UpdateStr(2782, entity.Kid);
            globalComponent.UpdateStr(6997, entity.KIDFixedTexts);
            globalComponent.UpdateInt(2201, entity.LanguageNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(2789, entity.LastConfirmationDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(2215, entity.LastPackingDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(3457, entity.LastRealDeliveryDate.GetValueOrDefault());
            globalComponent.UpdateInt(6297, entity.LeadingOrderYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(6541, entity.LineBasedTaxClassNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(3856, entity.LoanExpiryDate.GetValueOrDefault());
            globalComponent.UpdateInt(6803, entity.LoanReturnNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(3855, entity.LoanStartDate.GetValueOrDefault());
            globalComponent.UpdateStr(5887, entity.Location);
            globalComponent.UpdateStr(2621, entity.NameContactNoDelivery);
            globalComponent.UpdateStr(2622, entity.NameContactNoInvoice);
            globalComponent.SetTimeStamp(3530, entity.NewDeliveryDate.GetValueOrDefault());
            globalComponent.UpdateInt(5811, entity.NotBreakageYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(2245, entity.NumberOfPackages.GetValueOrDefault());
            globalComponent.SetTimeStamp(3854, entity.OfferCanceledDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(3970, entity.OfferExpiryDate.GetValueOrDefault());
            globalComponent.UpdateStr(7562, entity.OldChainNo);
            globalComponent.UpdateStr(7561, entity.OldCustomerNo);
            globalComponent.UpdateInt(6346, entity.OrderConfirmationPrintedYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(5460, entity.OrderCreatedBy.GetValueOrDefault());
            globalComponent.UpdateInt(4003, entity.OrderDateWeekNo.GetValueOrDefault());
            globalComponent.UpdateStr(3375, entity.OrderName);
            globalComponent.UpdateInt(2225, entity.OrderStatus.GetValueOrDefault());
            globalComponent.UpdateStr(2208, entity.OurRef);
            globalComponent.UpdateInt(4428, entity.OurSupplNo.GetValueOrDefault());
            globalComponent.UpdateInt(6348, entity.PackingListPrintedYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(6127, entity.PackListNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6118, entity.PaidAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(6770, entity.PaidAmountCash.GetValueOrDefault());
            globalComponent.UpdateInt(5397, entity.PaymentTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2812, entity.Period.GetValueOrDefault());
            globalComponent.UpdateInt(6347, entity.PickingListPrintedYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(2236, entity.Postage.GetValueOrDefault());
            globalComponent.UpdateInt(2231, entity.PriceCode.GetValueOrDefault());
            globalComponent.UpdateInt(4156, entity.PriceListNo.GetValueOrDefault());
            globalComponent.UpdateInt(6179, entity.PrintBatchNo.GetValueOrDefault());
            globalComponent.UpdateInt(5929, entity.PrintProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(4332, entity.Priority.GetValueOrDefault());
            globalComponent.UpdateDouble(3851, entity.ProbabalityForSalePer.GetValueOrDefault());
            globalComponent.UpdateInt(2197, entity.ProductNo.GetValueOrDefault());
            globalComponent.UpdateInt(2198, entity.ProjectNo.GetValueOrDefault());
            globalComponent.UpdateInt(2247, entity.PurchaseNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6250, entity.PurchaseValue.GetValueOrDefault());
            globalComponent.UpdateInt(4115, entity.ReasonNo.GetValueOrDefault());
            globalComponent.UpdateStr(3531, entity.ReferenceID);
            globalComponent.SetTimeStamp(4056, entity.RegistrationDate.GetValueOrDefault());
            globalComponent.UpdateInt(6053, entity.RemainderOrderYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(5918, entity.ReturnOrderReduction.GetValueOrDefault());
            globalComponent.UpdateDouble(5916, entity.ReturnOrderReductionPer.GetValueOrDefault());
            globalComponent.UpdateInt(5913, entity.ReturnTypeNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6149, entity.RoundingAmount.GetValueOrDefault());
            globalComponent.UpdateInt(2185, entity.ShipmentTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(6527, entity.SLAccountNo.GetValueOrDefault());
            globalComponent.UpdateStr(2623, entity.SortName);
            globalComponent.UpdateDouble(6300, entity.SumInterestNote.GetValueOrDefault());
            globalComponent.UpdateInt(2219, entity.SummaryInvoiceYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6301, entity.SumReminderFee.GetValueOrDefault());
            globalComponent.UpdateInt(2202, entity.TaxClassNo.GetValueOrDefault());
            globalComponent.UpdateStr(2625, entity.Telefax);
            globalComponent.UpdateStr(2627, entity.Telephone);
            globalComponent.UpdateInt(2190, entity.TermsOfDeliveryNo.GetValueOrDefault());
            globalComponent.UpdateInt(2195, entity.TermsOfPayCustNo.GetValueOrDefault());
            globalComponent.UpdateDouble(2239, entity.TotalAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(2240, entity.TotalDelivery.GetValueOrDefault());
            globalComponent.UpdateDouble(2222, entity.TotalDuty.GetValueOrDefault());
            globalComponent.UpdateDouble(5482, entity.TotalEnvironmentDuty.GetValueOrDefault());
            globalComponent.UpdateDouble(2221, entity.TotalFee.GetValueOrDefault());
            globalComponent.UpdateDouble(5481, entity.TotalSpecialDuty.GetValueOrDefault());
            globalComponent.UpdateDouble(2241, entity.TotalTaxFree.GetValueOrDefault());
            globalComponent.UpdateDouble(2242, entity.TotalVAT.GetValueOrDefault());
            globalComponent.UpdateDouble(2244, entity.TotalWeight.GetValueOrDefault());
            globalComponent.UpdateDouble(5549, entity.TotalWeightDelivered.GetValueOrDefault());
            globalComponent.UpdateInt(4331, entity.TraceStatusNo.GetValueOrDefault());
            globalComponent.UpdateInt(3532, entity.TreatmentCode.GetValueOrDefault());
            globalComponent.UpdateInt(2624, entity.TypeOfChain.GetValueOrDefault());
            globalComponent.UpdateInt(6200, entity.TypeOfDueDate.GetValueOrDefault());
            globalComponent.UpdateInt(2214, entity.TypeOfInvoiceDate.GetValueOrDefault());
            globalComponent.UpdateInt(3696, entity.TypeOfJournal.GetValueOrDefault());
            globalComponent.UpdateDouble(6024, entity.UpperAmountAltPriceList.GetValueOrDefault());
            globalComponent.UpdateInt(2206, entity.VATCode.GetValueOrDefault());
            globalComponent.UpdateDouble(2207, entity.VATPer.GetValueOrDefault());
            // Field numbers in the 10010000 and 10011000 ranges are used exactly like the others.
            // They are only numeric identifiers passed to the same Update calls.
            globalComponent.UpdateStr(10010078, entity.VATRegNo);
            globalComponent.UpdateInt(2634, entity.WareHouseNo.GetValueOrDefault());
            globalComponent.UpdateInt(2730, entity.WeekNo.GetValueOrDefault());
            globalComponent.UpdateDouble(6120, entity.WithdrawalAmount.GetValueOrDefault());
            globalComponent.UpdateInt(7590, entity.ChainPriceTypeHasPriorityYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(7707, entity.EU3PartYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(7737, entity.EDIMessageStatus.GetValueOrDefault());
            globalComponent.SetTimeStamp(7738, entity.EDIMessageStatusTime.GetValueOrDefault());
            globalComponent.UpdateStr(7739, entity.EDIMessageStatusText);
            globalComponent.UpdateInt(7757, entity.UltimateCustomerNo.GetValueOrDefault());
            globalComponent.UpdateStr(7792, entity.ShoppingCartID);
            globalComponent.UpdateStr(7794, entity.CardTypeName);
            globalComponent.UpdateInt(7795, entity.CardCompanyCustomerNo.GetValueOrDefault());
            globalComponent.UpdateInt(7796, entity.CardTransactionNo.GetValueOrDefault());
            globalComponent.UpdateInt(7838, entity.ContactNoListOfContents.GetValueOrDefault());
            globalComponent.UpdateStr(10010076, entity.GAN);
            globalComponent.UpdateInt(10010084, entity.TypeOfTransactionNo.GetValueOrDefault());
            globalComponent.UpdateInt(10010086, entity.TypeOfTransportNo.GetValueOrDefault());
            globalComponent.UpdateStr(10011394, entity.TidFu);
            globalComponent.UpdateInt(10011416, entity.OfferMade.GetValueOrDefault());
            globalComponent.UpdateStr(10011583, entity.WebshopOrderBasisNo);
            globalComponent.UpdateInt(8365, entity.ProjectInvoiceNo.GetValueOrDefault());
            globalComponent.UpdateInt(8438, entity.CustomerPaysMyOutgoingVatYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(8496, entity.ExchangeInvoiceFee.GetValueOrDefault());
            globalComponent.UpdateStr(8531, entity.CardTransactionId);
            globalComponent.UpdateInt(8569, entity.UseElectronicYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(8718, entity.TimeExportStatus.GetValueOrDefault());
            globalComponent.UpdateInt(8805, entity.EinvoiceYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(8806, entity.TypeOfPickingPackingList.GetValueOrDefault());
            globalComponent.UpdateInt(8807, entity.OnlyCompleteDeliveryYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(8808, entity.LastPickingListNo.GetValueOrDefault());
            globalComponent.UpdateDouble(8809, entity.CardReservedAmount.GetValueOrDefault());
            globalComponent.UpdateDouble(8810, entity.CardExecutedAmount.GetValueOrDefault());
            globalComponent.UpdateInt(8811, entity.CardPaymentStatus.GetValueOrDefault());
            globalComponent.SetTimeStamp(8812, entity.CustomersOrderDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(8813, entity.RequestedDeliveryDate.GetValueOrDefault());
            globalComponent.UpdateStr(8814, entity.RequestedDeliveryTerms);
            globalComponent.UpdateStr(8815, entity.RequestedDeliveryMethod);
            globalComponent.UpdateInt(8816, entity.EDIAcceptCode.GetValueOrDefault());
            globalComponent.UpdateStr(8817, entity.EDIAcceptText);
            globalComponent.SetTimeStamp(8877, entity.InvoicePeriodStartDate.GetValueOrDefault());
            globalComponent.SetTimeStamp(8878, entity.InvoicePeriodStopDate.GetValueOrDefault());
            globalComponent.UpdateStr(8918, entity.OriginalOrderNo);
            globalComponent.UpdateInt(8926, entity.LastPackingListNo.GetValueOrDefault());
            globalComponent.UpdateStr(8990, entity.PdfInvoiceLink);
            // UniqueID is the only value here passed without GetValueOrDefault, so its type does
            // not need unwrapping for UpdateInt.
            globalComponent.UpdateInt(9008, entity.UniqueID);
            globalComponent.UpdateStr(9099, entity.POSReceiptNo);
            globalComponent.UpdateInt(9199, entity.UltimateCustomerDeliveryAddressNo.GetValueOrDefault());
            globalComponent.UpdateInt(9210, entity.TreatmentFlags.GetValueOrDefault());
            globalComponent.UpdateInt(9212, entity.CardVerificationMethod.GetValueOrDefault());
            // Written last so that a full write and the GUID-only path leave 9325 holding the same
            // value.
            globalComponent.UpdateStr(9325, entity.DalverenGUID);
        }

        /// <summary>
        /// Finds an existing record by trying up to three keys in a fixed order: DalverenGUID, then
        /// OrderCopyNo, then InvoiceNo. The first key that is set and matches wins. A key that is
        /// set but matches nothing falls through to the next one. With forEdit true, FetchFirst is
        /// asked for an editable record and the entity is left untouched, so the caller can modify
        /// the positioned record. With forEdit false, the matched record is read into the entity.
        /// Returns whether any record was found.
        /// </summary>
        private bool GetCustomerOrderCopy(GlobalComponent globalComponent, Entities.CustomerOrderCopy customerOrderCopy, bool forEdit)
        {
            // Every key is read from the entity, so a null entity has nothing to search by and is
            // rejected before any filter is built.
            if (customerOrderCopy == null)
            {
                throw new ArgumentNullException(nameof(customerOrderCopy));
            }

            // Reused for each attempt. Each SetFilterRequeryStr call replaces the previous filter,
            // so a failed GUID lookup does not narrow the order copy number lookup.
            string filter;

            // Get by GUID
            if (!string.IsNullOrEmpty(customerOrderCopy.DalverenGUID))
            {
                // GetTableObjectName turns field 9325 into the name the filter expression must
                // use. Single quotes in the GUID are doubled so the value stays inside its quoted
                // literal. For example, AB'12 becomes AB''12, which gives the filter " <name> =
                // 'AB''12'".
                filter = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9325), customerOrderCopy.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filter);
                // FetchFirst both runs the filtered query and positions the component on the first
                // hit. Callers rely on that position for later UpdateStr and SaveRecord calls.
                if (globalComponent.FetchFirst(forEdit))
                {
                    // In edit mode the entity is kept as the caller supplied it, because Add and
                    // Update still need its values to write into the record.
                    if (!forEdit)
                    {
                        ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
                    }

                    return true;
                }
            }

            // Get by Ordercopy number
            if (!string.IsNullOrEmpty(customerOrderCopy.OrderCopyNo))
            {
                // This is the second key. It is used when no GUID is set or the GUID found no
                // record. It is quoted and escaped the same way as the GUID, since the number is
                // held as a string.
                filter = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(2183), customerOrderCopy.OrderCopyNo.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
                    }

                    return true;
                }
            }

            // Get by InvoiceNo
            if (customerOrderCopy.InvoiceNo.GetValueOrDefault() != 0)
            {
                // This is the third key. The number goes in unquoted because InvoiceNo is numeric.
                // An InvoiceNo of null or 0 never reaches this point, because 0 counts as "not
                // set".
                filter = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(2184), customerOrderCopy.InvoiceNo);
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
                    }

                    return true;
                }
            }

            // Initialize record with default values if no entity has been retrieved
            if (!forEdit)
            {
                // When nothing matched in read mode, the component is reset to a blank record with
                // its initial values. The entity is then read from it, so the caller's entity is
                // overwritten with those defaults even though the method returns false.
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
            }

            // False in edit mode leaves the component unpositioned. Callers then create a new
            // record themselves with InitData, SetInitialValues and AddNew.
            return false;
        }

        /// <summary>
        /// Tries to GET CustomerOrderCopy.
        /// </summary>
        /// <param name="customerOrderCopy">The CustomerOrderCopy entity.</param>
        /// <returns>If the CustomerOrderCopy was found.</returns>
        public bool GetCustomerOrderCopy(Entities.CustomerOrderCopy customerOrderCopy)
        {
            // This check repeats the private overload's check so it fails before a component is
            // created and opened.
            if (customerOrderCopy == null)
            {
                throw new ArgumentNullException(nameof(customerOrderCopy));
            }

            // Dispose at the end of the using block releases the component even when the lookup
            // throws. Nothing fetched here outlives the call except the values already copied into
            // the entity.
            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                // EstablishData must come before BindData, and both must come before any filter or
                // fetch. Every public method in this class uses the same order.
                globalComponent.EstablishData();
                globalComponent.BindData();
                // Read mode is used, so on success the entity receives the stored values. On
                // failure it receives initial defaults, as described in the private overload.
                return GetCustomerOrderCopy(globalComponent, customerOrderCopy, false);
            }
        }

        /// <summary>
        /// Looks up by GUID alone. Because the new entity carries only the GUID set here, a GUID
        /// with no match falls through to keys that are presumably unset, and the result is null.
        /// </summary>
        public Entities.CustomerOrderCopy GetCustomerOrderCopyByDalverenGUID(string dalverenGUID)
        {
            // A null or empty GUID returns null without opening a component, because the lookup
            // would have no key to try.
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }

            var result = new Entities.CustomerOrderCopy();
            result.DalverenGUID = dalverenGUID;

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                // A successful fetch fills result in place. On failure the defaults written into
                // result are discarded and null is returned instead.
                return GetCustomerOrderCopy(globalComponent, result, false) ? result : null;
            }
        }

        /// <summary>
        /// Looks up by invoice number alone. An invoiceNo of 0 is treated as "not set" by the
        /// lookup, so that input skips the invoice filter and normally yields null.
        /// </summary>
        public Entities.CustomerOrderCopy GetCustomerOrderCopyByInvoiceNo(int invoiceNo)
        {
            var result = new Entities.CustomerOrderCopy();
            result.InvoiceNo = invoiceNo;

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                // Same pattern as the GUID lookup: return the filled entity on a match and null
                // otherwise.
                return GetCustomerOrderCopy(globalComponent, result, false) ? result : null;
            }
        }

        /// <summary>
        /// Creates the record unless one already matches the entity's GUID, order copy number or
        /// invoice number. When a match exists, the record is not overwritten. Only the GUID is
        /// synchronised, and nothing else on the existing record changes.
        /// </summary>
        public void AddCustomerOrderCopy(Entities.CustomerOrderCopy customerOrderCopy)
        {
            if (customerOrderCopy == null)
            {
                throw new ArgumentNullException(nameof(customerOrderCopy));
            }

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Edit mode leaves the entity's values intact for the write below and leaves the
                // component positioned on any match.
                var exists = GetCustomerOrderCopy(globalComponent, customerOrderCopy, true);

                if (exists)
                {
                    // The GUID is written only when it differs. A match found by GUID compares
                    // equal, so no save happens. A match found by order copy number or invoice
                    // number gets the entity's GUID stamped on it, which lets later GUID lookups
                    // find it directly.
                    if (globalComponent.GetStr(9325) != customerOrderCopy.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9325, customerOrderCopy.DalverenGUID);
                        globalComponent.SaveRecord();
                    }

                    // Returning here leaves the entity as the caller passed it. Unlike the create
                    // path, it is not refreshed from the stored record.
                    return;
                }

                // InitData then SetInitialValues gives a blank record with defaults. The full
                // write that follows must come after them, or the defaults would replace the
                // entity's values.
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                UpdateVismaCustomerOrderCopy(globalComponent, customerOrderCopy, true);
                // The primary key is advanced before AddNew, so the new record is inserted with
                // the next key rather than whatever the initial values held.
                globalComponent.IncrementPrimaryKey();
                globalComponent.AddNew();
                // Reading back after AddNew copies the assigned key and any values set during
                // insertion into the caller's entity.
                ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
            }
        }

        /// <summary>
        /// Despite the name, an existing record only has its GUID field rewritten, because the
        /// write runs with updateAll false. Only when no record matches is a full record created,
        /// exactly as AddCustomerOrderCopy does.
        /// </summary>
        public void UpdateCustomerOrderCopy(Entities.CustomerOrderCopy customerOrderCopy)
        {
            if (customerOrderCopy == null)
            {
                throw new ArgumentNullException(nameof(customerOrderCopy));
            }

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                var exists = GetCustomerOrderCopy(globalComponent, customerOrderCopy, true);

                if (exists)
                {
                    // Only field 9325 changes here. All other entity values are ignored for
                    // records that already exist.
                    UpdateVismaCustomerOrderCopy(globalComponent, customerOrderCopy, false);
                    globalComponent.SaveRecord();
                    return;
                }

                // This create path mirrors AddCustomerOrderCopy step for step: initialise, write
                // all fields, advance the key, insert and read back.
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                UpdateVismaCustomerOrderCopy(globalComponent, customerOrderCopy, true);
                globalComponent.IncrementPrimaryKey();
                globalComponent.AddNew();
                ReadCustomerOrderCopy(globalComponent, customerOrderCopy);
            }
        }

        /// <summary>
        /// Stamps the entity's GUID onto an existing record. If no record matches any of the three
        /// keys, nothing is created and no error is raised.
        /// </summary>
        public void UpdateCustomerOrderCopyGUID(Entities.CustomerOrderCopy customerOrderCopy)
        {
            if (customerOrderCopy == null)
            {
                throw new ArgumentNullException(nameof(customerOrderCopy));
            }

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                // The GUID to store is taken from the entity before the lookup. In edit mode the
                // lookup does not read into the entity, so this value is the caller's own.
                var dalverenGUID = customerOrderCopy.DalverenGUID;
                // Because GUID is the first key tried, a record that already carries this GUID is
                // matched and rewritten with the same value. Otherwise a record matched by order
                // copy number or invoice number receives it.
                var exists = GetCustomerOrderCopy(globalComponent, customerOrderCopy, true);

                if (exists)
                {
                    // Only the GUID field is written, so SaveRecord leaves every other stored
                    // value as it was.
                    globalComponent.UpdateStr(9325, dalverenGUID);
                    globalComponent.SaveRecord();
                }
            }
        }

        /// <summary>
        /// Returns every record whose field 8072 is at or after the given instant. The results are
        /// read in fetch order into new entities. An empty list is returned when nothing matches.
        /// </summary>
        public ICollection<Entities.CustomerOrderCopy> GetCustomerOrderCopiesAddedSince(DateTime fromUtc)
        {
            // The incoming value is treated as UTC and converted to the machine's local time
            // before filtering, so field 8072 is compared in local time.
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);

            using (var globalComponent = new GlobalComponent(Server, 204))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // The invariant culture keeps the date digits and separators fixed regardless of
                // thread culture. SQL Server convert style 121 parses the resulting yyyy-MM-dd
                // HH:mm:ss text. Fractions of a second are dropped by the format, so records
                // within the same second as fromUtc but slightly earlier are also included.
                var filter = string.Format(
                    CultureInfo.InvariantCulture,
                    " {0} >= convert(datetime, '{1:yyyy-MM-dd HH:mm:ss}', 121) ",
                    globalComponent.GetTableObjectName(8072), fromUtc);

                // The filter is applied before FetchFirst, because FetchFirst and FetchNext walk
                // only the rows it selects.
                globalComponent.SetFilterRequeryStr(filter);

                var result = new List<Entities.CustomerOrderCopy>();
                // The do/while runs the body once for the row FetchFirst positioned on. It then
                // continues until FetchNext reports no further row, and each row is fetched in
                // read-only mode.
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        var customerOrderCopy = new Entities.CustomerOrderCopy();
                        // A new entity is created for each row, so the list entries share no state
                        // with one another.
                        ReadCustomerOrderCopy(globalComponent, customerOrderCopy);

                        result.Add(customerOrderCopy);
                    } while (globalComponent.FetchNext(false));
                }

                return result;
            }
        }
    }
}
