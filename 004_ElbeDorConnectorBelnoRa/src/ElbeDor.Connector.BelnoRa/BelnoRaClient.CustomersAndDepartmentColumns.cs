/*
 * Reads and writes customers in the Associate table, reads customer transactions, and maps result
 * rows to entities. Each customer query opens a BelnoRaConnection and builds a selection from
 * AddCustomerFilter plus its own condition. It passes that selection, a projection callback and a
 * row-to-entity callback to shared helpers elsewhere in the class. Saves run SetRowData, then a
 * second update when currency or language came back different. Optional columns are projected,
 * written and read only when their column number resolves, so those three steps must stay in step.
 * The department members derive a table and column numbers from configuration on every access.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Visma.BusinessModel;
using Visma.BusinessModel.C;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient
    {
        #region public methods (Dalveren - Visma primary)

        /// <summary>
        /// Returns only Customers (associates which have a customer number) changed since certain date and time.
        /// Associates marked as not to be transferred are left out.
        /// </summary>
        public ICollection<Entities.Customer> GetCustomersChangedSince(DateTime fromUtc)
        {
            // The connection lives only for this call: the using block disposes it on return or
            // when an exception leaves the block.
            using (var visma = new BelnoRaConnection(Configuration))
            {
                // define initial select criteria
                RowsSelection selection = visma.UseTable(T.Associate).SelectRows();
                // Passing false excludes associates flagged as not to be transferred, when that
                // column is configured. The name, number and guid lookups below pass true and
                // return such associates too.
                AddCustomerFilter(selection, false);
                // add filter for getting customers changed
                selection.And();
                // UpTimeDate is compared as an integer date, so fromUtc is first turned into a
                // local date and matched with >=. This narrows only to whole days: any change on
                // the same local day as fromUtc passes. fromUtc itself is also handed to
                // GetChangesSince.
                selection.IntegerColumnValue((long)Associate.UpTimeDate, ComparisonOperator.GreaterThanOrEqual, (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                return GetChangesSince(visma, selection, fromUtc, AddCustomerResultColumns, NewCustomerFrom);
            }
        }

        /// <summary>
        /// Returns only Customers (associates which have a customer number) with the specific name.
        /// </summary>
        public ICollection<Entities.Customer> GetCustomersByName(string name)
        {
            using (var visma = new BelnoRaConnection(Configuration))
            {
                RowsSelection selection = visma.UseTable(T.Associate).SelectRows();
                // True keeps associates flagged not to be transferred, so a direct lookup still
                // finds them.
                AddCustomerFilter(selection, true);
                selection.And();
                // Name is compared for equality, and every customer sharing that name is returned
                // in the collection.
                selection.StringColumnValue((long)Associate.Name, ComparisonOperator.Equal, name);

                return GetCollection(visma, selection, AddCustomerResultColumns, NewCustomerFrom);
            }
        }

        /// <summary>
        /// Returns only Customers (associates which have a customer number) with the specific associate no.
        /// </summary>
        public Entities.Customer GetCustomerByAssociateNo(long no)
        {
            using (var visma = new BelnoRaConnection(Configuration))
            {
                // A single-row selection, unlike the collection queries. The match is mapped by
                // GetEntity with the same projection and mapper as the other customer queries.
                RowSelection selection = visma.UseTable(T.Associate).SelectRow();
                AddCustomerFilter(selection, true);
                selection.And();
                // AssociateNo is the same key that SetPrimaryKeyDataForUpdate uses to address a
                // row for updating.
                selection.IntegerColumnValue((long)Associate.AssociateNo, ComparisonOperator.Equal, (int)no);

                return GetEntity(visma, selection, AddCustomerResultColumns, NewCustomerFrom);
            }
        }

        /// <summary>
        /// Returns only Customers (associates which have a customer number) with the specific customer no.
        /// </summary>
        public Entities.Customer GetCustomerByCustomerNo(long no)
        {
            using (var visma = new BelnoRaConnection(Configuration))
            {
                RowSelection selection = visma.UseTable(T.Associate).SelectRow();
                AddCustomerFilter(selection, true);
                selection.And();
                // AddCustomerFilter has already excluded rows whose CustomerNo is 0, so asking for
                // customer number 0 cannot match anything.
                selection.IntegerColumnValue((long)Associate.CustomerNo, ComparisonOperator.Equal, (int)no);

                return GetEntity(visma, selection, AddCustomerResultColumns, NewCustomerFrom);
            }
        }

        /// <summary>
        /// Returns only Customers (associates which have a customer number) with the specific guid.
        /// </summary>
        public Entities.Customer GetCustomerByGuid(string guid)
        {
            // A null or empty guid returns null without opening a connection, so it never matches
            // associates whose guid column is blank.
            if (string.IsNullOrEmpty(guid)) return null;
            using (var visma = new BelnoRaConnection(Configuration))
            {
                RowSelection selection = visma.UseTable(T.Associate).SelectRow();
                AddCustomerFilter(selection, true);
                selection.And();
                // The guid is compared in the configurable column CustomerGuidColumnNumber rather
                // than in a fixed Associate member.
                selection.StringColumnValue(CustomerGuidColumnNumber, ComparisonOperator.Equal, guid);

                return GetEntity(visma, selection, AddCustomerResultColumns, NewCustomerFrom);
            }
        }

        /// <summary>
        /// Adds new Customer (associate which has a customer number) in Visma.
        /// </summary>
        public Entities.Customer AddCustomer(Entities.Customer customer)
        {
            // A null customer throws before any connection is opened or row is written.
            if (customer == null) throw new ArgumentNullException(nameof(customer));

            Entities.Customer addedCustomer = AddEntity(T.Associate, customer, SetRowData, AddCustomerResultColumns, NewCustomerFrom);
            // If the returned customer's currency or language differs from the requested one (e.g.
            // CurrencyNo 2 asked, 0 returned), the new AssociateNo is copied onto the caller's
            // object. That lets SetPrimaryKeyDataForUpdate address the new row. A second update
            // then writes only those two fields, and its result is what the caller gets. A null
            // result skips this step and is returned as is.
            if (addedCustomer != null && (addedCustomer.CurrencyNo != customer.CurrencyNo ||
                                            addedCustomer.LanguageNo != customer.LanguageNo))
            {
                // The above fields are not available for save method (associate), no data will be saved because of this.
                customer.AssociateNo = addedCustomer.AssociateNo;
                addedCustomer = UpdateEntity(T.Associate, customer, SetPrimaryKeyDataForUpdate, SetRowDataForUpdateCustomer, AddCustomerResultColumns, NewCustomerFrom);
            }

            return addedCustomer;
        }

        /// <summary>
        /// Updates Customer (associate which has a customer number) existed in Visma.
        /// </summary>
        public Entities.Customer UpdateCustomer(Entities.Customer customer)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            Entities.Customer updatedCustomer = UpdateEntity(T.Associate, customer, SetPrimaryKeyDataForUpdate, SetRowData, AddCustomerResultColumns, NewCustomerFrom);
            // This is the same two-step write as in AddCustomer, except that the caller's customer
            // already carries the AssociateNo used as the key, so nothing is copied. If the second
            // update yields null, null is returned.
            if (updatedCustomer != null && (updatedCustomer.CurrencyNo != customer.CurrencyNo ||
                                            updatedCustomer.LanguageNo != customer.LanguageNo))
            {
                // The above fields are not available for save method (associate), no data will be saved because of this.
                updatedCustomer = UpdateEntity(T.Associate, customer, SetPrimaryKeyDataForUpdate, SetRowDataForUpdateCustomer, AddCustomerResultColumns, NewCustomerFrom);
            }

            return updatedCustomer;
        }

        /// <summary>
        /// Returns all customer transactions changed since certain Visma date (daily accuracy).
        /// Note that customer transactions cannot be changed, only inserted.
        /// </summary>
        public ICollection<Entities.CustomerTransaction> GetCustomerTransactionsChangedSince(DateTime fromUtc)
        {
            using (var visma = new BelnoRaConnection(Configuration))
            {
                var selection = visma.UseTable(T.CustomerTransaction).SelectRows();
                // Only transactions with a non-empty CompanyPayReference are selected;
                // NewCustomerTransactionFrom maps that column to ReferenceInvoiceNo.
                selection.StringColumnValue((long)CustomerTransaction.CompanyPayReference, ComparisonOperator.NotEqual, string.Empty);
                selection.And();
                // This is the same whole-day, local-date filter as for customers.
                // AddCustomerFilter does not apply here because this is the transaction table.
                selection.IntegerColumnValue((long)CustomerTransaction.UpTimeDate, ComparisonOperator.GreaterThanOrEqual, (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                return GetChangesSince(visma, selection, fromUtc, AddCustomerTransactionResultColumns, NewCustomerTransactionFrom);
            }
        }

        #endregion

        #region Customer query related private helper methods

        /// <summary>
        /// Key callback for both kinds of update. It targets the associate by AssociateNo, so the
        /// customer must carry the number of an existing row.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Entities.Customer customer)
        {
            rowSelection.IntegerColumnValue((long)Associate.AssociateNo, ComparisonOperator.Equal, (int)customer.AssociateNo);
        }

        /// <summary>
        /// Columns that are fetched from Visma. Note that the returned value has the same order as given parameters.
        /// </summary>
        private void AddCustomerResultColumns(RowSet rowSet)
        {
            // Membership of this projection must match what NewCustomerFrom reads. Columns with no
            // fixed Associate member come from configurable column numbers.
            Projection projection = rowSet.ProjectColumns();
            projection.AddColumn((long)Associate.AssociateNo);
            projection.AddColumn((long)Associate.CustomerNo);
            projection.AddColumn(CustomerGuidColumnNumber);
            projection.AddColumn((long)Associate.Name);
            projection.AddColumn((long)Associate.BusinessId);
            projection.AddColumn((long)Associate.AssociateM2ID);
            projection.AddColumn((long)Associate.CurrencyID);
            projection.AddColumn((long)Associate.ReadLanguageID);
            projection.AddColumn((long)Associate.PaymTermID);
            projection.AddColumn((long)Associate.AccSetNo);
            projection.AddColumn((long)Associate.TurnOver);
            projection.AddColumn((long)Associate.EMailAdress);
            projection.AddColumn((long)Associate.NoOfEmployees);
            projection.AddColumn((long)Associate.WebSite);
            projection.AddColumn(AssociateInactiveColumnNumber);
            projection.AddColumn((long)Associate.ExtInvoiceOperID);
            projection.AddColumn((long)Associate.EANLocationCode);
            projection.AddColumn((long)Associate.IntRate);
            projection.AddColumn((long)Associate.UpTimeDate);
            projection.AddColumn((long)Associate.UpTimeTime);
            projection.AddColumn(CustomerBillingAddressGuidColumnNumber);
            projection.AddColumn(CustomerBillingAddressFlagColumnNumber);
            // Address lines with no resolved column are left out of the projection, and
            // NewCustomerFrom fills the matching property with an empty string instead.
            if (CustomerBillingAddressline1ColumnNumber != null) projection.AddColumn((long)CustomerBillingAddressline1ColumnNumber);
            if (CustomerBillingAddressline2ColumnNumber != null) projection.AddColumn((long)CustomerBillingAddressline2ColumnNumber);
            if (CustomerBillingAddressline3ColumnNumber != null) projection.AddColumn((long)CustomerBillingAddressline3ColumnNumber);
            if (CustomerBillingAddressline4ColumnNumber != null) projection.AddColumn((long)CustomerBillingAddressline4ColumnNumber);
            projection.AddColumn((long)Associate.PostAdrZipCode);
            projection.AddColumn((long)Associate.PostAdrCity);
            projection.AddColumn((long)Associate.PostAdrCountryCode);
            projection.AddColumn((long)Associate.PostAdrPhoneHome);
            projection.AddColumn((long)Associate.PostAdrPhoneFax);
            // The do-not-transfer column is projected only when configured. NewCustomerFrom reads
            // it under the same condition to set SyncToDalveren.
            if (AssociateDoNotTransferColumnNumber != null) projection.AddColumn((long)AssociateDoNotTransferColumnNumber);
        }

        /// <summary>
        /// Each property calls GetCustomerBillingAddresslineColumnNumber with a zero-based line
        /// index and the matching Associate address column, again on every access. A null result
        /// means that billing line is not stored.
        /// </summary>
        private long? CustomerBillingAddressline1ColumnNumber { get { return GetCustomerBillingAddresslineColumnNumber(0, Associate.AddressLine1); } }
        private long? CustomerBillingAddressline2ColumnNumber { get { return GetCustomerBillingAddresslineColumnNumber(1, Associate.AddressLine2); } }
        private long? CustomerBillingAddressline3ColumnNumber { get { return GetCustomerBillingAddresslineColumnNumber(2, Associate.AddressLine3); } }
        private long? CustomerBillingAddressline4ColumnNumber { get { return GetCustomerBillingAddresslineColumnNumber(3, Associate.AddressLine4); } }

        #endregion

        #region Customer save related private helper methods

        /// <summary>
        /// Fills every customer column on the row for both add and update. When adding is true, it
        /// first requests a new customer number. Currency and language are set here too, yet both
        /// callers still check them afterwards.
        /// </summary>
        private void SetRowData(Row row, Entities.Customer customer, bool adding)
        {
            if (adding)
            {
                // With BelnoRaAccountNumberSeries configured, the series is looked up and the new
                // customer number is suggested between its FromNo and ToNo. For example, a series
                // of 10000 to 19999 keeps the new number in that range. A configured but missing
                // series throws rather than falling back.
                if (AccountNumberSeriesPrimaryKey != null)
                {
                    Entities.AccountNoSeries accountNoSeries = GetAccountNoSeriesByNo((long)AccountNumberSeriesPrimaryKey);
                    if (accountNoSeries == null)
                    {
                        throw new BelnoRaConnectorException("Account Number Series was defined in config, but the series could not be found from BelnoRa.");
                    }
                    row.SuggestValueInInterval((long)Associate.CustomerNo, accountNoSeries.FromNo, accountNoSeries.ToNo);
                }
                else
                {
                    // Without a configured series, the plain suggestion for CustomerNo is used.
                    row.SuggestValue((long)Associate.CustomerNo);
                }
            }
            // Every listed column is written from the entity on each call, so an update replaces
            // all of them with the entity's current values.
            row.SetStringValue(CustomerGuidColumnNumber, customer.Guid);
            row.SetStringValue((long)Associate.Name, customer.Name);
            row.SetStringValue((long)Associate.BusinessId, customer.BusinessNo);
            row.SetIntegerValue((long)Associate.AssociateM2ID, customer.ResponsibleEmployeeNo);
            row.SetIntegerValue((long)Associate.CurrencyID, customer.CurrencyNo);
            row.SetIntegerValue((long)Associate.ReadLanguageID, customer.LanguageNo);
            row.SetIntegerValue((long)Associate.PaymTermID, customer.PaymentTermNo);
            row.SetIntegerValue((long)Associate.AccSetNo, customer.AccountSetNo);
            row.SetDecimalValue((long)Associate.TurnOver, customer.Turnover);
            row.SetStringValue((long)Associate.EMailAdress, customer.EMailAddress);
            row.SetIntegerValue((long)Associate.NoOfEmployees, customer.NumberOfEmployees);
            row.SetStringValue((long)Associate.WebSite, customer.Website);
            // The flag is written as one of two configured integers. When reading, NewCustomerFrom
            // treats any non-zero value as inactive.
            row.SetIntegerValue(AssociateInactiveColumnNumber, customer.Inactive ? AssociateInactiveValue : AssociateActiveValue);
            row.SetIntegerValue((long)Associate.ExtInvoiceOperID, customer.AutoInvoiceOperatorNo);
            row.SetStringValue((long)Associate.EANLocationCode, customer.EanLocationCode);
            row.SetDecimalValue((long)Associate.IntRate, customer.InterestRate);

            // billing
            row.SetStringValue(CustomerBillingAddressGuidColumnNumber, customer.BillingAddressGuid);
            // Billing lines without a resolved column are skipped, so their entity values are not
            // saved.
            if (CustomerBillingAddressline1ColumnNumber != null) row.SetStringValue((long)CustomerBillingAddressline1ColumnNumber, customer.BillingAddressline1);
            if (CustomerBillingAddressline2ColumnNumber != null) row.SetStringValue((long)CustomerBillingAddressline2ColumnNumber, customer.BillingAddressline2);
            if (CustomerBillingAddressline3ColumnNumber != null) row.SetStringValue((long)CustomerBillingAddressline3ColumnNumber, customer.BillingAddressline3);
            if (CustomerBillingAddressline4ColumnNumber != null) row.SetStringValue((long)CustomerBillingAddressline4ColumnNumber, customer.BillingAddressline4);
            row.SetStringValue((long)Associate.PostAdrZipCode, customer.BillingPostalCode);
            row.SetStringValue((long)Associate.PostAdrCity, customer.BillingCity);
            row.SetIntegerValue((long)Associate.PostAdrCountryCode, customer.BillingCountryNo);
            row.SetStringValue((long)Associate.PostAdrPhoneHome, customer.BillingPhone);
            row.SetStringValue((long)Associate.PostAdrPhoneFax, customer.BillingFax);
        }

        /// <summary>
        /// Second-pass setter used by AddCustomer and UpdateCustomer. It writes only currency and
        /// language, leaves the rest of the row as the first save left it, and ignores the adding
        /// flag.
        /// </summary>
        private void SetRowDataForUpdateCustomer(Row row, Entities.Customer customer, bool adding)
        {
            row.SetIntegerValue((long)Associate.CurrencyID, customer.CurrencyNo);
            row.SetIntegerValue((long)Associate.ReadLanguageID, customer.LanguageNo);
        }

        /// <summary>
        /// Parsed from configuration again on each access; null means no series is configured.
        /// </summary>
        private long? AccountNumberSeriesPrimaryKey
        {
            get
            {
                string value = Configuration.BelnoRaAccountNumberSeries;
                // A null or empty setting means no series, so SetRowData falls back to the plain
                // number suggestion.
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                long id;
                // A numeric setting such as "12" yields 12. A non-numeric one such as "A1" throws
                // ConfigurationErrorsException, which stops the add.
                if (long.TryParse(value, out id))
                {
                    return id;
                }
                else
                {
                    throw new ConfigurationErrorsException(string.Format("BelnoRaAccountNumberSeries '{0}' is invalid. It must be a number.", value));
                }
            }
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Base filter for customer queries: EmployeeNo must be 0 and CustomerNo non-zero.
        /// Associates with an employee number or without a customer number therefore never match.
        /// Conditions are joined with And, so callers must call And before adding their own.
        /// </summary>
        private void AddCustomerFilter(SelectionBuilder selectionBuilder, bool includeDoNotTransfers)
        {
            selectionBuilder.IntegerColumnValue((long)Associate.EmployeeNo, ComparisonOperator.Equal, 0);
            selectionBuilder.And();
            selectionBuilder.IntegerColumnValue((long)Associate.CustomerNo, ComparisonOperator.NotEqual, 0);
            // When includeDoNotTransfers is false and the do-not-transfer column is configured,
            // rows whose value equals AssociateDoNotTransferValue are excluded. Without that
            // column, nothing extra is filtered.
            if (includeDoNotTransfers == false)
            {
                long? columnNumber = AssociateDoNotTransferColumnNumber;
                if (columnNumber != null)
                {
                    selectionBuilder.And();
                    selectionBuilder.IntegerColumnValue((long)columnNumber, ComparisonOperator.NotEqual, AssociateDoNotTransferValue);
                }
            }
        }

        /// <summary>
        /// Maps one result row to a customer. It reads only the columns AddCustomerResultColumns
        /// projects, so any new read here needs a matching projection.
        /// </summary>
        private Entities.Customer NewCustomerFrom(ResultRow resultRow)
        {
            // ChangedDateTime combines the separate UpTimeDate and UpTimeTime columns into one UTC
            // value through GetDateTimeUtc.
            var customer = new Entities.Customer
            {
                AssociateNo = resultRow.GetIntegerValue((long)Associate.AssociateNo),
                CustomerNo = resultRow.GetIntegerValue((long)Associate.CustomerNo),
                Guid = resultRow.GetStringValue(CustomerGuidColumnNumber),
                Name = resultRow.GetStringValue((long)Associate.Name),
                BusinessNo = resultRow.GetStringValue((long)Associate.BusinessId),
                ResponsibleEmployeeNo = resultRow.GetIntegerValue((long)Associate.AssociateM2ID),
                CurrencyNo = resultRow.GetIntegerValue((long)Associate.CurrencyID),
                LanguageNo = resultRow.GetIntegerValue((long)Associate.ReadLanguageID),
                PaymentTermNo = resultRow.GetIntegerValue((long)Associate.PaymTermID),
                AccountSetNo = resultRow.GetIntegerValue((long)Associate.AccSetNo),
                Turnover = resultRow.GetDecimalValue((long)Associate.TurnOver),
                EMailAddress = resultRow.GetStringValue((long)Associate.EMailAdress),
                NumberOfEmployees = resultRow.GetIntegerValue((long)Associate.NoOfEmployees),
                Website = resultRow.GetStringValue((long)Associate.WebSite),
                Inactive = resultRow.GetIntegerValue(AssociateInactiveColumnNumber) != 0,
                AutoInvoiceOperatorNo = resultRow.GetIntegerValue((long)Associate.ExtInvoiceOperID),
                EanLocationCode = resultRow.GetStringValue((long)Associate.EANLocationCode),
                InterestRate = resultRow.GetDecimalValue((long)Associate.IntRate),
                ChangedDateTime = resultRow.GetDateTimeUtc((long)Associate.UpTimeDate, (long)Associate.UpTimeTime),

                //billing
                BillingAddressGuid = resultRow.GetStringValue(CustomerBillingAddressGuidColumnNumber),
                BillingAddressline1 = CustomerBillingAddressline1ColumnNumber != null ? resultRow.GetStringValue((long)CustomerBillingAddressline1ColumnNumber) : string.Empty,
                BillingAddressline2 = CustomerBillingAddressline2ColumnNumber != null ? resultRow.GetStringValue((long)CustomerBillingAddressline2ColumnNumber) : string.Empty,
                BillingAddressline3 = CustomerBillingAddressline3ColumnNumber != null ? resultRow.GetStringValue((long)CustomerBillingAddressline3ColumnNumber) : string.Empty,
                BillingAddressline4 = CustomerBillingAddressline4ColumnNumber != null ? resultRow.GetStringValue((long)CustomerBillingAddressline4ColumnNumber) : string.Empty,
                BillingPostalCode = resultRow.GetStringValue((long)Associate.PostAdrZipCode),
                BillingCity = resultRow.GetStringValue((long)Associate.PostAdrCity),
                BillingCountryNo = resultRow.GetIntegerValue((long)Associate.PostAdrCountryCode),
                BillingPhone = resultRow.GetStringValue((long)Associate.PostAdrPhoneHome),
                BillingFax = resultRow.GetStringValue((long)Associate.PostAdrPhoneFax),
            };

            // SyncToDalveren defaults to true. Only when the do-not-transfer column is configured
            // does it become false, and then only for rows whose value equals
            // AssociateDoNotTransferValue; any other value keeps it true.
            var doNotTransferColumnNumber = AssociateDoNotTransferColumnNumber;
            customer.SyncToDalveren = true; // default value
            if (doNotTransferColumnNumber != null)
            {
                bool doNotTransfer = resultRow.GetIntegerValue((long)doNotTransferColumnNumber) == AssociateDoNotTransferValue;
                customer.SyncToDalveren = !doNotTransfer;
            }
            return customer;
        }

        #endregion

        #region Customer transaction query related private helper methods

        /// <summary>
        /// Transaction projection; it must cover every column NewCustomerTransactionFrom reads,
        /// including both UpTime columns for ChangedDateTime.
        /// </summary>
        private void AddCustomerTransactionResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();
            projection.AddColumn((long)CustomerTransaction.InvoiceNo);
            projection.AddColumn((long)CustomerTransaction.CompanyPayReference);
            projection.AddColumn((long)CustomerTransaction.CustomerNo);
            projection.AddColumn((long)CustomerTransaction.ValueDate);
            projection.AddColumn((long)CustomerTransaction.OCRPaidAmount);
            projection.AddColumn((long)CustomerTransaction.NetAmount);
            projection.AddColumn((long)CustomerTransaction.UpTimeDate);
            projection.AddColumn((long)CustomerTransaction.UpTimeTime);
        }

        private Entities.CustomerTransaction NewCustomerTransactionFrom(ResultRow resultRow)
        {
            // CompanyPayReference becomes ReferenceInvoiceNo, OCRPaidAmount becomes PaidAmount,
            // and NetAmount becomes OutstandingAmount. ValueDate is read with GetDateTime, while
            // ChangedDateTime uses the UTC date-and-time pair.
            var customerTransaction = new Entities.CustomerTransaction
            {
                InvoiceNo = resultRow.GetStringValue((long) CustomerTransaction.InvoiceNo),
                ReferenceInvoiceNo = resultRow.GetStringValue((long) CustomerTransaction.CompanyPayReference),
                CustomerNo = resultRow.GetIntegerValue((long) CustomerTransaction.CustomerNo),
                PaidAmount = resultRow.GetDecimalValue((long) CustomerTransaction.OCRPaidAmount),
                OutstandingAmount = resultRow.GetDecimalValue((long) CustomerTransaction.NetAmount),
                ValueDate = resultRow.GetDateTime((long) CustomerTransaction.ValueDate),
                ChangedDateTime = resultRow.GetDateTimeUtc((long) CustomerTransaction.UpTimeDate, (long) CustomerTransaction.UpTimeTime)
            };
            return customerTransaction;
        }

        #endregion

        #region Department configuration related private helper members

        /// <summary>
        /// Resolves the BelnoRaApiDepartment setting to a table value on every access. All the
        /// department members below go through it.
        /// </summary>
        private T DepartmentTable
        {
            get
            {
                try
                {
                    string tableName = Configuration.BelnoRaApiDepartment;
                    // This Enum.Parse is case-sensitive, so "orgunit1" fails. A null setting or an
                    // unknown name throws, and any failure is wrapped in
                    // BelnoRaConnectorException. A numeric string or a non-department table name
                    // parses, and is rejected only by the switches below.
                    return (T)Enum.Parse(typeof(T), tableName);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiDepartment with correct value (e.g. OrgUnit1) to configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Maps the department table to the enum type listing its columns, which the column-number
        /// members use to parse names. Only OrgUnit1 to OrgUnit12 are accepted.
        /// </summary>
        private Type DepartmentColumnType
        {
            get
            {
                switch (DepartmentTable)
                {
                    case T.OrgUnit1:
                        return typeof(OrgUnit1);
                    case T.OrgUnit2:
                        return typeof(OrgUnit2);
                    case T.OrgUnit3:
                        return typeof(OrgUnit3);
                    case T.OrgUnit4:
                        return typeof(OrgUnit4);
                    case T.OrgUnit5:
                        return typeof(OrgUnit5);
                    case T.OrgUnit6:
                        return typeof(OrgUnit6);
                    case T.OrgUnit7:
                        return typeof(OrgUnit7);
                    case T.OrgUnit8:
                        return typeof(OrgUnit8);
                    case T.OrgUnit9:
                        return typeof(OrgUnit9);
                    case T.OrgUnit10:
                        return typeof(OrgUnit10);
                    case T.OrgUnit11:
                        return typeof(OrgUnit11);
                    case T.OrgUnit12:
                        return typeof(OrgUnit12);
                    default:
                        throw new BelnoRaConnectorException("Please, add key BelnoRaApiDepartment with correct value (OrgUnit1, ..., OrgUnit12) to configuration file in section configuration.appSettings.");
                }
            }
        }

        /// <summary>
        /// OrgUnit1 to OrgUnit6 have integer department numbers and OrgUnit7 to OrgUnit12 string
        /// ones, so callers must read and write the number with the matching type.
        /// </summary>
        private Type DepartmentNoColumnDataType
        {
            get
            {
                switch (DepartmentTable)
                {
                    case T.OrgUnit1:
                    case T.OrgUnit2:
                    case T.OrgUnit3:
                    case T.OrgUnit4:
                    case T.OrgUnit5:
                    case T.OrgUnit6:
                        return typeof(int);
                    case T.OrgUnit7:
                    case T.OrgUnit8:
                    case T.OrgUnit9:
                    case T.OrgUnit10:
                    case T.OrgUnit11:
                    case T.OrgUnit12:
                        return typeof(string);
                    default:
                        throw new BelnoRaConnectorException("Please, add value for BelnoRaApiDepartment with correct value (OrgUnit1, ..., OrgUnit12) to configuration.");
                }
            }
        }

        private long DepartmentNoColumnNumber
        {
            get
            {
                // The number column's name is the table name plus "No", e.g. OrgUnit3 gives
                // "OrgUnit3No". It is parsed case-insensitively in that table's column enum, and a
                // parse failure here is not wrapped.
                string columnName = DepartmentTable.ToString() + "No";
                return (int)Enum.Parse(DepartmentColumnType, columnName, true);
            }
        }

        private long DepartmentGuidColumnNumber
        {
            get
            {
                // The try also covers DepartmentTable and DepartmentColumnType, so a bad
                // BelnoRaApiDepartment setting surfaces here with the GUID message, keeping the
                // first exception as the inner one. The configured column name is matched
                // case-insensitively.
                try
                {
                    string columnName = Configuration.BelnoRaApiDepartmentGuid;
                    return (int)Enum.Parse(DepartmentColumnType, columnName, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiDepartmentGUID with correct value (e.g. Inf2) to configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Case-sensitive lookup of the fixed "Name" column in the department's column enum;
        /// failures propagate unwrapped.
        /// </summary>
        private long DepartmentNameColumnNumber
        {
            get
            {
                return (int)Enum.Parse(DepartmentColumnType, "Name");
            }
        }

        /// <summary>
        /// Works like the name column lookup, for the fixed "CurrencyNo" column.
        /// </summary>
        private long DepartmentCurrencyNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(DepartmentColumnType, "CurrencyNo");
            }
        }

        #endregion
    }
}
