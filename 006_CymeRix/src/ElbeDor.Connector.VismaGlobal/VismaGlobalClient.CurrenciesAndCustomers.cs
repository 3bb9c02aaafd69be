/*
 * Maps currency and customer rows of a GlobalComponent, reached through this.Server, to and from
 * the connector's Currency and Customer entities, addressing every column by a numeric field id.
 * Each public method opens a new component (currency methods pass 133, customer methods pass 134),
 * calls EstablishData then BindData, and hands it to a private GetCurrency or GetCustomer. Those
 * set a filter string and position the first matching row. Read helpers then copy that row into an
 * entity, while UpdateVismaCustomer copies an entity into the row before SaveRecord or AddNew.
 * Lookups try the numeric key first and fall back to a code or GUID, and each component is
 * disposed when its using block ends.
 */
using RG_SRVLib.Interop;
using System;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Copies the component's current row into the entity field by field, overwriting every
        /// listed property including CurrencyNo and CurrencyCode. After a read, the entity's keys
        /// therefore reflect the fetched row rather than what the caller set. It does no fetch of
        /// its own; its callers here call it only after FetchFirst has returned true.
        /// </summary>
        private void ReadCurrency(GlobalComponent globalComponent, Entities.Currency entity)
        {
            entity.CurrencyNo = globalComponent.GetInt(1421);
            entity.CurrencyCode = globalComponent.GetStr(1422);
            entity.Description = globalComponent.GetStr(1423);
            entity.Unit = globalComponent.GetInt(1424);
            entity.BankAccount = globalComponent.GetStr(1430);
            entity.CurrencyType = globalComponent.GetInt(1425);
            entity.GLAccount = globalComponent.GetInt(1431);
            entity.ExchangeLossesAccount = globalComponent.GetInt(1433);
            entity.ExchangeProfitAccount = globalComponent.GetInt(1432);
            entity.NumberOfDigitsAfterDecimal = globalComponent.GetInt(3911);
            entity.RoundingCode = globalComponent.GetInt(3910);
            // No method here writes currency rows, so these timestamps and the CreatedBy and
            // LastUpdatedBy ids are only ever read.
            entity.LastUpdate = globalComponent.GetTimeStamp(4092);
            entity.UtilityBits = globalComponent.GetStr(4201);
            entity.LastUpdatedBy = globalComponent.GetInt(4781);
            entity.Created = globalComponent.GetTimeStamp(4780);
            entity.CreatedBy = globalComponent.GetInt(4779);
        }

        /// <summary>
        /// Looks up a currency by CurrencyNo first and, if that is unset or matches nothing, by
        /// CurrencyCode, returning true on the first hit. With forEdit false the hit is copied into
        /// the passed entity; with forEdit true the entity is left as given. FetchFirst is always
        /// called with false here, whereas GetCustomer passes forEdit through. If both keys are
        /// absent or neither matches, the result is false and the entity keeps only the keys it was
        /// given.
        /// </summary>
        private bool GetCurrency(GlobalComponent globalComponent, Entities.Currency currency, bool forEdit)
        {
            if (currency == null)
            {
                throw new ArgumentNullException("Currency");
            }

            string filterRequeryString;

            // Example: CurrencyNo 5 yields a filter of the form " <object name> = 5", where the
            // name comes from GetTableObjectName(1421).
            if (currency.CurrencyNo.HasValue)
            {
                filterRequeryString = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(1421), currency.CurrencyNo);
                globalComponent.SetFilterRequeryStr(filterRequeryString);

                // A miss does not return here; control drops to the code lookup below, so an
                // entity with a stale number but a valid code still finds the code's row.
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCurrency(globalComponent, currency);
                    }
                    return true;
                }
            }

            // Null and empty codes both skip this branch, which leaves false as the result when
            // the number lookup also failed.
            if (!string.IsNullOrEmpty(currency.CurrencyCode))
            {
                // Single quotes in the code are doubled before it is wrapped in quotes, so a code
                // of A'B appears in the filter as 'A''B'.
                filterRequeryString = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(1422), currency.CurrencyCode.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterRequeryString);

                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                    {
                        ReadCurrency(globalComponent, currency);
                    }
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns a freshly filled Currency for the given number, or null when no row matches.
        /// Only the number is set before the lookup, so the code fallback in GetCurrency never runs
        /// here.
        /// </summary>
        public Entities.Currency GetCurrencyByCurrencyNo(int currencyNo)
        {
            var currency = new Entities.Currency();

            currency.CurrencyNo = currencyNo;

            // A new component is created and disposed per call; EstablishData and then BindData
            // run before any filter is set, the same sequence every entry point here uses.
            using (var globalComponent = new GlobalComponent(this.Server, 133))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // forEdit is false, so a hit fills this same object in place and it is what gets
                // returned.
                var found = GetCurrency(globalComponent, currency, false);

                if (!found)
                {
                    return null;
                }

                return currency;

            }
        }

        /// <summary>
        /// Mirrors GetCurrencyByCurrencyNo, keyed by code. A null or empty code skips both lookups
        /// in GetCurrency, so null is returned after the component is opened but without any fetch.
        /// </summary>
        public Entities.Currency GetCurrencyByCode(string code)
        {
            var currency = new Entities.Currency();

            currency.CurrencyCode = code;

            using (var globalComponent = new GlobalComponent(this.Server, 133))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Only CurrencyCode is set, so the number branch in GetCurrency is skipped and the
                // code branch alone decides the result.
                var found = GetCurrency(globalComponent, currency, false);

                if (!found)
                {
                    return null;
                }

                return currency;

            }
        }

        /// <summary>
        /// Copies every listed column of the current customer row into the entity, including
        /// CustomerNo and DalverenGUID, so the entity's keys end up reflecting the row. GetCustomer
        /// also calls it on a freshly initialised row after a failed plain lookup; in that case the
        /// entity receives the initial values instead of stored data.
        /// </summary>
        private void ReadCustomer(GlobalComponent globalComponent, Entities.Customer entity)
        {
            entity.CustomerNo = globalComponent.GetInt(1434);
            entity.Name = globalComponent.GetStr(1449);
            entity.NameContactNoInvoice = globalComponent.GetStr(2779);
            entity.Address1 = globalComponent.GetStr(1451);
            entity.PostOffice = globalComponent.GetStr(1454);
            entity.Telephone = globalComponent.GetStr(1478);
            entity.Telefax = globalComponent.GetStr(1479);
            entity.EmailAddress = globalComponent.GetStr(1472);
            entity.Balance = globalComponent.GetDouble(1468);
            entity.WareHouseNo = globalComponent.GetInt(1439);
            entity.FormProfileCustNo = globalComponent.GetInt(1438);
            entity.FixedAddnDedNo = globalComponent.GetInt(1437);
            entity.TermsOfDeliveryNo = globalComponent.GetInt(1436);
            entity.DeliveryMethodsNo = globalComponent.GetInt(1435);
            entity.PostCode = globalComponent.GetStr(1452);
            entity.SortName = globalComponent.GetStr(1450);
            entity.BuContactNo = globalComponent.GetInt(1448);
            entity.BusinessNo = globalComponent.GetInt(1447);
            entity.ChainNo = globalComponent.GetInt(1445);
            entity.CustomerProfileNo = globalComponent.GetInt(1444);
            entity.EmployeeNo = globalComponent.GetInt(1443);
            entity.TermsOfPayCustNo = globalComponent.GetInt(1442);
            entity.CustomerGrpNo = globalComponent.GetInt(1440);
            entity.DistrictNo = globalComponent.GetInt(1465);
            entity.PriceCode = globalComponent.GetInt(1464);
            entity.CurrencyNo = globalComponent.GetInt(1462);
            entity.CreditLimit = globalComponent.GetDouble(1461);
            entity.GLAccountRec = globalComponent.GetInt(1460);
            entity.ContactNoInvoice = globalComponent.GetInt(1459);
            entity.CountryNo = globalComponent.GetInt(1480);
            entity.FactCustomerNo = globalComponent.GetStr(1477);
            entity.CompanyNo = globalComponent.GetStr(1475);
            entity.PostAccount = globalComponent.GetStr(1474);
            entity.BankAccount = globalComponent.GetStr(1473);
            entity.LastMovementDate = globalComponent.GetTimeStamp(2061);
            // Yes/no style flags come back through GetInt and are narrowed to short. The cast
            // keeps only the low 16 bits, so an int outside the short range would wrap.
            entity.GrossInvoicingYesNo = (short)globalComponent.GetInt(2059);
            entity.DiscountGrpCustNo = globalComponent.GetInt(2058);
            entity.LockedYesNo = (short)globalComponent.GetInt(2057);
            entity.OurSupplNo = globalComponent.GetInt(2054);
            entity.RegistrationDate = globalComponent.GetTimeStamp(2053);
            entity.CustomerTypeNo = globalComponent.GetInt(2050);
            entity.InActiveYesNo = (short)globalComponent.GetInt(2531);
            entity.ContactNoDelivery = globalComponent.GetInt(2554);
            entity.AccessLevel = globalComponent.GetInt(2662);
            entity.Password = globalComponent.GetStr(2661);
            entity.ChainLeaderYesNo = (short)globalComponent.GetInt(2660);
            entity.TypeOfChain = globalComponent.GetInt(2696);
            entity.ProductNo = globalComponent.GetInt(2796);
            entity.ProjectNo = globalComponent.GetInt(2795);
            entity.DepNo = globalComponent.GetInt(2794);
            entity.SupplierNo = globalComponent.GetInt(2894);
            entity.DeliveryAddressNo = globalComponent.GetInt(2893);
            entity.RoundingCode = globalComponent.GetInt(2892);
            entity.WWWAddress = globalComponent.GetStr(3509);
            entity.DebtCollectionGrpNo = globalComponent.GetInt(3584);
            entity.Address3 = globalComponent.GetStr(4033);
            entity.Address2 = globalComponent.GetStr(4032);
            entity.LastUpdate = globalComponent.GetTimeStamp(4093);
            entity.PriceListNo = globalComponent.GetInt(4154);
            entity.UtilityBits = globalComponent.GetStr(4202);
            entity.ExtraCostUnitIVNo = globalComponent.GetInt(4392);
            entity.ExtraCostUnitIIINo = globalComponent.GetInt(4391);
            entity.ExtraCostUnitIINo = globalComponent.GetInt(4390);
            entity.ExtraCostUnitINo = globalComponent.GetInt(4389);
            entity.Created = globalComponent.GetTimeStamp(4783);
            entity.CreatedBy = globalComponent.GetInt(4782);
            entity.LastUpdatedBy = globalComponent.GetInt(4784);
            entity.EANLocationNo = globalComponent.GetStr(5368);
            entity.CustomerBonusProfileNo = globalComponent.GetInt(5367);
            entity.LocalGovernmentNo = globalComponent.GetInt(5364);
            entity.ChartererCompanyNo = globalComponent.GetInt(5363);
            entity.AgentNo = globalComponent.GetInt(5405);
            entity.CommissionProfileNo = globalComponent.GetInt(5404);
            entity.LastSubscriptionInvoiceDate = globalComponent.GetTimeStamp(5403);
            entity.SubscriptionProfileNo = globalComponent.GetInt(5402);
            entity.NoOfSubscription = globalComponent.GetDouble(5401);
            entity.RemittanceProfileNo = globalComponent.GetInt(5400);
            entity.AutogiroAgreementID = globalComponent.GetStr(5394);
            entity.AgentYesNo = (short)globalComponent.GetInt(5479);
            entity.EbusinessType = globalComponent.GetInt(5538);
            entity.ShipmentTypeNo = globalComponent.GetInt(5601);
            entity.InvoiceName2 = globalComponent.GetStr(5621);
            entity.InvoiceName1 = globalComponent.GetStr(5620);
            entity.ExtraName1 = globalComponent.GetStr(5619);
            entity.RemainderOrderYesNo = (short)globalComponent.GetInt(5743);
            // Unlike most YesNo fields, this one and ChainPriceTypeHasPriorityYesNo and
            // EdiTestYesNo below are assigned straight from GetInt without a short cast.
            entity.AcceptReplacementArticleYesNo = globalComponent.GetInt(5763);
            entity.NotBreakageYesNo = (short)globalComponent.GetInt(5809);
            entity.PrintProfileNo = globalComponent.GetInt(5960);
            entity.AverageCreditPeriod = globalComponent.GetInt(5983);
            entity.PaymentPattern = globalComponent.GetInt(5984);
            entity.UpperAmountAltPriceList = globalComponent.GetDouble(6021);
            entity.AltPriceListYesNo = (short)globalComponent.GetInt(6020);
            entity.AltPriceListNo = globalComponent.GetInt(6016);
            entity.MergeToCustomerNo = globalComponent.GetInt(6167);
            entity.ContactNoListOfContents = globalComponent.GetInt(6182);
            entity.ContactNoReminder = globalComponent.GetInt(6183);
            entity.InvoiceAdressNo = globalComponent.GetInt(6214);
            entity.AgreementGiroType = globalComponent.GetInt(6305);
            entity.EdiProfileNo = globalComponent.GetInt(6370);
            entity.EinvoiceStatus = globalComponent.GetInt(6449);
            entity.EinvoiceRef = globalComponent.GetStr(6450);
            entity.AgreementOrderCusGrpNo = globalComponent.GetInt(6534);
            entity.SpecialEDIid = globalComponent.GetStr(6947);
            entity.EDISellerRefNo = globalComponent.GetStr(6948);
            entity.EDIBuyerRefNo = globalComponent.GetStr(6949);
            // The field ids jump to eight digits here, but they are passed to GetStr and GetInt
            // the same way as the shorter ids.
            entity.VATRegNo = globalComponent.GetStr(10010065);
            entity.ChainPriceTypeHasPriorityYesNo = globalComponent.GetInt(7587);
            entity.ZpiderImportProfileNo = globalComponent.GetInt(7604);
            entity.EdiTestYesNo = globalComponent.GetInt(7845);
            entity.EDITestMode = (short)globalComponent.GetInt(10011383);
            entity.WebshopRefNo = globalComponent.GetStr(10011569);
            entity.GLAccountRecAlfa = globalComponent.GetStr(10011225);
            entity.CreditControlLastAction = globalComponent.GetStr(8340);
            entity.CreditControlLastActionTime = globalComponent.GetTimeStamp(8341);
            entity.CreditControlLastActionOnName = globalComponent.GetStr(8342);
            entity.ElectronicInvoiceActive = (short)globalComponent.GetInt(8564);
            entity.ElectronicInvoiceOperator = globalComponent.GetStr(8565);
            entity.ElectronicInvoiceAddress = globalComponent.GetStr(8566);
            entity.ElectronicInvoiceByMailYesNo = (short)globalComponent.GetInt(8567);
            entity.CustProfilesOverrideChainProfiles = (short)globalComponent.GetInt(8574);
            entity.IBAN = globalComponent.GetStr(8974);
            entity.SwiftCodeNo = globalComponent.GetInt(8976);
            entity.ContactsUpdatedInBizWeb = globalComponent.GetInt(9061);
            entity.DateUpdatedContactData = globalComponent.GetTimeStamp(9062);
            entity.DateUpdatedFinancialData = globalComponent.GetTimeStamp(9063);
            entity.FinancialDataUpdatedInBizWeb = globalComponent.GetInt(9064);
            entity.MaindataUpdatedInBizWeb = globalComponent.GetInt(9065);
            entity.LastUpdatedInBizWeb = globalComponent.GetTimeStamp(9066);
            entity.LastupdatedFromBizWeb = globalComponent.GetTimeStamp(9067);
            entity.DateLastFinancialStatement = globalComponent.GetTimeStamp(9070);
            entity.AnnualSales = globalComponent.GetDouble(9071);
            entity.Result = globalComponent.GetDouble(9072);
            entity.NoOfEmployees = globalComponent.GetInt(9073);
            entity.CreditBlockAllowOfferAndNewOrders = (short)globalComponent.GetInt(9137);
            // DalverenGUID is also the second lookup key in GetCustomer, so the value read here is
            // what later filter strings are matched against.
            entity.DalverenGUID = globalComponent.GetStr(9312);

        }
        /// <summary>
        /// Writes entity properties into the component's current row, mirroring ReadCustomer except
        /// that CustomerNo (1434), GLAccountRec (1460), LastUpdate, UtilityBits, Created, CreatedBy
        /// and LastUpdatedBy are not written. It does not persist anything itself; callers follow
        /// it either with SaveRecord or with IncrementPrimaryKey and AddNew.
        /// </summary>
        private void UpdateVismaCustomer(GlobalComponent globalComponent, Entities.Customer entity, bool updateAll)
        {
            // Strings are passed as they are, so a null property reaches UpdateStr unchanged;
            // nothing here turns null into an empty string.
            globalComponent.UpdateStr(1449, entity.Name);
            globalComponent.UpdateStr(2779, entity.NameContactNoInvoice);
            globalComponent.UpdateStr(1451, entity.Address1);
            globalComponent.UpdateStr(1454, entity.PostOffice);
            globalComponent.UpdateStr(1478, entity.Telephone);
            globalComponent.UpdateStr(1479, entity.Telefax);
            globalComponent.UpdateStr(1472, entity.EmailAddress);
            // Nullable numbers are flattened with GetValueOrDefault, so an unset Balance is
            // written as 0 rather than being skipped. The same holds for every numeric field
            // below, so an update overwrites stored values with 0 wherever the entity has none.
            globalComponent.UpdateDouble(1468, entity.Balance.GetValueOrDefault());
            globalComponent.UpdateInt(1439, entity.WareHouseNo.GetValueOrDefault());
            globalComponent.UpdateInt(1438, entity.FormProfileCustNo.GetValueOrDefault());
            globalComponent.UpdateInt(1437, entity.FixedAddnDedNo.GetValueOrDefault());
            globalComponent.UpdateInt(1436, entity.TermsOfDeliveryNo.GetValueOrDefault());
            globalComponent.UpdateInt(1435, entity.DeliveryMethodsNo.GetValueOrDefault());
            globalComponent.UpdateStr(1452, entity.PostCode);
            globalComponent.UpdateStr(1450, entity.SortName);
            globalComponent.UpdateInt(1448, entity.BuContactNo.GetValueOrDefault());
            globalComponent.UpdateInt(1447, entity.BusinessNo.GetValueOrDefault());
            globalComponent.UpdateInt(1445, entity.ChainNo.GetValueOrDefault());
            globalComponent.UpdateInt(1444, entity.CustomerProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(1443, entity.EmployeeNo.GetValueOrDefault());
            globalComponent.UpdateInt(1442, entity.TermsOfPayCustNo.GetValueOrDefault());
            globalComponent.UpdateInt(1440, entity.CustomerGrpNo.GetValueOrDefault());
            globalComponent.UpdateInt(1465, entity.DistrictNo.GetValueOrDefault());
            globalComponent.UpdateInt(1464, entity.PriceCode.GetValueOrDefault());
            globalComponent.UpdateInt(1462, entity.CurrencyNo.GetValueOrDefault());
            globalComponent.UpdateDouble(1461, entity.CreditLimit.GetValueOrDefault());
            globalComponent.UpdateInt(1459, entity.ContactNoInvoice.GetValueOrDefault());
            globalComponent.UpdateInt(1480, entity.CountryNo.GetValueOrDefault());
            globalComponent.UpdateStr(1477, entity.FactCustomerNo);
            globalComponent.UpdateStr(1475, entity.CompanyNo);
            globalComponent.UpdateStr(1474, entity.PostAccount);
            globalComponent.UpdateStr(1473, entity.BankAccount);
            // Dates go through SetTimeStamp rather than an Update call. An unset date is written
            // as its type's default value, not left as it was.
            globalComponent.SetTimeStamp(2061, entity.LastMovementDate.GetValueOrDefault());
            // Short flags that ReadCustomer narrowed are widened back to int implicitly when
            // passed to UpdateInt.
            globalComponent.UpdateInt(2059, entity.GrossInvoicingYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2058, entity.DiscountGrpCustNo.GetValueOrDefault());
            globalComponent.UpdateInt(2057, entity.LockedYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2054, entity.OurSupplNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(2053, entity.RegistrationDate.GetValueOrDefault());
            globalComponent.UpdateInt(2050, entity.CustomerTypeNo.GetValueOrDefault());
            globalComponent.UpdateInt(2531, entity.InActiveYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2554, entity.ContactNoDelivery.GetValueOrDefault());
            globalComponent.UpdateInt(2662, entity.AccessLevel.GetValueOrDefault());
            globalComponent.UpdateStr(2661, entity.Password);
            globalComponent.UpdateInt(2660, entity.ChainLeaderYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(2696, entity.TypeOfChain.GetValueOrDefault());
            globalComponent.UpdateInt(2796, entity.ProductNo.GetValueOrDefault());
            globalComponent.UpdateInt(2795, entity.ProjectNo.GetValueOrDefault());
            globalComponent.UpdateInt(2794, entity.DepNo.GetValueOrDefault());
            globalComponent.UpdateInt(2894, entity.SupplierNo.GetValueOrDefault());
            globalComponent.UpdateInt(2893, entity.DeliveryAddressNo.GetValueOrDefault());
            globalComponent.UpdateInt(2892, entity.RoundingCode.GetValueOrDefault());
            globalComponent.UpdateStr(3509, entity.WWWAddress);
            globalComponent.UpdateInt(3584, entity.DebtCollectionGrpNo.GetValueOrDefault());
            globalComponent.UpdateStr(4033, entity.Address3);
            globalComponent.UpdateStr(4032, entity.Address2);
            globalComponent.UpdateInt(4154, entity.PriceListNo.GetValueOrDefault());
            globalComponent.UpdateInt(4392, entity.ExtraCostUnitIVNo.GetValueOrDefault());
            globalComponent.UpdateInt(4391, entity.ExtraCostUnitIIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4390, entity.ExtraCostUnitIINo.GetValueOrDefault());
            globalComponent.UpdateInt(4389, entity.ExtraCostUnitINo.GetValueOrDefault());
            globalComponent.UpdateStr(5368, entity.EANLocationNo);
            globalComponent.UpdateInt(5367, entity.CustomerBonusProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(5364, entity.LocalGovernmentNo.GetValueOrDefault());
            globalComponent.UpdateInt(5363, entity.ChartererCompanyNo.GetValueOrDefault());
            globalComponent.UpdateInt(5405, entity.AgentNo.GetValueOrDefault());
            globalComponent.UpdateInt(5404, entity.CommissionProfileNo.GetValueOrDefault());
            globalComponent.SetTimeStamp(5403, entity.LastSubscriptionInvoiceDate.GetValueOrDefault());
            globalComponent.UpdateInt(5402, entity.SubscriptionProfileNo.GetValueOrDefault());
            globalComponent.UpdateDouble(5401, entity.NoOfSubscription.GetValueOrDefault());
            globalComponent.UpdateInt(5400, entity.RemittanceProfileNo.GetValueOrDefault());
            globalComponent.UpdateStr(5394, entity.AutogiroAgreementID);
            globalComponent.UpdateInt(5479, entity.AgentYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(5538, entity.EbusinessType.GetValueOrDefault());
            globalComponent.UpdateInt(5601, entity.ShipmentTypeNo.GetValueOrDefault());
            globalComponent.UpdateStr(5621, entity.InvoiceName2);
            globalComponent.UpdateStr(5620, entity.InvoiceName1);
            globalComponent.UpdateStr(5619, entity.ExtraName1);
            globalComponent.UpdateInt(5743, entity.RemainderOrderYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(5763, entity.AcceptReplacementArticleYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(5809, entity.NotBreakageYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(5960, entity.PrintProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(5983, entity.AverageCreditPeriod.GetValueOrDefault());
            globalComponent.UpdateInt(5984, entity.PaymentPattern.GetValueOrDefault());
            globalComponent.UpdateDouble(6021, entity.UpperAmountAltPriceList.GetValueOrDefault());
            globalComponent.UpdateInt(6020, entity.AltPriceListYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(6016, entity.AltPriceListNo.GetValueOrDefault());
            globalComponent.UpdateInt(6167, entity.MergeToCustomerNo.GetValueOrDefault());
            globalComponent.UpdateInt(6182, entity.ContactNoListOfContents.GetValueOrDefault());
            globalComponent.UpdateInt(6183, entity.ContactNoReminder.GetValueOrDefault());
            globalComponent.UpdateInt(6214, entity.InvoiceAdressNo.GetValueOrDefault());
            globalComponent.UpdateInt(6305, entity.AgreementGiroType.GetValueOrDefault());
            globalComponent.UpdateInt(6370, entity.EdiProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(6449, entity.EinvoiceStatus.GetValueOrDefault());
            globalComponent.UpdateStr(6450, entity.EinvoiceRef);
            globalComponent.UpdateInt(6534, entity.AgreementOrderCusGrpNo.GetValueOrDefault());
            globalComponent.UpdateStr(6947, entity.SpecialEDIid);
            globalComponent.UpdateStr(6948, entity.EDISellerRefNo);
            globalComponent.UpdateStr(6949, entity.EDIBuyerRefNo);
            // Eight-digit ids are written the same way as they are read in ReadCustomer, keeping
            // the two mappings aligned.
            globalComponent.UpdateStr(10010065, entity.VATRegNo);
            globalComponent.UpdateInt(7587, entity.ChainPriceTypeHasPriorityYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(7604, entity.ZpiderImportProfileNo.GetValueOrDefault());
            globalComponent.UpdateInt(7845, entity.EdiTestYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(10011383, entity.EDITestMode.GetValueOrDefault());
            globalComponent.UpdateStr(10011569, entity.WebshopRefNo);
            globalComponent.UpdateStr(10011225, entity.GLAccountRecAlfa);
            globalComponent.UpdateStr(8340, entity.CreditControlLastAction);
            globalComponent.SetTimeStamp(8341, entity.CreditControlLastActionTime.GetValueOrDefault());
            globalComponent.UpdateStr(8342, entity.CreditControlLastActionOnName);
            globalComponent.UpdateInt(8564, entity.ElectronicInvoiceActive.GetValueOrDefault());
            globalComponent.UpdateStr(8565, entity.ElectronicInvoiceOperator);
            globalComponent.UpdateStr(8566, entity.ElectronicInvoiceAddress);
            globalComponent.UpdateInt(8567, entity.ElectronicInvoiceByMailYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(8574, entity.CustProfilesOverrideChainProfiles.GetValueOrDefault());
            globalComponent.UpdateStr(8974, entity.IBAN);
            globalComponent.UpdateInt(8976, entity.SwiftCodeNo.GetValueOrDefault());
            globalComponent.UpdateInt(9061, entity.ContactsUpdatedInBizWeb.GetValueOrDefault());
            globalComponent.SetTimeStamp(9062, entity.DateUpdatedContactData.GetValueOrDefault());
            globalComponent.SetTimeStamp(9063, entity.DateUpdatedFinancialData.GetValueOrDefault());
            globalComponent.UpdateInt(9064, entity.FinancialDataUpdatedInBizWeb.GetValueOrDefault());
            globalComponent.UpdateInt(9065, entity.MaindataUpdatedInBizWeb.GetValueOrDefault());
            globalComponent.SetTimeStamp(9066, entity.LastUpdatedInBizWeb.GetValueOrDefault());
            globalComponent.SetTimeStamp(9067, entity.LastupdatedFromBizWeb.GetValueOrDefault());
            globalComponent.SetTimeStamp(9070, entity.DateLastFinancialStatement.GetValueOrDefault());
            globalComponent.UpdateDouble(9071, entity.AnnualSales.GetValueOrDefault());
            globalComponent.UpdateDouble(9072, entity.Result.GetValueOrDefault());
            globalComponent.UpdateInt(9073, entity.NoOfEmployees.GetValueOrDefault());
            globalComponent.UpdateInt(9137, entity.CreditBlockAllowOfferAndNewOrders.GetValueOrDefault());
            globalComponent.UpdateStr(9312, entity.DalverenGUID);
        }

        /// <summary>
        /// Finds a customer by CustomerNo, then by DalverenGUID, and returns true on the first
        /// match. forEdit is passed to FetchFirst, and when it is true the entity is not
        /// overwritten, so the caller can write its own values to the positioned row. When nothing
        /// matches and forEdit is false, the component is reset and its initial values are read
        /// into the entity. The caller then receives an initialised customer together with false.
        /// </summary>
        private bool GetCustomer(GlobalComponent globalComponent, Entities.Customer customer, bool forEdit)
        {
            if (customer == null)
            {
                throw new ArgumentNullException("Customer");
            }

            string filterRequeryString;

            if (customer.CustomerNo.HasValue)
            {
                // Uses .Value, so the filter holds the bare number, for example " <object name> =
                // 42".
                filterRequeryString = string.Format(" {0} = {1}", globalComponent.GetTableObjectName(1434), customer.CustomerNo.Value);
                globalComponent.SetFilterRequeryStr(filterRequeryString);

                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomer(globalComponent, customer);
                    }

                    return true;
                }
            }

            // Reached when CustomerNo is unset or did not match. A customer whose number is stale
            // but whose GUID is stored is still found here.
            if (!string.IsNullOrEmpty(customer.DalverenGUID))
            {
                // Quotes are doubled as in GetCurrency, so a GUID value of x'y is sent as 'x''y'.
                filterRequeryString = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9312), customer.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filterRequeryString);

                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadCustomer(globalComponent, customer);
                    }

                    return true;
                }
            }

            // Applies only to plain reads. The entity is overwritten with the initial values,
            // including CustomerNo and DalverenGUID as the initialised row holds them. With
            // forEdit true nothing is reset here, and AddCustomer and UpdateCustomer do the
            // InitData step themselves.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();

                ReadCustomer(globalComponent, customer);
            }

            return false;
        }
        /// <summary>
        /// Fills the caller's entity in place and reports whether a stored row matched. On false
        /// the entity has already been overwritten with initial values, so the keys the caller set
        /// are not preserved.
        /// </summary>
        public bool GetCustomer(Entities.Customer customer)
        {
            if (customer == null)
            {
                throw new ArgumentNullException("customer");
            }

            using (var globalComponent = new GlobalComponent(this.Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // Returns directly from inside the using block, so the component is disposed after
                // the lookup and read complete.
                return GetCustomer(globalComponent, customer, false);
            }
        }

        /// <summary>
        /// A null or empty GUID returns null without opening a component. Otherwise the filled
        /// entity is returned, or null on a miss, which discards the initialised entity that
        /// GetCustomer produced.
        /// </summary>
        public Entities.Customer GetCustomerByDalverenGUID(string dalverenGUID)
        {
            if (string.IsNullOrEmpty(dalverenGUID))
            {
                return null;
            }

            var customer = new Entities.Customer();
            customer.DalverenGUID = dalverenGUID;

            using (var globalComponent = new GlobalComponent(this.Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetCustomer(globalComponent, customer, false) ? customer : null;
            }
        }

        /// <summary>
        /// Only CustomerNo is set, so the GUID fallback is skipped and a miss yields null.
        /// </summary>
        public Entities.Customer GetCustomerByCustomerNo(int customerNo)
        {
            var customer = new Entities.Customer();
            customer.CustomerNo = customerNo;

            using (var globalComponent = new GlobalComponent(this.Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetCustomer(globalComponent, customer, false) ? customer : null;
            }
        }
        /// <summary>
        /// Adds the customer unless one already matches by number or GUID. On a match, only
        /// DalverenGUID is written back, and only when it differs; then the stored row is read into
        /// the entity, replacing its other values. With no match, a new row is initialised,
        /// defaults are activated, fields are written, a key is incremented and the row is added.
        /// The entity is then refreshed from that row.
        /// </summary>
        public void AddCustomer(Entities.Customer customer)
        {
            if (customer == null)
            {
                throw new ArgumentNullException("Customer");
            }

            using (var globalComponent = new GlobalComponent(this.Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                // forEdit true leaves the entity untouched on a match, so the caller's GUID is
                // still available for the comparison below.
                if (GetCustomer(globalComponent, customer, true))
                {
                    // The values can differ when the match came via CustomerNo. The comparison is
                    // ordinal, and null and empty string count as different.
                    if (globalComponent.GetStr(9312) != customer.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9312, customer.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                    // Reading after the possible save leaves the entity holding the stored row's
                    // values, so anything the caller set besides the GUID is replaced.
                    ReadCustomer(globalComponent, customer);
                }
                else
                {
                    // GetCustomer with forEdit true skips its own reset, so the row is initialised
                    // here before any fields are written.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();

                    // SetDefaultValuesActive(1) runs before the entity's fields are written, so
                    // the values UpdateVismaCustomer writes come after it. UpdateCustomer's insert
                    // branch does not make this call.
                    globalComponent.SetDefaultValuesActive(1);
                    
                    UpdateVismaCustomer(globalComponent, customer, true);

                    // Runs after the fields are written and before AddNew. UpdateVismaCustomer
                    // never writes CustomerNo, so the new row's number does not come from the
                    // entity.
                    globalComponent.IncrementPrimaryKey();

                    globalComponent.AddNew();

                    //Read customerNo set
                    ReadCustomer(globalComponent, customer);
                }
            }


        }

        /// <summary>
        /// Upserts a customer. A match by number or GUID has every mapped field overwritten from
        /// the entity and saved. Otherwise a new row is added as in AddCustomer, but without
        /// SetDefaultValuesActive. The update branch does not read the row back, so the entity
        /// keeps its own values, while the insert branch refreshes it from the new row.
        /// </summary>
        public void UpdateCustomer(Entities.Customer customer)
        {
            if (customer == null)
            {
                throw new ArgumentNullException("customer");
            }

            using (var globalComponent = new GlobalComponent(this.Server, 134))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetCustomer(globalComponent, customer, true))
                {
                    // Every mapped field is written, so nullable properties left unset on the
                    // entity overwrite stored values with 0 or the default timestamp.
                    UpdateVismaCustomer(globalComponent, customer, false);

                    // Persists the positioned row that GetCustomer found; the entity is not
                    // refreshed afterwards, so server-side changes such as LastUpdate are not
                    // reflected in it.
                    globalComponent.SaveRecord();
                }
                else
                {
                    // As in AddCustomer, the reset is done here because GetCustomer with forEdit
                    // true does not do it.
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();

                    UpdateVismaCustomer(globalComponent, customer, true);

                    // Same order as in AddCustomer: fields first, then the key increment, then
                    // AddNew.
                    globalComponent.IncrementPrimaryKey();

                    globalComponent.AddNew();

                    //Read customerNo set
                    ReadCustomer(globalComponent, customer);
                }
            }
        }


    }
}
