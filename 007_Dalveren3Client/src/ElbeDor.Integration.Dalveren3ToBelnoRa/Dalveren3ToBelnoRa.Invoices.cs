/*
 * Moves invoices between Dalveren and BelnoRa in both directions and maps the reference data they
 * need. TransferInvoices first checks that four status settings exist. It then turns Dalveren
 * invoices waiting in the "transfer" status into BelnoRa orders. After that it pulls invoice
 * numbers, reference numbers and payments from BelnoRa back into Dalveren. Country and currency
 * lookups share the lazily filled _countryCache and _currencyCache, so each pair or currency is
 * fetched from the remote systems at most once per cache lifetime. Invoices whose number update
 * failed are kept in _pendingSentInvoiceService and retried on the next run before newly changed
 * orders are processed. The CopyMembers overloads turn voucher and ledger records into Dalveren
 * items priced with the case currency rate and SalesValuePercentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;
using ElbeDor.Integration;
using ElbeDor.Integrations.Configurations.BelnoRa;
using Dalveren3Api = ElbeDor.Connector.Dalveren3.Dalveren3Api;

namespace ElbeDor.Integration
{
    public partial class Dalveren3ToBelnoRa
    {
        ///<summary> Maps the input voucher properties to the output dalveren item </summary>
        private void CopyMembers(Voucher source, Dalveren3Api.Item target, string productCode)
        {
            // The case is loaded first because the item's exchange rate comes from the case
            // currency. A missing case or currency throws before any field of target is written.
            var projectCase = Dalveren.GetCaseByGuid(source.ProjectGuid);

            if (projectCase == null)
            {
                throw new Dalveren3ToBelnoRaException("Could not load case from Dalveren by Guid: " + source.ProjectGuid);
            }

            var currency = Dalveren.GetCurrencyByGuid(projectCase.CurrencyGUID);

            if (currency == null)
            {
                throw new Dalveren3ToBelnoRaException("Could not load currency from Dalveren by Guid: " + projectCase.CurrencyGUID);
            }

            // The name starts as the voucher's UniqueId and is replaced by the product name only
            // if the product lookup below succeeds.
            target.Name = source.UniqueId;
            target.Description = GetItemDescription(source, ItemDescriptionFields);
            // Credit-note vouchers get quantity -1, so the unit price stays positive while the
            // line total turns negative.
            target.Quantity = IsCreditNoteVoucherType(source.VoucherType) ? -1 : 1;

            // The price is the base amount times the case currency rate times the percentage
            // divided by 100. For example, 200 × 0.5 × 110 / 100 gives a UnitPrice of 110.
            target.UnitPrice = source.AmountExcludingVatInBaseCurrency * currency.Rate * SalesValuePercentage / 100;
            // An item whose computed price is zero is marked as not billable. This also happens
            // when SalesValuePercentage is 0.
            target.IsBillable = target.UnitPrice != 0;

            // The cost keeps the raw base amount, without the exchange rate or the sales
            // percentage.
            target.UnitCost = source.AmountExcludingVatInBaseCurrency;
            target.UnitPriceInBaseCurrency = source.AmountExcludingVatInBaseCurrency * SalesValuePercentage / 100;

            target.EventDate = source.VoucherDate;
            // The VAT rate comes from the credit side whenever a credit account number is set
            // (non-zero); otherwise it comes from the debit side.
            target.VAT = source.CreditAccountNo != 0 ? source.CreditVATRate : source.DebitVATRate;

            target.CaseGUID = source.ProjectGuid;

            // Product lookup failures are logged and not rethrown, so the item is still usable
            // with the fields set above. A null product returns early and leaves the product type,
            // code and UniqueId name unchanged.
            try
            {
                var product = Dalveren.GetProductByCode(productCode);

                if (product == null)
                {
                    return;
                }

                target.ProductType = product.Type;
                target.Name = product.Name;
                target.ProductCode = product.Code;
            }
            catch (Exception ex)
            {
                LogError(ex, "in getting product by code " + productCode);
            }
        }

        ///<summary> Maps the input general ledger properties to the output dalveren item </summary>
        private void CopyMembers(GeneralLedger source, Dalveren3Api.Item target, string productCode)
        {
            // Same case-then-currency lookup as the voucher overload; either miss throws before
            // target is written.
            var projectCase = Dalveren.GetCaseByGuid(source.ProjectGuid);

            if (projectCase == null)
            {
                throw new Dalveren3ToBelnoRaException("Could not load case from Dalveren by Guid: " + source.ProjectGuid);
            }

            var currency = Dalveren.GetCurrencyByGuid(projectCase.CurrencyGUID);

            if (currency == null)
            {
                throw new Dalveren3ToBelnoRaException("Could not load currency from Dalveren by Guid: " + projectCase.CurrencyGUID);
            }

            // The basis is made positive because the sign is carried by Quantity from IsCredit.
            // For example, Basis -50 with IsCredit gives UnitCost 50 and Quantity -1.
            decimal basis = Math.Abs(source.Basis);

            target.Name = source.UniqueId;
            target.Description = GetItemDescription(source, ItemDescriptionFields);
            target.Quantity = source.IsCredit ? -1 : 1;

            target.UnitPrice = basis * currency.Rate * SalesValuePercentage / 100;
            target.IsBillable = target.UnitPrice != 0;

            target.UnitCost = basis;
            target.UnitPriceInBaseCurrency = basis * SalesValuePercentage / 100;

            target.EventDate = source.VoucherDate;
            // Ledger entries have a single VAT rate, so there is no credit/debit choice as in the
            // voucher overload.
            target.VAT = source.VATRate;

            target.CaseGUID = source.ProjectGuid;

            // Product errors are logged and swallowed here too, and a null product leaves the
            // UniqueId name in place.
            try
            {
                var product = Dalveren.GetProductByCode(productCode);

                if (product == null)
                {
                    return;
                }

                target.ProductType = product.Type;
                target.Name = product.Name;
                target.ProductCode = product.Code;
            }
            catch (Exception ex)
            {
                LogError(ex, "in getting product by code " + productCode);
            }
        }

        /// <summary>
        /// Builds a comma-separated description from the source fields switched on by the flag
        /// list. Indexes 0 to 5 select supplier number, supplier name, voucher number, invoice
        /// number, text and additional text. The list needs at least six entries or indexing
        /// throws. Numbers equal to 0 and null or empty strings are skipped even when their flag is
        /// on.
        /// </summary>
        private string GetItemDescription(Voucher source, List<bool> itemDescriptionFields)
        {
            var description = "";

            if (itemDescriptionFields[0] && source.SupplierNo != 0)
            {
                description += source.SupplierNo + ", ";
            }

            if (itemDescriptionFields[1] && !string.IsNullOrEmpty(source.SupplierName))
            {
                description += source.SupplierName + ", ";
            }

            if (itemDescriptionFields[2] && source.VoucherNo != 0)
            {
                description += source.VoucherNo + ", ";
            }

            if (itemDescriptionFields[3] && !string.IsNullOrEmpty(source.InvoiceNo))
            {
                description += source.InvoiceNo + ", ";
            }

            if (itemDescriptionFields[4] && !string.IsNullOrEmpty(source.Text))
            {
                description += source.Text + ", ";
            }

            if (itemDescriptionFields[5] && !string.IsNullOrEmpty(source.AdditionalText))
            {
                description += source.AdditionalText + ", ";
            }

            // Removes the trailing ", " left by the last appended field. For example, flags on for
            // 0, 1 and 4 with supplier 12, name "North" and text "rent" give "12, North, rent";
            // with nothing appended the empty string is returned.
            return description.Length > 0 ? description.Substring(0, description.Length - 2) : description;
        }

        /// <summary>
        /// Same rules and flag indexes as the voucher overload, applied to a ledger entry.
        /// </summary>
        private string GetItemDescription(GeneralLedger source, List<bool> itemDescriptionFields)
        {
            var description = "";

            if (itemDescriptionFields[0] && source.SupplierNo != 0)
            {
                description += source.SupplierNo + ", ";
            }

            if (itemDescriptionFields[1] && !string.IsNullOrEmpty(source.SupplierName))
            {
                description += source.SupplierName + ", ";
            }

            if (itemDescriptionFields[2] && source.VoucherNo != 0)
            {
                description += source.VoucherNo + ", ";
            }

            if (itemDescriptionFields[3] && !string.IsNullOrEmpty(source.InvoiceNo))
            {
                description += source.InvoiceNo + ", ";
            }

            if (itemDescriptionFields[4] && !string.IsNullOrEmpty(source.Text))
            {
                description += source.Text + ", ";
            }

            if (itemDescriptionFields[5] && !string.IsNullOrEmpty(source.AdditionalText))
            {
                description += source.AdditionalText + ", ";
            }

            return description.Length > 0 ? description.Substring(0, description.Length - 2) : description;
        }

        /// <summary>
        /// Linear scan of the country cache; returns the first pair whose Dalveren GUID matches
        /// exactly (case-sensitive), or null.
        /// </summary>
        private CountryMap GetCountryMapFromCacheByGuid(string guid)
        {
            foreach (var countryMap in _countryCache)
            {
                if (countryMap.Dalveren3Country.GUID == guid)
                {
                    return countryMap;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the Dalveren two-letter ISO code; returns null when no
        /// cached pair has it.
        /// </summary>
        private CountryMap GetCountryMapFromCacheByIsoCode2(string isoCode2)
        {
            foreach (var countryMap in _countryCache)
            {
                if (countryMap.Dalveren3Country.IsoCodea2 == isoCode2)
                {
                    return countryMap;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the BelnoRa country number, which is the key used when mapping from BelnoRa
        /// back to Dalveren.
        /// </summary>
        private CountryMap GetCountryMapFromCacheByCountryNo(long countryNo)
        {
            foreach (var countryMap in _countryCache)
            {
                if (countryMap.BelnoRaCountry.No == countryNo)
                {
                    return countryMap;
                }
            }

            return null;
        }

        /// <summary>
        /// A name matches if it equals either side's country name, ignoring case, so both Dalveren
        /// and BelnoRa spellings hit the same cached pair.
        /// </summary>
        private CountryMap GetCountryMapFromCacheByName(string name)
        {
            foreach (var countryMap in _countryCache)
            {
                if (countryMap.Dalveren3Country.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    countryMap.BelnoRaCountry.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return countryMap;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for an empty GUID. Otherwise it uses the cache, or fetches the Dalveren
        /// country and then its BelnoRa counterpart by ISO code. Either missing side throws, and a
        /// newly resolved pair is added to the cache.
        /// </summary>
        private Country MapCountryByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            var countryMap = GetCountryMapFromCacheByGuid(guid);

            if (countryMap == null)
            {
                var dalveren3Country = Dalveren.GetCountryByGuid(guid);

                if (dalveren3Country == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country by its GUID {0} from Dalveren.", guid));
                }

                var businessCountry = Visma.GetCountryByIsoCode2(dalveren3Country.IsoCodea2);

                if (businessCountry == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country {0} from Business.", dalveren3Country.IsoCodea2));
                }

                countryMap = new CountryMap(dalveren3Country, businessCountry);
                _countryCache.Add(countryMap);
            }

            return countryMap.BelnoRaCountry;
        }

        /// <summary>
        /// Resolves in the same order as the GUID mapping, starting from the Dalveren country with
        /// the given ISO code; missing countries on either side throw.
        /// </summary>
        private Country MapCountryByIsoCode2(string isoCode2)
        {
            if (string.IsNullOrEmpty(isoCode2))
            {
                return null;
            }

            var countryMap = GetCountryMapFromCacheByIsoCode2(isoCode2);

            if (countryMap == null)
            {
                var dalveren3Country = Dalveren.GetCountryByIsoCode2(isoCode2);

                if (dalveren3Country == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country {0} from Dalveren.", isoCode2));
                }

                var businessCountry = Visma.GetCountryByIsoCode2(dalveren3Country.IsoCodea2);

                if (businessCountry == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country {0} from Business.", dalveren3Country.IsoCodea2));
                }

                countryMap = new CountryMap(dalveren3Country, businessCountry);
                _countryCache.Add(countryMap);
            }

            return countryMap.BelnoRaCountry;
        }

        /// <summary>
        /// Unlike the GUID and ISO mappings, this starts on the BelnoRa side and returns null
        /// instead of throwing when either side has no match. Nothing is cached in that case, so
        /// the same unknown name is looked up again on every call.
        /// </summary>
        private Country MapCountryByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var countryMap = GetCountryMapFromCacheByName(name);

            if (countryMap == null)
            {
                var businessCountry = Visma.GetCountryByName(name);

                if (businessCountry == null)
                {
                    return null;
                }

                var dalveren3Country = Dalveren.GetCountryByIsoCode2(businessCountry.IsoCode2);

                if (dalveren3Country == null)
                {
                    return null;
                }

                countryMap = new CountryMap(dalveren3Country, businessCountry);
                _countryCache.Add(countryMap);
            }

            return countryMap.BelnoRaCountry;
        }

        /// <summary>
        /// Returns 0 to mean "no country", both for an empty GUID and when no mapping exists.
        /// </summary>
        private long MapCountryGuidToCountryNo(string guid)
        {
            var businessCountry = MapCountryByGuid(guid);
            return businessCountry != null ? businessCountry.No : 0;
        }

        private long MapCountryIsoCode2ToCountryNo(string code2)
        {
            var businessCountry = MapCountryByIsoCode2(code2);
            return businessCountry != null ? businessCountry.No : 0;
        }

        /// <summary>
        /// Can yield 0 for an unknown name without an exception, because MapCountryByName returns
        /// null rather than throwing.
        /// </summary>
        private long MapCountryNameToCountryNo(string name)
        {
            var businessCountry = MapCountryByName(name);
            return businessCountry != null ? businessCountry.No : 0;
        }

        /// <summary>
        /// Reverse direction: a BelnoRa country number becomes the Dalveren country. 0 means no
        /// country and returns null, while a number unknown on either side throws.
        /// </summary>
        private Dalveren3Api.Country MapCountryNoToCountry(long countryNo)
        {
            if (countryNo == 0)
            {
                return null;
            }
            var countryMap = GetCountryMapFromCacheByCountryNo(countryNo);

            if (countryMap == null)
            {
                var businessCountry = Visma.GetCountryByNo(countryNo);

                if (businessCountry == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country {0} from Business.", countryNo));
                }

                var dalveren3Country = Dalveren.GetCountryByIsoCode2(businessCountry.IsoCode2);

                if (dalveren3Country == null)
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Could not find a country {0} from Dalveren.", businessCountry.IsoCode2));
                }

                countryMap = new CountryMap(dalveren3Country, businessCountry);
                _countryCache.Add(countryMap);
            }

            return countryMap.Dalveren3Country;
        }

        /// <summary>
        /// An empty string stands for "no country" when the number is 0.
        /// </summary>
        private string MapCountryNoToGuid(long countryNo)
        {
            var dalveren3Country = MapCountryNoToCountry(countryNo);
            return dalveren3Country != null ? dalveren3Country.GUID : string.Empty;
        }

        private string MapCountryNoToIsoCode2(long countryNo)
        {
            var dalveren3Country = MapCountryNoToCountry(countryNo);
            return dalveren3Country != null ? dalveren3Country.IsoCodea2 : string.Empty;
        }

        /// <summary>
        /// The currency cache holds only BelnoRa currencies and is searched linearly by exact ISO
        /// code.
        /// </summary>
        private Currency GetCurrencyFromCacheByIsoCode(string isoCode)
        {
            foreach (var currency in _currencyCache)
            {
                if (currency.IsoCode == isoCode)
                {
                    return currency;
                }
            }

            return null;
        }

        private Currency GetCurrencyFromCacheByCurrencyNo(long currencyNo)
        {
            foreach (var currency in _currencyCache)
            {
                if (currency.No == currencyNo)
                {
                    return currency;
                }
            }

            return null;
        }

        /// <summary>
        /// Empty input returns null, a cached currency is returned directly, and an unknown ISO
        /// code throws; only currencies that were found are cached.
        /// </summary>
        private Currency MapCurrencyIsoCodeToCurrency(string isoCode)
        {
            if (string.IsNullOrEmpty(isoCode))
            {
                return null;
            }

            var currency = GetCurrencyFromCacheByIsoCode(isoCode);

            if (currency == null)
            {
                currency = Visma.GetCurrencyByIsoCode(isoCode);

                if (currency != null)
                {
                    _currencyCache.Add(currency);
                }
                else
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Currency {0} could not be found from Business.", isoCode));
                }
            }

            return currency;
        }

        /// <summary>
        /// Returns 0 only for an empty ISO code, since an unknown code already throws in
        /// MapCurrencyIsoCodeToCurrency.
        /// </summary>
        private long MapCurrencyIsoCodeToCurrencyNo(string isoCode)
        {
            var currency = MapCurrencyIsoCodeToCurrency(isoCode);
            return currency != null ? currency.No : 0;
        }

        /// <summary>
        /// 0 means no currency and returns null. Any other number comes from the cache or from
        /// BelnoRa, and an unknown number throws.
        /// </summary>
        private Currency MapCurrencyNoToCurrency(long currencyNo)
        {
            if (currencyNo == 0)
            {
                return null;
            }

            var currency = GetCurrencyFromCacheByCurrencyNo(currencyNo);

            if (currency == null)
            {
                currency = Visma.GetCurrencyByNo(currencyNo);

                if (currency != null)
                {
                    _currencyCache.Add(currency);
                }
                else
                {
                    throw new Dalveren3ToBelnoRaException(string.Format("Currency {0} could not be found from Business.", currencyNo));
                }
            }

            return currency;
        }

        private string MapCurrencyNoToIsoCode(long currencyNo)
        {
            var currency = MapCurrencyNoToCurrency(currencyNo);
            return currency != null ? currency.IsoCode : string.Empty;
        }

        /// <summary>
        /// The setting is read and parsed only on first access, then kept in the nullable field.
        /// "yes" or "true" in any letter case gives true, and anything else, including a missing
        /// value, gives false.
        /// </summary>
        private bool ShouldTransferInvoiceRowBusinessUnitFromUser
        {
            get
            {
                if (!_shouldTransferInvoiceRowBusinessUnitFromUser.HasValue)
                {
                    var value = (Configuration.Dalveren3InvoiceRowBusinessUnitFromUser ?? "").ToLower();
                    _shouldTransferInvoiceRowBusinessUnitFromUser = value == "yes" || value == "true" ? true : false;
                }

                return _shouldTransferInvoiceRowBusinessUnitFromUser.Value;
            }
        }

        #region Transfer of invoices

        /// <summary>
        /// All four status settings must be present before anything is transferred, so a partial
        /// configuration fails before any invoice is touched.
        /// </summary>
        private void TransferInvoices(DateTime fromUtc)
        {
            var invoiceStatusFrom = Configuration.Dalveren3InvoiceStatusTransfer;
            if (string.IsNullOrEmpty(invoiceStatusFrom))
            {
                throw new Dalveren3ToBelnoRaException("Please, add value for Dalveren3InvoiceStatusTransfer to configuration.");
            }
            var invoiceStatusTo = Configuration.Dalveren3InvoiceStatusTransferred;
            if (string.IsNullOrEmpty(invoiceStatusTo))
            {
                throw new Dalveren3ToBelnoRaException("Please, add value for Dalveren3InvoiceStatusTransferred to configuration.");
            }
            var sentStatus = Configuration.Dalveren3InvoiceStatusSent;
            if (string.IsNullOrEmpty(sentStatus))
            {
                throw new Dalveren3ToBelnoRaException("Please, add value for Dalveren3InvoiceStatusSent to configuration.");
            }
            var paidStatus = Configuration.Dalveren3InvoiceStatusPaid;
            if (string.IsNullOrEmpty(paidStatus))
            {
                throw new Dalveren3ToBelnoRaException("Please, add value for Dalveren3InvoiceStatusPaid to configuration.");
            }

            // New Dalveren invoices are pushed as orders first; sent and paid information is then
            // pulled back in a separate pass.
            TransferInvoicesToBelnoRa(invoiceStatusFrom, invoiceStatusTo);
            TransferInvoicesToDalveren3(fromUtc, sentStatus, paidStatus);
        }

        private void TransferInvoicesToDalveren3(DateTime fromUtc, string sentStatus, string paidStatus)
        {
            // Pending retries from earlier failures run first, then orders changed since fromUtc,
            // then payments that may move sent invoices to paid.
            TransferPendingSentInvoicesToDalveren3(sentStatus);
            TransferSentInvoicesToDalveren3(fromUtc, sentStatus);
            TransferPaidInvoicesToDalveren3(fromUtc, sentStatus, paidStatus);
        }

        /// <summary>
        /// Retries the GUIDs stored after failed number updates. A result of -1 keeps the GUID for
        /// the next run, while 0, 1 and 100 remove it. Passing false keeps a retry failure from
        /// adding the GUID a second time.
        /// </summary>
        private void TransferPendingSentInvoicesToDalveren3(string sentStatus)
        {
            var fromIds = _pendingSentInvoiceService.GetAll();
            foreach (string guid in fromIds)
            {
                var order = Visma.GetOrderByGuid(guid);
                switch (TransferSentInvoiceToDalveren3(order, sentStatus, false))
                {
                    case -1:
                        continue;
                    case 0:
                    case 1:
                    case 100:
                        _pendingSentInvoiceService.Remove(guid);
                        break;
                    default:
                        // TransferSentInvoiceToDalveren3 returns only -1, 0, 1 or 100, so this
                        // branch is reached only if that contract changes.
                        throw new InvalidOperationException();
                }
            }
        }

        private void TransferSentInvoicesToDalveren3(DateTime fromUtc, string sentStatus)
        {
            var fromOrders = Visma.GetOrdersChangedSince(fromUtc);
            foreach (var order in fromOrders)
            {
                // Passes true so an order whose update fails is stored in the pending list and
                // retried on the next run.
                TransferSentInvoiceToDalveren3(order, sentStatus, true);
            }
        }

        /// <returns>
        /// -1: error
        /// 0: invoice does not have reference number or invoice number, or is not found
        /// 1: invoice already updated
        /// 100: invoice updated
        /// </returns>
        private int TransferSentInvoiceToDalveren3(Order order, string sentStatus, bool addToPendingWhenException)
        {
            // A missing order, an order without a reference (Cid), a non-numeric invoice number,
            // or no matching Dalveren invoice all return 0 and change nothing.
            if (order == null || string.IsNullOrEmpty(order.Cid))
            {
                return 0;
            }
            int invoiceNumber;
            if (!int.TryParse(order.InvoiceNumber, out invoiceNumber))
            {
                return 0;
            }
            var invoice = Dalveren.GetInvoiceByGuid(order.Guid);
            if (invoice == null)
            {
                return 0;
            }
            // Writes only when the Dalveren number or reference differs from BelnoRa, so reruns
            // over unchanged orders return 1 without calling Dalveren. The same call also sets the
            // sent status.
            if (invoice.Number != invoiceNumber || invoice.ReferenceNumber != order.Cid)
            {
                LogUpdatingItem("invoice number and status", invoiceNumber + " " + sentStatus, TransferParty.Dalveren3, EventID.DalverenUpdate_Invoice_NumberStatus);
                try
                {
                    Dalveren.SetInvoiceNumber(invoice.GUID, invoiceNumber, order.Cid, sentStatus);
                    return 100;
                }
                catch (Exception ex)
                {
                    if (addToPendingWhenException)
                    {
                        // Stores the invoice GUID only on the first attempt, so the pending-retry
                        // pass does not re-add a GUID it already holds.
                        _pendingSentInvoiceService.Add(invoice.GUID);
                    }
                    // The message uses the first invoice row's main case name, or an empty string
                    // when there are no rows or the name is null.
                    HandleException(ex, string.Format("Could not update invoice number to {2}, reference number to {3} and/or status to {4} of an invoice (customer {0}, project {1}). Integration will try to update the invoice again when run next time. If the error keeps occuring for the same invoice, please contact support team.", 
                        invoice.AccountName,
                        (invoice.InvoiceRows.FirstOrDefault() ?? new Dalveren3Api.InvoiceRow()).MainCaseName ?? string.Empty,
                        invoiceNumber,
                        order.Cid,
                        sentStatus
                        ));
                    return -1;
                }
            }
            return 1;
        }

        private void TransferPaidInvoicesToDalveren3(DateTime fromUtc, string sentStatus, string paidStatus)
        {
            // On the first run, when fromUtc still equals the default, an optional configured
            // start date replaces it. The value must be in yyyy-MM-dd form, and a bad value aborts
            // the transfer with a configuration error.
            if (fromUtc == LastTransferTimeDefault)
            {
                var configValue = Configuration.TransactionInitialSyncStartDate;
                if (!string.IsNullOrEmpty(configValue))
                {
                    try
                    {
                        fromUtc = DateTime.ParseExact(configValue, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        throw new Dalveren3ToBelnoRaException("Please, Check the format of value in TransactionInitialSyncStartDate in configuration.", ex);
                    }
                }
            }
            var transactions = Visma.GetCustomerTransactionsChangedSince(fromUtc);
            foreach (var transaction in transactions)
            {
                int number;
                // Only transactions that refer to a numeric invoice number are used, and only
                // invoices still in the sent status are updated.
                if (!int.TryParse(transaction.ReferenceInvoiceNo, out number))
                {
                    continue;
                }
                var invoice = Dalveren.GetInvoiceByNumber(number);
                if (invoice == null || invoice.InvoiceStatus != sentStatus)
                {
                    continue;
                }
                // A payment log entry is added for every matching transaction, including partial
                // payments that leave the invoice open.
                AddInvoiceLogEntryToDalveren3(transaction, invoice);
                // The invoice is set to paid only for a transaction on the invoice itself whose
                // outstanding amount is under 1 in magnitude. For example, 0.40 outstanding counts
                // as paid, while 1.00 does not.
                if (transaction.InvoiceNo == transaction.ReferenceInvoiceNo && Math.Abs(transaction.OutstandingAmount) < 1)
                {
                    LogUpdatingItem("invoice status", number + " " + paidStatus, TransferParty.Dalveren3, EventID.DalverenUpdate_Invoice_Status);
                    try
                    {
                        Dalveren.SetInvoiceStatus(invoice.GUID, paidStatus);
                    }
                    catch (Exception ex)
                    {
                        // A failed status update is handled per transaction, so the remaining
                        // transactions are still processed.
                        HandleException(ex, string.Format("Could not update status of invoice (Number:'{0}') to Dalveren", invoice.Number));
                    }
                }
            }
        }

        /// <summary>
        /// Writes "date amount" into the invoice log, formatted in the invoice's culture. An
        /// invalid or missing culture name falls back to the current thread's culture.
        /// </summary>
        private void AddInvoiceLogEntryToDalveren3(CustomerTransaction transaction, Dalveren3Api.Invoice invoice)
        {
            CultureInfo culture = null;
            try
            {
                culture = new CultureInfo(invoice.Culture);
            }
            catch
            {
                culture = Thread.CurrentThread.CurrentCulture;
            }
            var date = transaction.ValueDate.HasValue ? transaction.ValueDate.Value.ToString("d", culture) : string.Empty;
            var invoiceCurrency = Dalveren.GetCurrencyByGuid(invoice.CurrencyGUID);
            var currency = "0.00";
            // The symbol comes from the Dalveren currency record, with the invoice's short
            // currency form used when the currency cannot be loaded.
            var currencySymbol = invoiceCurrency != null ? invoiceCurrency.Symbol : invoice.CurrencyShortform;
            var formatInfo = culture.NumberFormat;
            // Builds a two-section custom numeric format from the culture's currency pattern
            // indexes, replacing "n" with the "0.00" digit placeholder and "$" with the symbol.
            // For example, if the arrays give "n $" and "-n $" with symbol "kr", the format is
            // "0.00 kr;-0.00 kr" and -12.5 prints as "-12.50 kr".
            var format = String.Format(
                culture,
                "{0};{1}",
                CurrencyPositivePatterns[formatInfo.CurrencyPositivePattern],
                CurrencyNegativePatterns[formatInfo.CurrencyNegativePattern])
                .Replace("n", currency)
                .Replace("$", currencySymbol);
            var outstandingAmount = string.Format(culture, "{0:" + format + "}", transaction.OutstandingAmount);
            var message = string.Format("{0} {1}", date, outstandingAmount);
            LogAddingItem("invoice log entry", message, TransferParty.Dalveren3, EventID.DalverenAdd_InvoiceLogEntry);
            // The entry is logged with the Payment context, and the two trailing arguments are
            // passed as null.
            Dalveren.AddNewInvoiceLogEntry(invoice.GUID, InvoiceLogEntryContext.Payment, message, null, null);
        }

        /// <summary>
        /// Invoices in fromStatus are read with their material sub-cases. An invoice that already
        /// has a BelnoRa order with the same GUID is skipped, so reruns do not create duplicates.
        /// Each invoice's failure is handled on its own, so the rest still transfer.
        /// </summary>
        private void TransferInvoicesToBelnoRa(string fromStatus, string toStatus)
        {
            var invoices = Dalveren.GetInvoicesByStatus(fromStatus, InvoiceGetOptions.MaterialSubCases);
            foreach (var invoice in invoices)
            {
                try
                {
                    var order = Visma.GetOrderByGuid(invoice.GUID);
                    if (order != null)
                    {
                        continue;
                    }
                    // A null order means the customer could not be mapped. The status is then left
                    // unchanged, so the invoice is picked up again on the next run.
                    order = AddNewOrderToBelnoRa(invoice);
                    if (order != null)
                    {
                        Dalveren.SetInvoiceStatus(invoice.GUID, toStatus);
                    }
                    // Work hours are linked only when an order was actually created and the
                    // approved-workhours transfer is switched on.
                    if (ShouldTransferApprovedWorkhours && order != null)
                    {
                        UpdateWorkhoursFromOrder(invoice, order);
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex, string.Format("Could not transfer invoice (Number:'{0}') to Business", invoice.Number));
                }
            }
        }

        /// <summary>
        /// Header mapping runs first; if it yields no customer number, nothing is sent and null is
        /// returned. Each invoice row becomes one order line mapped against the filled header. The
        /// order returned by BelnoRa is passed back, not the local object.
        /// </summary>
        private Order AddNewOrderToBelnoRa(Dalveren3Api.Invoice invoice)
        {
            var order = new Order();
            if (invoice.AccountNumber != null)
            {
                LogInformation("Mapping invoice to order for customer: '" + invoice.AccountNumber.Value.ToString() + "'", EventID.General);
            }
            MapInvoiceToOrder(invoice, order);
            if (order.CustomerNo == 0)
            {
                return null;
            }
            LogInformation("Mapping invoicerows to orderlines for customer: '" + order.CustomerNo.ToString() + "'", EventID.General);
            foreach (var row in invoice.InvoiceRows)
            {
                var orderLine = new OrderLine();
                MapInvoiceRowToOrderLine(row, orderLine, order);
                order.OrderLines.Add(orderLine);
            }
            LogAddingItem("order for customer", order.CustomerNo.ToString(), TransferParty.BelnoRa, EventID.BusinessAdd_Order);
            var orderOut = Visma.AddOrder(order);
            LogInformation("Order added for customer: '" + order.CustomerNo.ToString() + "'", EventID.General);
            return orderOut;
        }

        /// <summary>
        /// For a credit note, work hours on the reimbursed invoice's order that are not listed in
        /// that reimbursed invoice are first detached. Then the hours listed in this invoice are
        /// attached to this invoice's own order.
        /// </summary>
        private void UpdateWorkhoursFromOrder(Dalveren3Api.Invoice invoice, Order order)
        {
            if (invoice.IsCreditNote)
            {
                var invoiceToReimburse = Dalveren.GetInvoiceByGuid(invoice.ReimburseInvoiceGUID);
                var orderToReimburse = Visma.GetOrderByGuid(invoice.ReimburseInvoiceGUID);
                if (invoiceToReimburse != null && orderToReimburse != null)
                {
                     LogUpdatingItem("work hours for order", orderToReimburse.No.ToString(), TransferParty.BelnoRa, EventID.BusinessUpdate_Workhour);
                    UpdateWorkhoursFromOrder(invoiceToReimburse, orderToReimburse, true);
                }
            }
            LogUpdatingItem("work hours for order", order.No.ToString(), TransferParty.BelnoRa, EventID.BusinessUpdate_Workhour);
            UpdateWorkhoursFromOrder(invoice, order, false);
        }

        /// <summary>
        /// Gathers the hour GUIDs from all invoice rows, skipping rows with no GUID list.
        /// </summary>
        private void UpdateWorkhoursFromOrder(Dalveren3Api.Invoice invoice, Order order, bool onlyUpdateOrderNo)
        {
            var guidsInInvoice = new List<string>();
            foreach (var invoiceRow in invoice.InvoiceRows)
            {
                if (invoiceRow.HourGUIDs != null)
                {
                    guidsInInvoice.AddRange(invoiceRow.HourGUIDs);
                }
            }
            // In this mode, hours already on the order but missing from the invoice lose their
            // order link and have their invoiced quantity, description and price cleared.
            if (onlyUpdateOrderNo)
            {
                var workhours = Visma.GetWorkhoursByOrderNo(order.No);
                foreach (var workhour in workhours)
                {
                    if (guidsInInvoice.Contains(workhour.Guid))
                    {
                        continue;
                    }
                    workhour.OrderNo = 0;
                    workhour.InvoicedQuantity = 0;
                    workhour.InvoiceDescription = string.Empty;
                    workhour.TotalInvoicedPrice = 0;
                    try
                    {
                        UpdateWorkhourInBelnoRa(workhour);
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex, string.Format("Could not transfer work hour ('{0}') to Business", BuildLogTextForWorkhour(workhour)));
                    }
                }
            }
            else
            {
                // Otherwise each listed hour that exists in BelnoRa and in Dalveren is attached to
                // the order. The Dalveren lookup falls back to reimbursed hour entries, hours
                // missing on either side are skipped, and one hour's failure does not stop the
                // others.
                foreach (string guid in guidsInInvoice)
                {
                    var workhour = Visma.GetWorkhourByGuid(guid);
                    if (workhour == null)
                    {
                        continue;
                    }
                    var hourEntry = Dalveren.GetHourEntryByGuid(guid) ?? Dalveren.GetReimbursedHourEntryByGuid(guid);
                    if (hourEntry == null)
                    {
                        continue;
                    }
                    workhour.OrderNo = order.No;
                    try
                    {
                        UpdateWorkhourInBelnoRa(hourEntry, workhour, invoice);
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex, string.Format("Could not transfer work hour ('{0}') to Business", BuildLogTextForWorkhour(workhour)));
                    }
                }
            }
        }
        #endregion
    }
}
