/*
 * Maps rows of the business tables (associates, user company, company, countries, currencies) into
 * connector entities and, for contacts, back into rows. Each public read opens its own
 * BelnoRaConnection, selects from one table, adds criteria, and hands the selection to GetEntity
 * or GetChangesSince together with a projection method and a row-to-entity factory. Each
 * projection lists exactly the columns its factory reads, so the two must be changed together.
 * Contacts and addresses are both associate rows and are told apart only by their filters. Several
 * column numbers come from configuration strings parsed as Associate member names each time they
 * are read.
 */
using System;
using System.Collections.Generic;
using ElbeDor.Connector.BelnoRa.Entities;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;
using Associate = Visma.BusinessModel.C.Associate;
using V111Table = Visma.BusinessModel.T;
using V111UserCompany = Visma.BusinessModel.C.UserCompany;
using V111Company = Visma.BusinessModel.C.Company;
using V111Associate = Visma.BusinessModel.C.Associate;
using V111Country = Visma.BusinessModel.C.Country;
using V111Currency = Visma.BusinessModel.C.Currency;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        #region Address

        /// <summary>
        /// Builds an Address from one associate row. The guid and billing-flag columns are
        /// configurable column numbers, not fixed Associate members. ChangedDateTime is built by
        /// GetDateTimeUtc from the separate date and time columns.
        /// </summary>
        private Address NewAddressFrom(ResultRow resultRow)
        {
            var address = new Address
            {
                AssociateNo = resultRow.GetIntegerValue(Associate.AssociateNo),
                Guid = resultRow.GetStringValue(AddressGuidColumnNumber),
                CustomerAssociateNo = resultRow.GetIntegerValue(Associate.MainAssociateNo),
                Addressline1 = resultRow.GetStringValue(Associate.AddressLine1),
                Addressline2 = resultRow.GetStringValue(Associate.AddressLine2),
                Addressline3 = resultRow.GetStringValue(Associate.AddressLine3),
                Addressline4 = resultRow.GetStringValue(Associate.AddressLine4),
                PostalCode = resultRow.GetStringValue(Associate.ZipCode),
                City = resultRow.GetStringValue(Associate.AddressCity),
                CountryNo = resultRow.GetIntegerValue(Associate.CountryNo),
                Phone = resultRow.GetStringValue(Associate.TelephoneNo),
                Fax = resultRow.GetStringValue(Associate.FaxNo1),
                ChangedDateTime = resultRow.GetDateTimeUtc(Associate.ChangedDate, Associate.ChangedTime)
            };

            // The flag column is read as a string and parsed. If parsing fails, for example on an
            // empty or non-numeric value, TryParse leaves the flag at 0. So "1" or "2" gives a
            // billing address, while "" or "x" gives a non-billing address.
            int billingAddressFlag;
            int.TryParse(resultRow.GetStringValue(CustomerBillingAddressFlagColumnNumber), out billingAddressFlag);
            address.isBillingAddress = billingAddressFlag != 0;

            return address;
        }

        /// <summary>
        /// Copies an Address into a row for writing. AssociateNo is never taken from the entity.
        /// When adding, the row asks the server to suggest a new number; when updating, the row
        /// keeps its existing number. ChangedDateTime is not written.
        /// </summary>
        private void SetRowData(Row row, Address address, bool adding)
        {
            if (adding)
                row.SuggestValue(Associate.AssociateNo);

            row.SetStringValue(AddressGuidColumnNumber, address.Guid);
            // Convert.ToInt32 turns the bool into 1 or 0. NewAddressFrom reads any non-zero value
            // back as true, so the round trip keeps the flag.
            row.SetIntegerValue(CustomerBillingAddressFlagColumnNumber, Convert.ToInt32(address.isBillingAddress));
            row.SetIntegerValue(Associate.MainAssociateNo, address.CustomerAssociateNo);
            row.SetStringValue(Associate.AddressLine1, address.Addressline1);
            row.SetStringValue(Associate.AddressLine2, address.Addressline2);
            row.SetStringValue(Associate.AddressLine3, address.Addressline3);
            row.SetStringValue(Associate.AddressLine4, address.Addressline4);
            row.SetStringValue(Associate.ZipCode, address.PostalCode);
            row.SetStringValue(Associate.AddressCity, address.City);
            row.SetIntegerValue(Associate.CountryNo, address.CountryNo);
            row.SetStringValue(Associate.TelephoneNo, address.Phone);
            row.SetStringValue(Associate.FaxNo1, address.Fax);
        }

        /// <summary>
        /// Selects associate rows where CountryType, FoundAccountType and RelatedAssociateNo are 0
        /// and MainAssociateNo is non-zero. Contacts require a non-zero RelatedAssociateNo (see
        /// AddContactFilter), so no row can match both filters. All criteria are joined with And,
        /// which means this method must be the first criterion added to a fresh selection.
        /// </summary>
        private void AddAddressFilter(SelectionBuilder selectionBuilder)
        {
            selectionBuilder
                .IntegerColumnValue(Associate.CountryType, ComparisonOperator.Equal, 0)
                .And()
                .IntegerColumnValue(Associate.FoundAccountType, ComparisonOperator.Equal, 0)
                .And()
                .IntegerColumnValue(Associate.RelatedAssociateNo, ComparisonOperator.Equal, 0)
                .And()
                .IntegerColumnValue(Associate.MainAssociateNo, ComparisonOperator.NotEqual, 0);

            // The do-not-transfer criterion is added only when a column number is configured. The
            // cast unwraps the nullable, which is safe here only because of the null check just
            // before it.
            if (AssociateDoNotTransferColumnNumber != null)
                selectionBuilder.And().IntegerColumnValue((long)AssociateDoNotTransferColumnNumber, ComparisonOperator.NotEqual, AssociateDoNotTransferValue);
        }

        #endregion

        #region Company

        /// <summary>
        /// Reads from the UserCompany table with no column criteria, so the result is whichever row
        /// the selection yields. The connection is disposed when the using block ends, after
        /// GetEntity has returned.
        /// </summary>
        public CompanyInformation GetCompanyInformation()
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.UserCompany).SelectRow();
                return GetEntity(connection, selection, AddCompanyInformationResultColumns, NewCompanyInformationFrom);
            }
        }

        /// <summary>
        /// Only the language number and change stamp are projected, which matches the fields
        /// NewCompanyInformationFrom fills.
        /// </summary>
        private void AddCompanyInformationResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();
            projection.AddColumn(V111UserCompany.LanguageNo);
            projection.AddColumn(V111UserCompany.ChangedDate);
            projection.AddColumn(V111UserCompany.ChangedTime);
        }

        private CompanyInformation NewCompanyInformationFrom(ResultRow resultRow)
        {
            var c = new CompanyInformation
            {
                LanguageNo = resultRow.GetIntegerValue(V111UserCompany.LanguageNo),
                ChangedDateTime = resultRow.GetDateTimeUtc(V111UserCompany.ChangedDate, V111UserCompany.ChangedTime)
            };

            return c;
        }

        /// <summary>
        /// Looks up the Company row whose AssociateNo matches the configured company. The value is
        /// compared as a string through StringColumnValue, even though the factory reads the same
        /// column as an integer.
        /// </summary>
        public CompanyProperties GetCompanyProperties()
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Company).SelectRow();
                selection.StringColumnValue(V111Company.AssociateNo, ComparisonOperator.Equal, Configuration.BelnoRaCompany);
                return GetEntity(connection, selection, AddCompanyPropertiesResultColumns, NewCompanyPropertiesFrom);
            }
        }

        /// <summary>
        /// Projects the change stamp, number and name. This is the full set of columns that
        /// NewCompanyPropertiesFrom reads.
        /// </summary>
        private void AddCompanyPropertiesResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();
            projection.AddColumn(V111Company.ChangedDate);
            projection.AddColumn(V111Company.ChangedTime);
            projection.AddColumn(V111Company.AssociateNo);
            projection.AddColumn(V111Company.Name);
        }

        private CompanyProperties NewCompanyPropertiesFrom(ResultRow resultRow)
        {
            var c = new CompanyProperties
            {
                CompanyNo = resultRow.GetIntegerValue(V111Company.AssociateNo),
                CompanyName = resultRow.GetStringValue(V111Company.Name),
                ChangedDateTime = resultRow.GetDateTimeUtc(V111Company.ChangedDate, V111Company.ChangedTime)
            };

            return c;
        }

        #endregion

        #region Contact

        /// <summary>
        /// Contacts keep their guid in the same configured column as customers. Changing the
        /// BelnoRaApiCustomerGuid setting therefore moves both, and a bad value makes every contact
        /// guid read or write throw BelnoRaConnectorException.
        /// </summary>
        private long ContactGuidColumnNumber => CustomerGuidColumnNumber;

        /// <summary>
        /// Returns contacts changed on or after fromUtc, optionally only those of one customer. The
        /// server-side date criterion compares only the date part, which
        /// BelnoRaUtil.ToLocalDateLong converts to a local date number. Rows changed earlier on
        /// that same local day therefore also match, and fromUtc is also passed to GetChangesSince.
        /// </summary>
        public ICollection<Contact> GetContactsChangedSince(long? customerAssociateNo, DateTime fromUtc)
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Identifications).SelectRows();

                AddContactFilter(selection);
                // A null customer number means contacts of every customer. A given number is cast
                // to int before comparison, so values beyond the int range are truncated.
                if (customerAssociateNo != null)
                    selection.And().IntegerColumnValue((long)Associate.RelatedAssociateNo, ComparisonOperator.Equal, (int)customerAssociateNo);
                // The date criterion is appended after the contact filter and the optional
                // customer criterion, all joined with And.
                selection.And().IntegerColumnValue(Associate.ChangedDate, ComparisonOperator.GreaterThanOrEqual, (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                return GetChangesSince(connection, selection, fromUtc, AddContactResultColumns, NewContactFrom);
            }
        }

        /// <summary>
        /// A zero number returns null straight away, with no connection opened. Other values are
        /// cast to int for the comparison on AssociateNo.
        /// </summary>
        public Contact GetContactByAssociateNo(long no)
        {
            if (no == 0)
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Identifications).SelectRow();

                // The contact filter goes first so that the AssociateNo match only finds associate
                // rows that count as contacts.
                AddContactFilter(selection);
                selection.And().IntegerColumnValue((long)Associate.AssociateNo, ComparisonOperator.Equal, (int)no);
                return GetEntity(connection, selection, AddContactResultColumns, NewContactFrom);
            }
        }

        /// <summary>
        /// A null or empty name returns null without a query. Otherwise the name must equal
        /// IdentificationName exactly, and only one row is selected.
        /// </summary>
        public Contact GetContactByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Identifications).SelectRow();

                AddContactFilter(selection);
                selection.And().StringColumnValue((long)Associate.IdentificationName, ComparisonOperator.Equal, name);
                return GetEntity(connection, selection, AddContactResultColumns, NewContactFrom);
            }
        }

        /// <summary>
        /// A null or empty guid returns null. A non-empty guid is matched against the configured
        /// customer guid column within the contact filter.
        /// </summary>
        public Contact GetContactByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Identifications).SelectRow();

                AddContactFilter(selection);
                selection.And().StringColumnValue(ContactGuidColumnNumber, ComparisonOperator.Equal, guid);
                return GetEntity(connection, selection, AddContactResultColumns, NewContactFrom);
            }
        }

        /// <summary>
        /// A null contact is rejected before any server work. The Contact overload of SetRowData is
        /// chosen for the delegate by its parameter types, and the projection and factory shape the
        /// entity that AddEntity hands back.
        /// </summary>
        public Contact AddContact(Contact contact)
        {
            if (contact == null)
                throw new ArgumentNullException(nameof(contact));

            return AddEntity(V111Table.Identifications, contact, SetRowData, AddContactResultColumns, NewContactFrom);
        }

        /// <summary>
        /// Rejects null, then passes UpdateEntity a key method that locates the row by AssociateNo
        /// and the same row writer used for adds, with adding false.
        /// </summary>
        public Contact UpdateContact(Contact contact)
        {
            if (contact == null)
                throw new ArgumentNullException(nameof(contact));

            return UpdateEntity(V111Table.Identifications, contact, SetPrimaryKeyDataForUpdate, SetRowData, AddContactResultColumns, NewContactFrom);
        }

        /// <summary>
        /// The row to update is found only by AssociateNo, cast to int. Guid and name play no part
        /// in locating it.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Contact contact)
        {
            rowSelection.IntegerColumnValue((long)Associate.AssociateNo, ComparisonOperator.Equal, (int)contact.AssociateNo);
        }

        /// <summary>
        /// The Inactive column is a configurable column number. Reading
        /// AssociateInactiveColumnNumber throws if its configuration is invalid, so every contact
        /// read depends on it.
        /// </summary>
        private void AddContactResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();
            projection.AddColumn((long)Associate.AssociateNo);
            projection.AddColumn(ContactGuidColumnNumber);
            projection.AddColumn((long)Associate.RelatedAssociateNo);
            projection.AddColumn((long)Associate.IdentificationName);
            projection.AddColumn((long)Associate.CassiflyhouseAssociateCompleteName);
            projection.AddColumn(V111Associate.LanguageNo);
            projection.AddColumn((long)Associate.IdentificationMailAddress);
            projection.AddColumn((long)Associate.MobilePhone);
            projection.AddColumn((long)Associate.TelephoneNo);
            projection.AddColumn((long)Associate.FaxNo1);
            projection.AddColumn(AssociateInactiveColumnNumber);
            projection.AddColumn((long)Associate.ChangedDate);
            projection.AddColumn((long)Associate.ChangedTime);
        }

        /// <summary>
        /// Builds a Contact from one associate row. CustomerAssociateNo comes from
        /// RelatedAssociateNo, the same column the contact filter requires to be non-zero. Title is
        /// read from the CassiflyhouseAssociateCompleteName column.
        /// </summary>
        private Contact NewContactFrom(ResultRow resultRow)
        {
            var c = new Contact
            {
                AssociateNo = resultRow.GetIntegerValue(Associate.AssociateNo),
                Guid = resultRow.GetStringValue(ContactGuidColumnNumber),
                CustomerAssociateNo = resultRow.GetIntegerValue(Associate.RelatedAssociateNo),
                Name = resultRow.GetStringValue(Associate.IdentificationName),
                Title = resultRow.GetStringValue(Associate.CassiflyhouseAssociateCompleteName),
                LanguageNo = resultRow.GetIntegerValue(V111Associate.LanguageNo),
                EmailAddress = resultRow.GetStringValue(Associate.IdentificationMailAddress),
                MobilePhone = resultRow.GetStringValue(Associate.MobilePhone),
                Phone = resultRow.GetStringValue(Associate.TelephoneNo),
                Fax1 = resultRow.GetStringValue(Associate.FaxNo1),
                Inactive = resultRow.GetIntegerValue(AssociateInactiveColumnNumber) != 0,
                ChangedDateTime = resultRow.GetDateTimeUtc(Associate.ChangedDate, Associate.ChangedTime)
            };

            return c;
        }

        /// <summary>
        /// Writes contact fields into a row. AssociateNo is only suggested when adding and is never
        /// copied from the entity. Writing RelatedAssociateNo from CustomerAssociateNo ties the
        /// contact to its customer; a value of 0 would put the row outside the contact filter on
        /// later reads.
        /// </summary>
        private void SetRowData(Row row, Contact contact, bool adding)
        {
            if (adding)
                row.SuggestValue(Associate.AssociateNo);

            row.SetStringValue(ContactGuidColumnNumber, contact.Guid);
            row.SetIntegerValue(Associate.RelatedAssociateNo, contact.CustomerAssociateNo);
            row.SetStringValue(Associate.IdentificationName, contact.Name);
            row.SetStringValue(Associate.CassiflyhouseAssociateCompleteName, contact.Title);
            row.SetIntegerValue(V111Associate.LanguageNo, contact.LanguageNo);
            row.SetStringValue(Associate.IdentificationMailAddress, contact.EmailAddress);
            row.SetStringValue(Associate.MobilePhone, contact.MobilePhone);
            row.SetStringValue(Associate.TelephoneNo, contact.Phone);
            row.SetStringValue(Associate.FaxNo1, contact.Fax1);
            // Writes the configured inactive or active value. NewContactFrom reads any non-zero
            // value in this column as inactive.
            row.SetIntegerValue(AssociateInactiveColumnNumber, contact.Inactive ? AssociateInactiveValue : AssociateActiveValue);
        }

        /// <summary>
        /// Contacts are associate rows with CountryType and FoundAccountType 0 and a non-zero
        /// RelatedAssociateNo. Unlike the address filter, MainAssociateNo is not checked. The
        /// optional do-not-transfer criterion is added under the same condition as for addresses.
        /// </summary>
        private void AddContactFilter(SelectionBuilder selectionBuilder)
        {
            selectionBuilder
                .IntegerColumnValue((long)Associate.CountryType, ComparisonOperator.Equal, 0)
                .And()
                .IntegerColumnValue((long)Associate.FoundAccountType, ComparisonOperator.Equal, 0)
                .And()
                .IntegerColumnValue((long)Associate.RelatedAssociateNo, ComparisonOperator.NotEqual, 0);

            if (AssociateDoNotTransferColumnNumber != null)
                selectionBuilder.And().IntegerColumnValue((long)AssociateDoNotTransferColumnNumber, ComparisonOperator.NotEqual, AssociateDoNotTransferValue);
        }

        #endregion

        #region Country

        /// <summary>
        /// Zero is not special-cased here; it is queried like any other number. The number is cast
        /// to int for the comparison.
        /// </summary>
        public Country GetCountryByNo(long no)
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Countries).SelectRow();
                selection.IntegerColumnValue(V111Country.CountryNo, ComparisonOperator.Equal, (int)no);
                return GetEntity(connection, selection, AddCountryResultColumns, NewCountryFrom);
            }
        }

        /// <summary>
        /// A null or empty code returns null without a query. Otherwise the code must equal the
        /// stored ISO country code exactly.
        /// </summary>
        public Country GetCountryByIsoCode2(string isoCode2)
        {
            if (string.IsNullOrEmpty(isoCode2))
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Countries).SelectRow();
                selection.StringColumnValue(V111Country.IsoCountryCode, ComparisonOperator.Equal, isoCode2);
                return GetEntity(connection, selection, AddCountryResultColumns, NewCountryFrom);
            }
        }

        /// <summary>
        /// A null or empty name returns null. A match needs the exact stored country name.
        /// </summary>
        public Country GetCountryByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Countries).SelectRow();
                selection.StringColumnValue(V111Country.CountryName, ComparisonOperator.Equal, name);
                return GetEntity(connection, selection, AddCountryResultColumns, NewCountryFrom);
            }
        }

        /// <summary>
        /// Projects the number, ISO code, name, currency and language numbers, and the change
        /// stamp. These are all the columns NewCountryFrom reads.
        /// </summary>
        private void AddCountryResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();
            projection.AddColumn(V111Country.CountryNo);
            projection.AddColumn(V111Country.IsoCountryCode);
            projection.AddColumn(V111Country.CountryName);
            projection.AddColumn(V111Country.CurrencyNo);
            projection.AddColumn(V111Country.LanguageNo);
            projection.AddColumn(V111Country.ChangedDate);
            projection.AddColumn(V111Country.ChangedTime);
        }

        /// <summary>
        /// CurrencyNo and LanguageNo are kept as numbers and are not resolved. Callers can pass
        /// CurrencyNo to GetCurrencyByNo.
        /// </summary>
        private Country NewCountryFrom(ResultRow resultRow)
        {
            var c = new Country
            {
                No = resultRow.GetIntegerValue(V111Country.CountryNo),
                IsoCode2 = resultRow.GetStringValue(V111Country.IsoCountryCode),
                Name = resultRow.GetStringValue(V111Country.CountryName),
                CurrencyNo = resultRow.GetIntegerValue(V111Country.CurrencyNo),
                LanguageNo = resultRow.GetIntegerValue(V111Country.LanguageNo),
                ChangedDateTime = resultRow.GetDateTimeUtc(V111Country.ChangedDate, V111Country.ChangedTime)
            };
            return c;
        }

        #endregion

        #region Currency

        /// <summary>
        /// Currency lookups follow the same pattern as country lookups: the number is cast to int
        /// and zero is not special-cased.
        /// </summary>
        public Currency GetCurrencyByNo(long no)
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Currencies).SelectRow();
                selection.IntegerColumnValue(V111Currency.CurrencyNo, ComparisonOperator.Equal, (int)no);
                return GetEntity(connection, selection, AddCurrencyResultColumns, NewCurrencyFrom);
            }
        }

        /// <summary>
        /// A null or empty ISO code returns null without opening a connection.
        /// </summary>
        public Currency GetCurrencyByIsoCode(string isoCode)
        {
            if (string.IsNullOrEmpty(isoCode))
                return null;

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(V111Table.Currencies).SelectRow();
                selection.StringColumnValue(V111Currency.IsoCurrencyCode, ComparisonOperator.Equal, isoCode);
                return GetEntity(connection, selection, AddCurrencyResultColumns, NewCurrencyFrom);
            }
        }

        /// <summary>
        /// Projects the number, ISO code, name and change stamp for NewCurrencyFrom.
        /// </summary>
        private void AddCurrencyResultColumns(RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();
            projection.AddColumn(V111Currency.CurrencyNo);
            projection.AddColumn(V111Currency.IsoCurrencyCode);
            projection.AddColumn(V111Currency.Name);
            projection.AddColumn(V111Currency.ChangedDate);
            projection.AddColumn(V111Currency.ChangedTime);
        }

        private Currency NewCurrencyFrom(ResultRow resultRow)
        {
            var c = new Currency
            {
                No = resultRow.GetIntegerValue(V111Currency.CurrencyNo),
                IsoCode = resultRow.GetStringValue(V111Currency.IsoCurrencyCode),
                Name = resultRow.GetStringValue(V111Currency.Name),
                ChangedDateTime = resultRow.GetDateTimeUtc(V111Currency.ChangedDate, V111Currency.ChangedTime)
            };
            return c;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Resolves the customer guid column by parsing the configured string as an Associate
        /// member name, such as a name like Inf2. It is evaluated on every read, with no caching.
        /// Enum.Parse is case-sensitive here and also accepts a numeric string.
        /// </summary>
        private long CustomerGuidColumnNumber
        {
            get
            {
                try
                {
                    string s = Configuration.BelnoRaApiCustomerGuid;
                    return (long)(Associate)Enum.Parse(typeof(Associate), s);
                }
                catch (Exception e)
                {
                    // A null, empty or unknown name, or any other failure while reading, is
                    // rethrown as BelnoRaConnectorException with the original error kept as the
                    // inner exception.
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiCustomerGUID with correct value (e.g. Inf2) to configuration.", e);
                }
            }
        }

        /// <summary>
        /// Uses the same parse-and-wrap pattern as CustomerGuidColumnNumber, applied to the billing
        /// address guid setting.
        /// </summary>
        private long CustomerBillingAddressGuidColumnNumber
        {
            get
            {
                try
                {
                    string s = Configuration.BelnoRaApiCustomerBillingAddressGuid;
                    return (long)(Associate)Enum.Parse(typeof(Associate), s);
                }
                catch (Exception e)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiCustomerBillingAddressGuid with correct value (e.g. Inf3) to configuration.", e);
                }
            }
        }

        /// <summary>
        /// Uses the same pattern for the billing-address flag column that NewAddressFrom and the
        /// Address SetRowData use. Any mistake in this setting makes every address read and write
        /// throw.
        /// </summary>
        private long CustomerBillingAddressFlagColumnNumber
        {
            get
            {
                try
                {
                    string s = Configuration.BelnoRaApiCustomerBillingAddressFlag;
                    return (long)(Associate)Enum.Parse(typeof(Associate), s);
                }
                catch (Exception e)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiCustomerBillingAddressFlag with correct value (e.g. Inf5) to configuration.", e);
                }
            }
        }
        /// <summary>
        /// Returns the column for billing address line index. With no setting, the given default
        /// column is returned. With a setting, the trimmed name at that index is parsed, or null is
        /// returned when the index is past the end. Parse errors here are not wrapped in
        /// BelnoRaConnectorException.
        /// </summary>
        private long? GetCustomerBillingAddresslineColumnNumber(int index, Associate defaultColumn)
        {
            string fieldNames = Configuration.BelnoRaApiCustomerBillingAddresslineFieldNames;
            if (string.IsNullOrEmpty(fieldNames))
                return (long)defaultColumn;

            // Splits on commas or semicolons into at most four entries and drops empty ones. For
            // example, "Inf1; Inf2,,Inf3" gives three entries. Index 1 then yields Inf2 after
            // trimming, and index 3 yields null.
            string[] columnNames = fieldNames.Split(new [] { ',', ';' }, 4, StringSplitOptions.RemoveEmptyEntries);
            return index <=  columnNames.Length - 1
                ? (long)(Associate)Enum.Parse(typeof(Associate), columnNames[index].Trim())
                : (long?)null;
        }

        #endregion
    }
}
