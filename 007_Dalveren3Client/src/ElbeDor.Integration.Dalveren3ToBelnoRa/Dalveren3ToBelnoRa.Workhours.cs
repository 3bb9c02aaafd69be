/*
 * Maps Dalveren invoices, invoice rows and hour entries onto BelnoRa orders, order lines and work
 * hours, and moves products from BelnoRa to Dalveren. Keys such as languages, units, period keys
 * and payment terms are translated through lazily filled caches. These caches start from
 * configuration mappings and grow as single records are fetched from BelnoRa. Work hours are
 * fetched by date or by change time, filtered by approval and start date, looked up by GUID and,
 * when missing, inserted and linked to the order that carries their invoice's GUID. Product
 * transfer searches Dalveren for a matching product, then a travel expense, then a work type, and
 * updates the first hit or adds a new record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;
using ElbeDor.Integrations.Configurations.BelnoRa;
using ElbeDor.Integrations.Configurations.BelnoRa.Models;
using Dalveren3Api = ElbeDor.Connector.Dalveren3.Dalveren3Api;
using Entities = ElbeDor.Connector.BelnoRa.Entities;

namespace ElbeDor.Integration
{
	/// <summary>
	/// Transfers Invoices, Customers, Products and HourEntries from Dalveren to BelnoRa.
	/// </summary>
	public partial class Dalveren3ToBelnoRa
    {
        #region Mapping

        /// <summary>
        /// Copies invoice header fields onto an order. The order takes the invoice GUID, which is
        /// what later lets GetVismaOrderForHour find this order from an hour entry's InvoiceGUID.
        /// Keys are translated through the mapping helpers, so an unmapped language GUID or an
        /// unknown payment term day count throws here.
        /// </summary>
        private void MapInvoiceToOrder(Dalveren3Api.Invoice source, Order target)
        {
            target.Guid = source.GUID;
            target.CustomerNo = MapAccountGuidToCustomerNo(source.AccountGUID,true);
            target.DepartmentNo = MapBusinessUnitGuidToDepartmentNo(source.BusinessUnitGUID, true);
            target.LanguageNo = MapLanguageGuidToLanguageNo(source.LanguageGUID);
            target.CurrencyNo = MapCurrencyIsoCodeToCurrencyNo(source.CurrencyShortform);
            target.OrderDate = source.Date;
            target.DueDate = source.DueDate;
            target.PaymentTermNo = MapPaymentTermDaysToPaymentTermNo(source.PaymentTerm);
            target.OurReference = source.OurReference;
            target.YourReference = source.YourReference;
            target.ContactAssociateNo = MapContactNameToAssociateNo(source.ReceiverContactName,true);
            var sourceMainCase = CachedCaseProjects.GetDalverenObjectByGuid(source.MainCaseGUID, true);
            // The salesperson is the owner of the invoice's main case; when that case can't be
            // resolved from the cache the employee number stays 0.
            target.EmployeeNo = sourceMainCase != null ? MapUserGuidToEmployeeNo(sourceMainCase.CaseOwnerUserGUID, false, true) : 0; // salesperson
            target.Official = MapEmployeeNameToEmployeeNo(source.SenderContactName, false); // official
            string[] addresslines = (source.ReceiverAddressline ?? string.Empty).Split(new[] { '\n' });
            target.Addressline1 = addresslines.Length >= 1 ? addresslines[0] : string.Empty;
            target.Addressline2 = addresslines.Length >= 2 ? addresslines[1] : string.Empty;
            target.Addressline3 = addresslines.Length >= 3 ? addresslines[2] : string.Empty;
            target.Addressline4 = addresslines.Length >= 4 ? addresslines[3] : string.Empty;
            target.PostCode = source.ReceiverPostalCode;
            target.PostalArea = source.ReceiverCity;
            // Falls back to the sender's country when the receiver has none, so the country number
            // comes from whichever side is filled.
            var countryIdentifier = source.ReceiverCountry;
            if(string.IsNullOrEmpty(countryIdentifier))
                countryIdentifier = source.SenderCountry;
            target.CountryNo = MapCountryNameToCountryNo(countryIdentifier);
            target.ProjectNo = MapCaseGuidToProjectNo(source.MainCaseGUID, true);
            target.Notes = source.Notes;
            target.NotesBeforeInvoiceRows = source.NotesBeforeInvoiceRows;
            target.NotesAfterInvoiceRows = source.NotesAfterInvoiceRows;
            target.OrderNumber = source.OrderNumber;
            target.IsTaxFree = source.IsTaxFree;
        }

        /// <summary>
        /// Fills one order line from an invoice row. The product is chosen by the first match
        /// among: exactly one product GUID, any travel expense GUIDs, exactly one item GUID, any
        /// hour GUIDs, and otherwise the configured default product. Every branch throws if no
        /// product number results, so a line never leaves here without a product. Department,
        /// project and employee are layered on afterwards, with later rules overriding earlier
        /// ones.
        /// </summary>
        private void MapInvoiceRowToOrderLine(Dalveren3Api.InvoiceRow source, OrderLine target, Order order)
        {
            #region target.ProductNo

            // A single product GUID maps directly; the row's item, when there is exactly one, is
            // used here only to carry a recurrence period key onto the line.
            if (source.ProductGUIDs != null && source.ProductGUIDs.Length == 1)
            {
                target.ProductNo = MapProductGuidToProductNo(source.ProductGUIDs[0],
                    Configuration.BelnoRaDefaultProductNo,
                    "BelnoRaDefaultProductNo", true, true);
                if (String.IsNullOrEmpty(target.ProductNo))
                    throw new NotImplementedException("Product on invoice row could not be mapped to a product.");
                if (source.ItemGUIDs != null && source.ItemGUIDs.Length == 1)
                {
                    var item = Dalveren.GetItemByGuid(source.ItemGUIDs[0]);
                    SetOrderLinePeriodKey(item, ref target);
                }
            }
            else if (source.TravelExpenseGUIDs != null && source.TravelExpenseGUIDs.Length != 0)
            {
                // One travel expense maps through its own GUID; several are not mapped one by one
                // and all fall to the configured default travel expense product.
                if (source.TravelExpenseGUIDs.Length == 1)
                {
                    target.ProductNo = MapTravelExpenseGuidToProductNo(source.TravelExpenseGUIDs[0],
                        Configuration.BelnoRaDefaultTravelExpenseProductNo,
                        "BelnoRaDefaultTravelExpenseProductNo", true, true);
                }
                else // List of GUIDs, no need to map them, just use default mapping
                {
                    target.ProductNo = GetProductNoByConfigurationValue(
                        Configuration.BelnoRaDefaultTravelExpenseProductNo,
                        "BelnoRaDefaultTravelExpenseProductNo", true);
                }
                if (String.IsNullOrEmpty(target.ProductNo))
                    throw new NotImplementedException("Travel expense on invoice row could not be mapped to a product.");
            }
            else if (source.ItemGUIDs != null && source.ItemGUIDs.Length == 1)
            {
                // The item is fetched to reach its product GUID; a missing item passes a null
                // product GUID on to the mapping. Its recurrence frequency can also set the line's
                // period key.
                var item = Dalveren.GetItemByGuid(source.ItemGUIDs[0]);
                var productGUID = item?.ProductGUID;
                target.ProductNo = MapProductGuidToProductNo(productGUID,
                    Configuration.BelnoRaDefaultProductNo,
                    "BelnoRaDefaultProductNo", true, true);
                if (String.IsNullOrEmpty(target.ProductNo))
                    throw new NotImplementedException("Item on invoice row could not be mapped to a product.");
                SetOrderLinePeriodKey(item, ref target);
            }
            else if (source.HourGUIDs != null && source.HourGUIDs.Length != 0)
            {
                // Only the first hour GUID decides the product, even when the row bundles several
                // hour entries.
                target.ProductNo = MapHourGuidToProductNo(source.HourGUIDs[0],
                    Configuration.BelnoRaHourProductNo,
                    "BelnoRaHourProductNo", true, true);
                if (String.IsNullOrEmpty(target.ProductNo))
                    throw new NotImplementedException("Work time entry on invoice row could not be mapped to a product.");
            }
            else
            {
                // Rows that name no product, travel expense, single item or hour fall to the
                // configured default product.
                target.ProductNo = GetProductNoByConfigurationValue(
                    Configuration.BelnoRaDefaultProductNo, "BelnoRaDefaultProductNo", true); // Set default product 
                if (String.IsNullOrEmpty(target.ProductNo))
                    throw new NotImplementedException("Entry on invoice row could not be mapped to a product.");
            }

            #endregion

            // Without a main case the line's project number is not set here.
            if (!string.IsNullOrEmpty(source.MainCaseGUID))
            {
                target.ProjectNo = MapCaseGuidToProjectNo(source.MainCaseGUID, true);
            }

            // Department precedence starts with the order's department. It is replaced by the main
            // case's business unit department when that resolves. It is replaced again by the
            // user's business unit below when that option is on and the row lists users.
            target.DepartmentNo = order.DepartmentNo; // default to order
            if (!string.IsNullOrEmpty(source.MainCaseGUID))
            {
                var caseObj = CachedCaseProjects.GetDalverenObjectByGuid(source.MainCaseGUID, true);
                if (caseObj != null)
                {
                    var department = TryEnsureDepartmentInBelnoRaByGuid(caseObj.BusinessUnitGUID, true);
                    if (department != null)
                        target.DepartmentNo = department.No;
                }
            }

            // Two ways to set the employee. With ShouldTransferInvoiceRowBusinessUnitFromUser, the
            // cached user record is mapped, and it may also supply the department. Otherwise the
            // user GUID is mapped straight to an employee number. If the user isn't in the cache,
            // neither the department nor the employee changes.
            if (!string.IsNullOrEmpty(source.MainUserGUID)) // Employee keys don't match, convert sender contact (employee) to Visma Business string
            {
                if (ShouldTransferInvoiceRowBusinessUnitFromUser)
                {
                    var user = CachedUserEmployees.GetDalverenObjectByGuid(source.MainUserGUID, true);
                    if (user != null)
                    {
                        // The user's business unit only overrides the department when the row
                        // carries user GUIDs.
                        if (source.UserGUIDs != null && source.UserGUIDs.Length != 0)
                        {
                            var department = TryEnsureDepartmentInBelnoRaByGuid(user.BusinessUnitGUID, true);
                            if (department != null)
                                target.DepartmentNo = department.No;
                        }

                        var userEmployee = MapUserToEmployee(user, true, true);
                        if (userEmployee != null)
                            target.EmployeeNo = userEmployee.EmployeeNo;
                    }
                }
                else
                {
                    target.EmployeeNo = MapUserGuidToEmployeeNo(source.MainUserGUID, true, true);
                }
            }

            target.Description = source.articleName;
            target.Quantity = source.deliveredQuantity;
            target.Price = source.rowUnitPrice;
            // Cost is stored per unit: a row cost of 150 for 3 delivered units gives 50. With zero
            // delivered quantity the division is skipped and the row total is used as it is, so no
            // division by zero happens.
            if (source.deliveredQuantity != 0)
                target.Cost = source.rowCostAmount / source.deliveredQuantity;
            else
                target.Cost = source.rowCostAmount;
            // An empty or unknown unit code gives UnitNo 0.
            target.UnitNo = MapMeasurementUnitNameToMeasurementUnitNo(source.quantityUnitCode);
            target.TransactionDate = source.EventDate;
        }

        /// <summary>
        /// Puts a recurrence period key on the line only when the item exists, has a recurrence
        /// frequency, and that frequency maps to a nonzero period key number; otherwise the line
        /// keeps its current key.
        /// </summary>
        private void SetOrderLinePeriodKey(Dalveren3Api.Item item, ref OrderLine target)
        {
            if (item == null)
                return;
            if (!item.RecurrenceFrequency.HasValue)
                return;

            // Select the PeriodKey (frequency of payment) in Business, if given 
            long periodKeyNo = MapPeriodKeyFrequencyToPeriodKeyNo(item.RecurrenceFrequency.Value);
            if (periodKeyNo != 0)
                target.PeriodKey = periodKeyNo;
        }

        /// <summary>
        /// Turns one configured language mapping into a LanguageMap. A BelnoRa number that isn't a
        /// valid integer becomes 0, and since GetLanguageMapByLanguageNo returns null for 0, such
        /// an entry can't be found by number.
        /// </summary>
        private LanguageMap ConvertFrom(LanguageMapping input)
        {
            int belnoRaLanguageNo;
            if (!int.TryParse(input.BelnoRa, out belnoRaLanguageNo))
                belnoRaLanguageNo = 0;

            return new LanguageMap(this, input.Dalveren, belnoRaLanguageNo);
        }
        #endregion
        #region Mapping LanguageCodes <-> LanguageNo (Keys)
        /// <summary>
        /// Built once on first use from the configured mappings and kept afterwards. With no
        /// mappings configured it is an empty list, so every non-empty lookup below throws.
        /// </summary>
        private ICollection<LanguageMap> LanguageMap
        {
            get
            {
                if (_languageMap == null)
                {
                    if (Configuration.LanguageMappings == null)
                    {
                        _languageMap = new List<LanguageMap>();
                    }
                    else
                    {
                        _languageMap = Configuration.LanguageMappings.Select(m => ConvertFrom(m)).ToList();
                    }
                }
                return _languageMap;
            }
        }

        /// <summary>
        /// An empty GUID means no language and returns null, which MapLanguageGuidToLanguageNo
        /// turns into 0. A GUID not in the map always throws. Dalveren is asked for the language
        /// only so the message can tell an unknown GUID from an unmapped language.
        /// </summary>
        private LanguageMap GetLanguageMapByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return null;

            foreach (var languageMap in LanguageMap)
            {
                if (languageMap.Guid == guid)
                    return languageMap;
            }
            // Try to get from dalveren
            var dalverenLangauge = Dalveren.GetLanguageByGuid(guid);
            
            string errorMsg = dalverenLangauge == null ? 
                string.Format("Language with guid {0} could not be found from Dalveren.", guid) : 
                string.Format("Configuration error. Language {0} is not mapped to Business languageNo.", dalverenLangauge.IetfLanguageTag);

            throw new Dalveren3ToBelnoRaException(errorMsg);
        }

        /// <summary>
        /// Same contract as the GUID lookup: an empty tag gives null and an unmapped tag throws a
        /// configuration error. Matching is exact, so tags differing only in case don't match.
        /// </summary>
        private LanguageMap GetLanguageMapByIetfTag(string ietfLanguageTag)
        {
            if (string.IsNullOrEmpty(ietfLanguageTag))
                return null;

            foreach (var languageMap in LanguageMap)
            {
                if (languageMap.IetfTag == ietfLanguageTag)
                    return languageMap;
            }
            throw new Dalveren3ToBelnoRaException(string.Format("Configuration error. Language {0} is not mapped to Business languageNo.", ietfLanguageTag));
        }

        /// <summary>
        /// Zero stands for no language and returns null, so both callers yield an empty string; any
        /// other unmapped number throws.
        /// </summary>
        private LanguageMap GetLanguageMapByLanguageNo(long languageNo)
        {
            if (languageNo == 0) return null;

            foreach (var languageMap in LanguageMap)
            {
                if (languageMap.LanguageNo == languageNo)
                    return languageMap;
            }
            throw new Dalveren3ToBelnoRaException(string.Format("Configuration error. Language {0} is not mapped to Dalveren language tag.", languageNo));
        }

        private long MapLanguageGuidToLanguageNo(string guid)
        {
            return GetLanguageMapByGuid(guid)?.LanguageNo ?? 0;
        }

        private string MapLanguageNoToGuid(long languageNo)
        {
            return GetLanguageMapByLanguageNo(languageNo)?.Guid ?? string.Empty;
        }

        private string MapLanguageNoToIetfTag(long languageNo)
        {
            return GetLanguageMapByLanguageNo(languageNo)?.IetfTag ?? string.Empty;
        }
        #endregion
        #region Mapping MeasurementUnits <-> MeasurementUnitNo (Keys)

        /// <summary>
        /// Matches the unit name ignoring case, so "PCS" finds a cached "pcs".
        /// </summary>
        private MeasurementUnit GetMeasurementUnitFromCacheByUnitName(string unitName)
        {
            // Try unit cache first
            foreach (var mu in _measurementUnitCache)
            {
                if (mu.Name.Equals(unitName, StringComparison.OrdinalIgnoreCase))
                    return mu;
            }
            return null;
        }

        private MeasurementUnit GetMeasurementUnitFromCacheByMeasurementUnitNo(long measurementUnitNo)
        {
            // Try unit cache first
            foreach (var mu in _measurementUnitCache)
            {
                if (mu.No == measurementUnitNo)
                    return mu;
            }
            return null;
        }

        /// <summary>
        /// Resolves a unit name in steps. An empty name gives 0, and a cache hit returns its
        /// number. Otherwise BelnoRa is queried through Visma, and a unit it finds is added to the
        /// cache so later calls stay local. A unit BelnoRa doesn't know gives 0; nothing is cached
        /// for it, so it is queried again on each call.
        /// </summary>
        private long MapMeasurementUnitNameToMeasurementUnitNo(string unitName)
        {
            if (string.IsNullOrEmpty(unitName))
                return 0;
            var mu = GetMeasurementUnitFromCacheByUnitName(unitName);
            if (mu == null)
            {
                // Not found, try from Visma Business
                mu = Visma.GetMeasurementUnitByName(unitName);
                if (mu == null)
                    return 0; // cannot do anything
                // Cache it
                _measurementUnitCache.Add(mu);
            }
            return mu.No;
        }

        /// <summary>
        /// Mirror of the name lookup. 0 gives an empty name, and a cache miss queries BelnoRa and
        /// caches the unit found. A number BelnoRa doesn't know gives an empty string.
        /// </summary>
        private string MapMeasurementUnitNoToMeasurementUnitName(long measurementUnitNo)
        {
            if (measurementUnitNo == 0)
                return string.Empty;

            var mu = GetMeasurementUnitFromCacheByMeasurementUnitNo(measurementUnitNo);
            if (mu == null)
            {
                // Not found, try from Visma Business
                mu = Visma.GetMeasurementUnitByNo(measurementUnitNo);
                if (mu == null)
                    return string.Empty; // cannot do anything
                // Cache it
                _measurementUnitCache.Add(mu);
            }
            return mu.Name;
        }

        #endregion

        #region Mapping PeriodKey (Frequency) to PeriodKeyNo (Keys)
        /// <summary>
        /// Loads the configured frequency-to-period-key pairs into the cache, fetching each period
        /// key from BelnoRa by number. The cache counts as loaded once it holds any entry, so the
        /// full load runs only until a first pair has been stored. Pairs where either side is not
        /// an integer are skipped.
        /// </summary>
        private void EnsureInitializedPeriodKeyCache()
        {
            if (_periodKeyMappingCache.Count != 0 || Configuration.PeriodKeyMappings == null)
                return;

            foreach (var periodKeyMapping in Configuration.PeriodKeyMappings)
            {
                // Convert mapping to integer keys
                if (!int.TryParse(periodKeyMapping.FrequencyInDalveren, out int dalverenFrequency) ||
                    !int.TryParse(periodKeyMapping.PeriodKeyNoInBelnoRa, out int belnoRaPeriodKeyNo))
                {
                    continue;
                }
                var belnoRaPeriodKey = Visma.GetPeriodKeyByPeriodKeyNo(belnoRaPeriodKeyNo);
                _periodKeyMappingCache.Add(dalverenFrequency, belnoRaPeriodKey);
            }
        }

        /// <summary>
        /// Gets target PeriodKeyNo for given frequency in days.
        /// </summary>
        /// <param name="frequency">Frequency in days.</param>
        /// <returns>PeriodKey number or 0, if not found</returns>
        private long MapPeriodKeyFrequencyToPeriodKeyNo(int frequency)
        {
            // A frequency with no configured pair, or whose period key BelnoRa didn't return,
            // yields 0. SetOrderLinePeriodKey treats 0 as leaving the key alone.
            EnsureInitializedPeriodKeyCache();

            if (!_periodKeyMappingCache.ContainsKey(frequency))
                return 0;
            var pk = _periodKeyMappingCache[frequency];
            return pk?.KeyNo ?? 0;
        }
        #endregion

        #region Mapping PaymentTerms <-> Keys

        /// <summary>
        /// Seeds the payment term cache from the configured BelnoRa payment term numbers.
        /// Non-integer numbers and terms BelnoRa doesn't return are skipped. Like the period key
        /// cache, it counts as loaded once it has any entry.
        /// </summary>
        private void EnsureInitializedPaymentTermCache()
        {
            if (_paymentTermCache.Count != 0 || Configuration.PaymentTermMappings == null)
                return;

            foreach (var paymentTermMapping in Configuration.PaymentTermMappings)
            {
                // Convert mapping to integer keys
                if (!int.TryParse(paymentTermMapping.PaymentTermPrimaryKeyInBelnoRa, out int belnoRaPaymentTermNo))
                {
                    continue;
                }
                var belnoRaPaymentTerm = Visma.GetPaymentTermByNo(belnoRaPaymentTermNo);
                if (belnoRaPaymentTerm != null)
                {
                    _paymentTermCache.Add(belnoRaPaymentTerm);
                }
            }
        }

        private PaymentTerm GetPaymentTermFromCacheByPaymentTermDays(int days)
        {
            EnsureInitializedPaymentTermCache();

            // Returns the first cached term with the given days, so when two terms share a day
            // count the one cached first wins.
            return _paymentTermCache.FirstOrDefault(paymentTerm => paymentTerm.Days == days);
        }

        private PaymentTerm GetPaymentTermFromCacheByPaymentTermNo(long paymentTermNo)
        {
            EnsureInitializedPaymentTermCache();
            return _paymentTermCache.FirstOrDefault(paymentTerm => paymentTerm.No == paymentTermNo);
        }

        /// <summary>
        /// Gets target PaymentTermNo for given number of payment days (both lookup tables should be comparable).
        /// </summary>
        /// <param name="days">Number of payment days.</param>
        /// <returns>PaymentTermNo or 0, if not found</returns>
        private long MapPaymentTermDaysToPaymentTermNo(int? days)
        {
            // A null day count means no term and returns 0. Otherwise the cache is tried first and
            // then BelnoRa by days. Example: 30 days not yet cached but known to BelnoRa is
            // fetched, cached and its number returned. A day count BelnoRa doesn't know throws, so
            // the invoice being mapped fails instead of getting an empty term.
            if (days != null)
            {
                var paymentTerm = GetPaymentTermFromCacheByPaymentTermDays(days.Value);
                if (paymentTerm == null)
                {
                    // Not found, try from Visma Business
                    paymentTerm = Visma.GetPaymentTermByDays(days.Value);
                    if (paymentTerm == null)
                    {
                        throw new Dalveren3ToBelnoRaException(string.Format("Payment terms with {0} days could not be found from Business.", days.Value));
                    }
                    // Cache it
                    _paymentTermCache.Add(paymentTerm);
                }
                return paymentTerm.No;
            }
            return 0;
        }

        private int? MapPaymentTermNoToPaymentTermDays(long paymentTermNo)
        {
            // Reverse of the days mapping. 0 gives null, and a term fetched from BelnoRa is
            // cached. A number unknown to both the cache and BelnoRa throws.
            if (paymentTermNo == 0)
                return null;

            var paymentTerm = GetPaymentTermFromCacheByPaymentTermNo(paymentTermNo);
            if (paymentTerm == null)
            {
                // Not found, try from Visma Business
                paymentTerm = Visma.GetPaymentTermByNo(paymentTermNo);
                if (paymentTerm == null)
                    throw new Dalveren3ToBelnoRaException(string.Format("Payment terms number {0} could not be found from Business.", paymentTermNo)); // cannot do anything
                // Cache it
                _paymentTermCache.Add(paymentTerm);
            }
            return paymentTerm.Days;
        }

        #endregion
        #region Unit mapping

        #region WorkHours

        private bool ShouldTransferApprovedWorkhours
        {
            get
            {
                // Reads the setting ignoring case, and only "yes" or "true" count. A missing value
                // or any other text means false.
                var conf = (Configuration.TransferApprovedWorkHours ?? "").ToLower();
                return conf == "yes" || conf == "true";
            }
        }

        private Dalveren3Api.Invoice GetDalverenInvoiceForHour(string invoiceGuid, bool useCache = false)
        {
            // With useCache a stored entry is returned, including a stored null, so an invoice
            // that wasn't found isn't requested again. Without it Dalveren is always queried, and
            // the result overwrites the cache entry.
            if (useCache && _InvoicesForHoursCache.ContainsKey(invoiceGuid))
                return _InvoicesForHoursCache[invoiceGuid];
            var invoice = Dalveren.GetInvoiceByGuid(invoiceGuid);
            _InvoicesForHoursCache[invoiceGuid] = invoice;
            return invoice;
        }

        private Order GetVismaOrderForHour(string invoiceGuid, bool useCache = false)
        {
            // Same caching as the invoice lookup, keyed by invoice GUID. The BelnoRa order is
            // found by the GUID it received from its invoice in MapInvoiceToOrder.
            if (useCache && _OrdersForHoursCache.ContainsKey(invoiceGuid))
                return _OrdersForHoursCache[invoiceGuid];
            var order = Visma.GetOrderByGuid(invoiceGuid);
            _OrdersForHoursCache[invoiceGuid] = order;
            return order;
        }

        /// <summary>
        /// Transfers approved work hours changed since the given time from Dalveren to Business, if they do not already exist.
        /// </summary>
        /// <param name="fromUtc">New or updated work hours since</param>
        private void TransferWorkhours(DateTime fromUtc)
        {
            // Work hours move in one direction only, from Dalveren into BelnoRa.
            TransferApprovedWorkhoursToBelnoRa(fromUtc);
        }

        private void TransferApprovedWorkhoursToBelnoRa(DateTime fromUtc)
        {
            // Without a configured start date the default DateTime, its minimum value, is used, so
            // no entry is skipped by date.
            var workhourTransferStartDate = new DateTime();
            if (!string.IsNullOrEmpty(Configuration.BelnoRaApiWorkHourTransferStartDate))
            {

                try
                {
                    // The text must be exactly in yyyy-MM-dd form. Any other text makes ParseExact
                    // throw, and that is rethrown with a message naming the setting.
                    workhourTransferStartDate = DateTime.ParseExact(Configuration.BelnoRaApiWorkHourTransferStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new Dalveren3ToBelnoRaException("Please, Check the format of value in BelnoRaApiWorkHourTransferStartDate in configuration.", ex);
                }
            }

            // Each fetched entry is transferred on its own. A failure on one hour goes to
            // HandleException with the hour's date, quantity and description, and the loop
            // continues with the next.
            var dalverenHoursList = GetDalverenHoursToTransfer(fromUtc, workhourTransferStartDate);

            foreach (var dalverenHour in dalverenHoursList)
            {
                // IsApproved must be exactly true; false or no value skips the entry.
                if (dalverenHour.IsApproved == true)
                {
                    // The start date is checked here as well as in the fetch, because entries
                    // changed since fromUtc can still have an earlier event date.
                    if (dalverenHour.EventDate < workhourTransferStartDate)
                    {
                        #region Skipping logging 
                        continue; // skip processing this work hour
                        #endregion
                    }

                    try
                    {
                        TransferApprovedWorkhourToBelnoRa(dalverenHour);
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex, string.Format("Could not add work hour ('Date: {0}, Qty: {1}, Desc: {2}') in Visma Business", dalverenHour.EventDate, dalverenHour.Quantity, dalverenHour.Description
 ));
                    }
                }
            }
        }

        private IEnumerable<Dalveren3Api.HourEntry> GetDalverenHoursToTransfer(DateTime fromUtc, DateTime workhourTransferStartDate)
        {
            var dalverenHoursList = new List<Dalveren3Api.HourEntry>();
            // The first run is recognised by fromUtc still equal to LastTransferTimeDefault, and
            // it fetches entries by event date from the start date. Later runs fetch only entries
            // changed since fromUtc. Both paths combine ordinary and reimbursed hour entries into
            // one list.
            if (fromUtc == LastTransferTimeDefault)
            {
                dalverenHoursList.AddRange(Dalveren.GetHourEntriesByDate(workhourTransferStartDate, null));
                dalverenHoursList.AddRange(Dalveren.GetReimbursedHourEntriesByDate(workhourTransferStartDate, null, null));

            }
            else
            {
                dalverenHoursList.AddRange(Dalveren.GetHourEntriesChangedSince(fromUtc));
                dalverenHoursList.AddRange(Dalveren.GetReimbursedHourEntriesChangedSince(fromUtc));

            }

            return dalverenHoursList;
        }

        /// <summary>
        /// An existing hour is matched by GUID and returned unchanged; only an hour missing from
        /// BelnoRa is added.
        /// </summary>
        private Entities.Workhour TransferApprovedWorkhourToBelnoRa(Dalveren3Api.HourEntry dalverenHour)
        {
            // Does the hour exist in Business?
            var vismaHour = Visma.GetWorkhourByGuid(dalverenHour.GUID);

            if (vismaHour == null) // hour does not exist yet
            {
                vismaHour = AddNewWorkhourToBelnoRa(dalverenHour);
            }

            return vismaHour;
        }

        private Entities.Workhour AddNewWorkhourToBelnoRa(Dalveren3Api.HourEntry dalverenHour)
        {
            // Unapproved entries return null without writing anything.
            if (dalverenHour.IsApproved != true)
                return null; // Not approved yet -> ignore

            // OrderNo stays 0 unless the entry's invoice has a matching order in BelnoRa. Only
            // then is the invoice fetched, so credit-note signs are applied only to hours tied to
            // an order that has been transferred.
            var vismaHour = new Workhour { OrderNo = 0 };
            Dalveren3Api.Invoice invoice = null;

            if (dalverenHour.InvoiceGUID != null)
            {
                var vismaOrder = GetVismaOrderForHour(dalverenHour.InvoiceGUID, true);
                if (vismaOrder != null)
                {
                    invoice = GetDalverenInvoiceForHour(dalverenHour.InvoiceGUID, true);
                    vismaHour.OrderNo = vismaOrder.No;
                }
            }

            MapDalverenHourToVismaHour(dalverenHour, vismaHour, invoice);

            // The new hour is logged before the insert, so its log text uses field values rather
            // than a primary key.
            LogAddingItem("work hour", BuildLogTextForWorkhour(vismaHour), TransferParty.BelnoRa,
                EventID.BusinessAdd_Workhour);

            //Save new Workhour into Visma Business
            return Visma.AddWorkhour(vismaHour);
        }

        private Entities.Workhour UpdateWorkhourInBelnoRa(Dalveren3Api.HourEntry dalverenHour, Entities.Workhour vismaHour, Dalveren3Api.Invoice invoice)
        {
            // Maps onto the existing record, then delegates to the overload below, which logs and
            // writes the update.
            MapDalverenHourToVismaHour(dalverenHour, vismaHour, invoice);
            return UpdateWorkhourInBelnoRa(vismaHour);
        }
        private Entities.Workhour UpdateWorkhourInBelnoRa(Workhour vismaHour)
        {
            LogUpdatingItem("work hour", BuildLogTextForWorkhour(vismaHour), TransferParty.BelnoRa, EventID.BusinessUpdate_Workhour);
            return Visma.UpdateWorkhour(vismaHour);
        }

        private string BuildLogTextForWorkhour(Entities.Workhour workhour)
        {
            if (workhour.No > 0)
                return "Primary Key number: " + workhour.No; // workhour.No exists only after business record has been created
            // Before the record exists, the text identifies it by its fields, with the quantity
            // rounded to two decimals: 7.456 shows as 7.46.
            return string.Format("Date: {0}, EmpNo: {1}, Qty: {2}, Desc: {3}", workhour.EventDate.ToShortDateString(),
                workhour.EmployeeNo, Math.Round(workhour.Quantity, 2), workhour.Description);
        }

        /// <summary>
        /// Copies an hour entry onto a BelnoRa work hour. Product, customer, employee, department
        /// and project are translated through the mapping helpers. The department comes from the
        /// hour's user's business unit, not from the case. Money fields are derived last, from the
        /// quantity after any credit-note sign flip.
        /// </summary>
        private void MapDalverenHourToVismaHour(Dalveren3Api.HourEntry source, Entities.Workhour target, Dalveren3Api.Invoice invoice)
        {
            target.Guid = source.GUID;
            target.Description = source.Description;
            target.EventDate = source.EventDate;
            target.ProductNo = MapHourGuidToProductNo(source.GUID,
                Configuration.BelnoRaHourProductNo,
                "BelnoRaHourProductNo", true, true);
            target.CustomerNo = MapAccountGuidToCustomerNo(source.AccountGUID, true);
            target.EmployeeNo = MapUserGuidToEmployeeNo(source.UserGUID, true, true);
            var dalverenHourUser = CachedUserEmployees.GetDalverenObjectByGuid(source.UserGUID, true);
            target.DepartmentNo = MapBusinessUnitGuidToDepartmentNo(dalverenHourUser.BusinessUnitGUID, true);
            target.ProjectNo = MapCaseGuidToProjectNo(source.CaseGUID, true);
            // The project number finally stored comes from TryEnsureProjectInBelnoRaByGuid,
            // falling back to Visma.ProjectNoNull when it returns no project.
            var project = TryEnsureProjectInBelnoRaByGuid(source.CaseGUID, true);
            target.ProjectNo = project != null ? project.No : Visma.ProjectNoNull;

            // When no customer could be mapped from the account, the project's customer is used.
            if (project != null && target.CustomerNo == 0L)
                target.CustomerNo = project.CustomerNo;

            // Only the overtime name is carried over, fetched from Dalveren by GUID.
            if (source.OverTimeGUID != null)
            {
                Dalveren3Api.OverTime overTime = Dalveren.GetOverTimeByGuid(source.OverTimeGUID);
                target.OvertimeName = overTime.Name;
            }

            decimal quantity = source.Quantity;
            target.UnitPrice = source.UnitPriceInBaseCurrency;           

            #region Mapping for Dalveren invoice fields

            // For an hour tied to a credit note, quantity and invoiced quantity are negated.
            // Example: quantity 2, invoice quantity 1.5 and unit price 100 give Quantity -2,
            // TotalPrice -200, InvoicedQuantity -1.5 and TotalInvoicedPrice -150. A missing
            // invoice quantity counts as 0. Without an invoice the invoice fields are not touched.
            if (invoice != null)
            {
                if (invoice.IsCreditNote)
                    quantity = -quantity;

                target.InvoiceDescription = source.InvoiceDescription;
                target.InvoicedQuantity = (source.InvoiceQuantity ?? 0) * (invoice.IsCreditNote ? (decimal)-1 : 1);
                target.TotalInvoicedPrice = target.UnitPrice * target.InvoicedQuantity;
            }

            #endregion

            target.Quantity = quantity;
            target.TotalPrice = target.UnitPrice * quantity;
            // Cost totals use the same signed quantity, so a credit-note hour with unit cost 40
            // and quantity 2 gets TotalCost -80.
            target.UnitCost = source.UnitCost;
            target.TotalCost = source.UnitCost * quantity;
        }

        #endregion
        /// <summary>
        /// Transfers new or updated products between BelnoRa and Dalveren
        /// </summary>
        /// <param name="fromUtc">New or updated products since</param>
        private void TransferProducts(DateTime fromUtc)
        {
            // Runs the three passes in sequence with the same fromUtc; products go to BelnoRa
            // first, then to Dalveren, then travel expenses to BelnoRa.
            TransferProductsToBelnoRa(fromUtc);
            TransferProductsToDalveren3(fromUtc);
            TransferTravelExpensesToBelnoRa(fromUtc);
        }

        private void TransferProductsToDalveren3(DateTime fromUtc)
        {
            // Each BelnoRa product changed since fromUtc is pushed on its own. A failure goes to
            // HandleException with the product number and name, and the loop continues.
            var products = Visma.GetProductsChangedSince(fromUtc);
            foreach (var product in products)
            {
                try
                {
                    TransferProductToDalveren3(product);
                }
                catch (Exception ex)
                {
                    HandleException(ex, string.Format("Could not transfer product (No:'{0}' Name:'{1}') to Dalveren", product.No, product.Name));
                }
            }
        }

        /// <summary>
        /// Transfers product defined in Visma Business to Dalveren, the place it is (product, travel expense or work type) 
        /// depends on product's data, product configurations etc. 
        /// </summary>
        /// <param name="vismaProduct">Product</param>
        private void TransferProductToDalveren3(Product vismaProduct)
        {
            // 1. check within Products (or services)
            var dalverenProduct = TryGetProductFromDalveren(vismaProduct);
            // The first match is updated and the search stops, so a product that matches several
            // kinds is updated only as the first kind found.
            if (dalverenProduct != null) 
            {
                UpdateProductInDalveren3(vismaProduct, dalverenProduct);
                return;
            }

            // 2. check within Travel Expenses
            var dalverenTravelExpense = TryGetTravelExpenseFromDalveren(vismaProduct);
            if (dalverenTravelExpense != null)
            {
                UpdateTravelExpenseInDalveren3(vismaProduct, dalverenTravelExpense);
                return;
            }

            // 3. check within Work Types
            var dalverenWorkType = TryGetWorkTypeFromDalveren(vismaProduct);
            if (dalverenWorkType != null)
            {
                UpdateWorkTypeInDalveren(vismaProduct, dalverenWorkType);
                return;
            }

            // A product that already carries a GUID but matches nothing in Dalveren is an error
            // rather than a new record.
            if (!string.IsNullOrEmpty(vismaProduct.Guid))
            {
                throw new Dalveren3ToBelnoRaException(string.Format("Product '{0}' has a GUID, but could not find matching product, travel expense or work type from Dalveren.",vismaProduct.No));
            }

            // A new record goes to Dalveren as a work type if this is the default work type
            // product, or as a travel expense if it is the default travel expense product. Any
            // other product is added as an ordinary product.
            if (IsDefaultWorkTypeProduct(vismaProduct, false))
            {
                AddNewWorkTypeToDalveren(vismaProduct);
            }
            else if (IsDefaultTravelExpenseProduct(vismaProduct, false))
            {
                AddNewTravelExpenseToDalveren3(vismaProduct);
            }
            else
            {
                AddNewProductToDalveren3(vismaProduct);
            }
        }

        /// <summary>
        /// Tries the GUID first and the product number as a code second. An exception whose message
        /// starts with "Expected GUID for Product" (GUID lookup) or "Product not found" (code
        /// lookup) counts as no match. Any other exception reaches the caller.
        /// </summary>
        private Dalveren3Api.Product TryGetProductFromDalveren(Product vismaProduct)
        {
            // Get product from Dalveren
            Dalveren3Api.Product dalverenProduct;
            try
            {
                dalverenProduct = Dalveren.GetProductByGuid(vismaProduct.Guid);
            }
            catch (Exception ex)
            {
                if (ex.Message.StartsWith("Expected GUID for Product"))
                    dalverenProduct = null;
                else
                    throw;
            }

            // The code lookup also runs when the GUID lookup returned null without throwing.
            if (dalverenProduct == null)
            {
                try
                {
                    dalverenProduct = Dalveren.GetProductByCode(vismaProduct.No);
                }
                catch (Exception ex)
                {
                    if (ex.Message.StartsWith("Product not found"))
                        dalverenProduct = null;
                    else
                        throw;
                }
            }

            return dalverenProduct;
        }

        /// <summary>
        /// Same two-step search as TryGetProductFromDalveren, run against travel expenses, with the
        /// same message prefixes treated as no match.
        /// </summary>
        private Dalveren3Api.TravelExpense TryGetTravelExpenseFromDalveren(Product vismaProduct)
        {
            Dalveren3Api.TravelExpense dalverenTravelExpense;
            try
            {
                dalverenTravelExpense = Dalveren.GetTravelExpenseByGuid(vismaProduct.Guid);
            }
            catch (Exception ex)
            {
                if (ex.Message.StartsWith("Expected GUID for Product"))
                    dalverenTravelExpense = null;
                else
                    throw;
            }

            if (dalverenTravelExpense == null)
            {
                try
                {
                    dalverenTravelExpense = Dalveren.GetTravelExpenseByCode(vismaProduct.No);
                }
                catch (Exception ex)
                {
                    if (ex.Message.StartsWith("Product not found"))
                        dalverenTravelExpense = null;
                    else
                        throw;
                }
            }

            return dalverenTravelExpense;
        }

        #endregion
	}
}
