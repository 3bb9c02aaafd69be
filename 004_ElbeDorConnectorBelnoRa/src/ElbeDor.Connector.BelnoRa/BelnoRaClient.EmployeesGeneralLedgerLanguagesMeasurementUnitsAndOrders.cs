/*
 * Converts between BelnoRa rows and the connector's entities for employees, general ledger
 * transactions, languages, measurement units and orders, as one part of the BelnoRaClient partial
 * class. Each lookup opens a BelnoRaConnection and builds a selection on one table. It then passes
 * that selection, a projection method and a row factory to the shared GetEntity or GetChangesSince
 * helpers, so the Add...ResultColumns and New...From methods for a table have to be kept in step.
 * Some column numbers are not fixed: they come from configuration or from the ProjectTable and
 * DepartmentTable settings, found by parsing a name against the table's column enum.
 * ProjectNoColumnDataType and DepartmentNoColumnDataType decide whether project and department
 * numbers are handled as text or as integers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Visma.BusinessModel;
using Visma.BusinessModel.C;
using Visma.BusinessServices.Client;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;
using Fk = Visma.BusinessModel.Fk;

namespace ElbeDor.Connector.BelnoRa
{
    /// <summary>
    /// A client for fetching data out of BelnoRa, using the Core Business Service API.
    /// </summary>
    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        #region EMPLOYEE

        /// <summary>
        /// Creates an employee object from the row.
        /// </summary>
        /// <param name="resultRow"></param>
        /// <returns></returns>
        Entities.Employee NewEmployeeFrom(ResultRow resultRow)
        {
            // Builds the entity field by field from a row that must already carry these columns,
            // because the employee selections project them before this factory runs.
            Entities.Employee ret = new Entities.Employee();
            ret.Guid = resultRow.GetStringValue(EmployeeGuidColumnNumber);
            ret.AssociateNo = resultRow.GetIntegerValue(4028); // No = 4028 = [Associate.No]
            ret.EmployeeNo = resultRow.GetIntegerValue(4047); // No = 4047 = [Associate.EmployeeNo]
            ret.MainAssociateNo = resultRow.GetIntegerValue(6476); // No = 6476 = [Associate.MainAssociateNo]
            // The department column can be text or numeric depending on the model, so DepartmentId
            // receives either a string or an integer here, and SetRowData makes the same choice
            // when writing.
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                // Get an alphanumeric for the Org.unit number.
                ret.DepartmentId = resultRow.GetStringValue(EmployeeOrgUnitColumnNumber); 
            }
            else
            {
                // Get a numeric for the Org.unit number.
                ret.DepartmentId = resultRow.GetIntegerValue(EmployeeOrgUnitColumnNumber);
            }
            ret.LanguageNo = resultRow.GetIntegerValue((int)Associate.LanguageNo); // No = 4037 = [Associate.LanguageNo]
            ret.EmailAddress = resultRow.GetStringValue(4039); // No = 4039 = [Associate.EmailAddress]
            ret.Title = resultRow.GetStringValue(4048); // No = 4048 = [Associate.Title]
            ret.Name = resultRow.GetStringValue(4029); // No = 4029 = [Associate.Name]
            ret.AddressLine1 = resultRow.GetStringValue(4030); // No = 4030 = [Associate.Address1]
            ret.AddressLine2 = resultRow.GetStringValue(4031); // No = 4031 = [Associate.Address2]
            ret.AddressLine3 = resultRow.GetStringValue(4032); // No = 4032 = [Associate.Address3]
            ret.AddressLine4 = resultRow.GetStringValue(4033); // No = 4033 = [Associate.Address4]
            ret.PostCode = resultRow.GetStringValue(4034); // No = 4034 = [Associate.PostCode]
            ret.PostalArea = resultRow.GetStringValue(4035); // No = 4035 = [Associate.PostalArea]
            ret.CountryNo = resultRow.GetIntegerValue(4036); // No = 4036 = [Associate.CountryNo]
            // This two-number form reads a value through a link rather than from the associate row
            // itself, so the same pair must have been projected by the caller.
            ret.CountryIsoCode = resultRow.GetStringValue(678, 550);
            ret.Phone = resultRow.GetStringValue(4040); // No = 4040 = [Associate.Phone]
            // The raw inactive flag is stored as read; SetRowData writes it back through IsActive,
            // mapping to the configured active or inactive value.
            ret.Inactive = resultRow.GetIntegerValue(AssociateInactiveColumnNumber);

            // Setting the changed date
            long yearMonthDay = resultRow.GetIntegerValue((int)Associate.ChangedDateLong); // No = 4127 = [Associate.ChangedDateLong]
            long timeAsNumber = resultRow.GetIntegerValue((int)Associate.ChangedTimeLong); // No = 4128 = [Associate.ChangedTimeLong]
            // The changed date and the changed time are separate integer columns, and both are
            // combined into one UTC timestamp by the ToUtc extension.
            ret.ChangedDateTime = yearMonthDay.ToUtc(timeAsNumber);

            return ret;
        }

        /// <summary>
        /// Sets the values of the row.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="employee"></param>
        /// <param name="adding"></param>
        void SetRowData(Row row, Entities.Employee employee, bool adding)
        {
            // Only inserts set the key numbers; on update AssociateNo and EmployeeNo are left
            // untouched, so an existing employee keeps its numbers even if the entity carries
            // others.
            if (adding)
            {
                // Asks the service to suggest the next associate number instead of choosing one
                // here.
                row.SuggestValue((int)Associate.AssociateNo);
                
                // EmployeeNo must unfortunately be set when adding because the AltNoIndex will fail with invalid 
                // data on FILTYP=COB and we'd like to avoid that.
                if (employee.EmployeeNo != 0)
                {
                    row.SetIntegerValue((int)Associate.EmployeeNo, employee.EmployeeNo);
                }
                else
                {
                    // An EmployeeNo of 0 means none was given, so a suggested number is used
                    // instead of writing 0, which would also fail the nonzero employee filter.
                    row.SuggestValue((int)Associate.EmployeeNo);
                }
            }
            // Every field below is written both when adding and when updating, so a null or empty
            // value on the entity overwrites the stored one.
            row.SetStringValue(EmployeeGuidColumnNumber, employee.Guid);
            row.SetStringValue((int)Associate.Address1, employee.AddressLine1); // No = 4030
            row.SetStringValue((int)Associate.Address2, employee.AddressLine2); // No = 4031
            row.SetStringValue((int)Associate.Address3, employee.AddressLine3); // No = 4032
            row.SetStringValue((int)Associate.Address4, employee.AddressLine4); // No = 4033
            row.SetIntegerValue((int)Associate.MainAssociateNo, employee.MainAssociateNo); // No = 6476
            row.SetStringValue((int)Associate.EmailAddress, employee.EmailAddress); // No = 4039
            row.SetStringValue((int)Associate.Title, employee.Title); // No = 4048
            row.SetStringValue((int)Associate.Name, employee.Name); // No = 4029
            row.SetStringValue((int)Associate.PostCode, employee.PostCode); // No = 4034
            row.SetStringValue((int)Associate.PostalArea, employee.PostalArea); // No = 4035
            row.SetIntegerValue((int)Associate.CountryNo, employee.CountryNo); // No = 4036
            row.SetStringValue((int)Associate.Phone, employee.Phone); // No = 4040
            // Writes the department with the same type choice made when reading, using
            // DepartmentIdString for text columns and DepartmentIdLong for numeric ones.
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                // Use the alphanumeric value.
                row.SetStringValue(EmployeeOrgUnitColumnNumber, employee.DepartmentIdString);
            }
            else
            {
                // Use the natural value.
                row.SetIntegerValue(EmployeeOrgUnitColumnNumber, employee.DepartmentIdLong);
            }
            row.SetIntegerValue((int)Associate.LanguageNo, employee.LanguageNo); // No = 4037

            // Check if this employee is inactive or not.
            if (employee.IsActive)
            {
                // The configured AssociateActiveValue and AssociateInactiveValue are written
                // instead of a plain 0 or 1, so the same column can carry either meaning.
                row.SetIntegerValue(AssociateInactiveColumnNumber, AssociateActiveValue);
            }
            else
            {
                row.SetIntegerValue(AssociateInactiveColumnNumber, AssociateInactiveValue);
            }
        }

        /// <summary>
        /// Adds the filter for the select for employees.
        /// </summary>
        /// <param name="selectionBuilder"></param>
        void AddEmployeeFilter(SelectionBuilder selectionBuilder)
        {
            // Only associates with a nonzero employee number count as employees.
            selectionBuilder.IntegerColumnValue((int)Associate.EmployeeNo, ComparisonOperator.NotEqual, 0);
            // The do-not-transfer column is optional; when it is null only the employee-number
            // condition applies, otherwise both are joined with And.
            if (AssociateDoNotTransferColumnNumber != null)
            {
                selectionBuilder.And();
                selectionBuilder.IntegerColumnValue((long)AssociateDoNotTransferColumnNumber, ComparisonOperator.NotEqual, AssociateDoNotTransferValue);
            }
        }
        #endregion

        #region GLTRANS

        /// <summary>
        ///  Translates from the GLTYPE enum to the corresponding column numbers in BelnoRa
        /// </summary>
        long GeneralLedgerTransactionProjectNoColumnNumber
        {
            // Enum.Parse ignores case and throws ArgumentException when the ProjectTable name has
            // no member in GeneralLedgerTransaction; the name is parsed again on every access.
            get
            {
                //For an unknown reason Visma uses different enums for columns in GLTRANS table. 
                //We are modifying this so we can have the same enum and a way of knowing which
                //enum and columns are used by Table of Project
                return (int)Enum.Parse(typeof(GeneralLedgerTransaction), ProjectTable.ToString(), true);
            }
        }

        long GeneralLedgerTransactionProjectRelationNo
        {
            // Parses the same ProjectTable name against the Fk enum to get the link number used to
            // read the project's GUID through the transaction row.
            get
            {
                return (int)Enum.Parse(typeof(Fk.GeneralLedgerTransaction), ProjectTable.ToString(), true);
            }
        }

        /// <summary>
        /// Gets all generalledgers that are new or changed given a datetime and voucher type.
        /// </summary>
        /// <param name="fromUtc">The dateTime in Utc.</param>
        /// <param name="toUtc">The dateTime in Utc.</param>
        /// <param name="excludeVoucherTypes">The voucher types to exclude.</param>
        /// <returns></returns>
        public ICollection<Entities.GeneralLedger> GetGeneralLedgersChangedSince(DateTime fromUtc, DateTime? toUtc, ICollection<long> excludeVoucherTypes)
        {
            // A null or empty exclusion list adds no clause, which also avoids emitting an empty
            // pair of parentheses below.
            var hasVoucherTypeFilter = excludeVoucherTypes != null && excludeVoucherTypes.Count > 0;

            // The connection is disposed when the using block ends, after GetChangesSince has
            // returned its results.
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var rowsSelect = connection.UseTable(T.GeneralLedgerTransaction)
                    .SelectRows();
                // The filter compares whole days only, so rows changed earlier on the same local
                // day also match; fromUtc is passed on to GetChangesSince as well.
                rowsSelect.IntegerColumnValue((int)GeneralLedgerTransaction.ChangedDateLong, ComparisonOperator.GreaterThanOrEqual, (int)fromUtc.ToLocalDateLong());
                rowsSelect.And();
                // Only transactions with a project are selected: an empty string or 0 in the
                // project column, matching its data type, means none.
                if (ProjectNoColumnDataType == typeof(string))
                {
                    rowsSelect.StringColumnValue(GeneralLedgerTransactionProjectNoColumnNumber, ComparisonOperator.NotEqual, string.Empty);
                }
                else
                {
                    rowsSelect.IntegerColumnValue(GeneralLedgerTransactionProjectNoColumnNumber, ComparisonOperator.NotEqual, 0);
                }

                if (hasVoucherTypeFilter)
                {
                    rowsSelect.And();
                    rowsSelect.LeftParenthesis();
                    // hasPrevious puts And between terms but not before the first, so excluding
                    // {3, 7} yields ( VoucherType != 3 And VoucherType != 7 ).
                    var hasPrevious = false;
                    foreach (var voucherType in excludeVoucherTypes)
                    {
                        if (hasPrevious)
                        {
                            rowsSelect.And();
                        }

                        // Each voucher type is narrowed to int for the comparison.
                        rowsSelect.IntegerColumnValue((int)GeneralLedgerTransaction.VoucherType, ComparisonOperator.NotEqual, (int)voucherType);
                        hasPrevious = true;
                    }
                    rowsSelect.RightParenthesis();
                }


                // The projection callback and the row factory are handed over as delegates, so
                // GetChangesSince decides when the columns are added and rows are converted.
                return GetChangesSince(connection, rowsSelect, fromUtc, AddGeneralLedgerResultColumns, NewGeneralLedgerFrom, toUtc);
            }
        }

        void AddGeneralLedgerResultColumns(RowSet rowSet)
        {
            // NewGeneralLedgerFrom reads the columns projected here, so the two methods must
            // change together.
            var projection = rowSet.ProjectColumns();

            projection.AddColumn((int)GeneralLedgerTransaction.VoucherJournalNo);
            projection.AddColumn((int)GeneralLedgerTransaction.EntryNo);
            projection.AddColumn((int)GeneralLedgerTransaction.BatchNo);
            projection.AddColumn((int)GeneralLedgerTransaction.VoucherNo);
            projection.AddColumn((int)GeneralLedgerTransaction.OrderNo);
            projection.AddColumn((int)GeneralLedgerTransaction.InvoiceNo);
            projection.AddColumn((int)GeneralLedgerTransaction.SupplierNo);
            // Two-argument columns read through a link; NewGeneralLedgerFrom reads SupplierName
            // with the same pair.
            projection.AddColumn(829, (int)Associate.Name);
            projection.AddColumn((int)GeneralLedgerTransaction.Text);
            projection.AddColumn((int)GeneralLedgerTransaction.AdditionalText);
            projection.AddColumn((int)GeneralLedgerTransaction.Basis);
            projection.AddColumn(1552);
            projection.AddColumn((int)GeneralLedgerTransaction.VoucherType);            
            projection.AddColumn((int)GeneralLedgerTransaction.IsCredit);            
            projection.AddColumn((int)GeneralLedgerTransaction.AccountNo);
            //The Project No column number is a variable
            projection.AddColumn(GeneralLedgerTransactionProjectNoColumnNumber);
            //The link table is a variable too so we can get the numeric and we can get the identifier
            projection.AddColumn(GeneralLedgerTransactionProjectRelationNo, ProjectGuidColumnNumber);
            // The employee number and, through the link below, the employee's GUID are both
            // projected so the entity can carry either identifier.
            projection.AddColumn((int)GeneralLedgerTransaction.EmployeeNo);
            projection.AddColumn(256, EmployeeGuidColumnNumber);
            projection.AddColumn((int)GeneralLedgerTransaction.VoucherDate);
            // The collection form follows a chain of links before reading the final column;
            // VATRate is read with this same chain.
            projection.AddColumn(new Collection<long>
            {
                248,
                12
            }, 612);
            projection.AddColumn(new Collection<long>
            {
                248,
                12
            }, 612);
            // The changed date and time are needed to fill ChangedDateTime.
            projection.AddColumn((int)GeneralLedgerTransaction.ChangedDateLong);
            projection.AddColumn((int)GeneralLedgerTransaction.ChangedTimeLong);
        }

        Entities.GeneralLedger NewGeneralLedgerFrom(ResultRow resultRow)
        {
            // Converts one projected transaction row; every read matches a column added by
            // AddGeneralLedgerResultColumns.
            var gltrans = new Entities.GeneralLedger();
            gltrans.EntryNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.EntryNo);
            gltrans.VoucherJournalNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.VoucherJournalNo);
            gltrans.BatchNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.BatchNo);
            gltrans.VoucherNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.VoucherNo);
            gltrans.OrderNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.OrderNo);
            gltrans.InvoiceNo = resultRow.GetStringValue((long)GeneralLedgerTransaction.InvoiceNo);
            gltrans.SupplierNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.SupplierNo);
            gltrans.SupplierName = resultRow.GetStringValue(829, (long)Associate.Name);
            // Any nonzero value counts as credit.
            gltrans.IsCredit = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.IsCredit) != 0;
            gltrans.Basis = resultRow.GetDecimalValue((long)GeneralLedgerTransaction.Basis);
            gltrans.Text = resultRow.GetStringValue((long)GeneralLedgerTransaction.Text);
            gltrans.AdditionalText = resultRow.GetStringValue((long)GeneralLedgerTransaction.AdditionalText);
            gltrans.VoucherType = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.VoucherType);
            gltrans.AccountNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.AccountNo);
            // Reads the project number with the same type choice as the selection filter, so
            // ProjectNo holds a string or an integer.
            if (ProjectNoColumnDataType == typeof(string))
            {
                gltrans.ProjectNo = resultRow.GetStringValue(GeneralLedgerTransactionProjectNoColumnNumber);
            }
            else
            {
                gltrans.ProjectNo = resultRow.GetIntegerValue(GeneralLedgerTransactionProjectNoColumnNumber);
            }
            gltrans.ProjectGuid = resultRow.GetStringValue(GeneralLedgerTransactionProjectRelationNo, ProjectGuidColumnNumber);
            gltrans.EmployeeNo = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.EmployeeNo);
            gltrans.EmployeeGuid = resultRow.GetStringValue(256, EmployeeGuidColumnNumber);
            int voucherDate = resultRow.GetIntegerValue((long)GeneralLedgerTransaction.VoucherDate);
            // A voucher date of 0 means none is set, and VoucherDate then keeps the entity's
            // default value.
            if (voucherDate != 0)
            {
                // .Value throws InvalidOperationException if ToDateTime returns null for a nonzero
                // date.
                gltrans.VoucherDate = ((long)voucherDate).ToDateTime(0L).Value;
            }
            gltrans.VATRate = resultRow.GetDecimalValue(new Collection<long>
            {
                248,
                12
            }, 612);

            // Setting the changed date
            long yearMonthDay = resultRow.GetIntegerValue((int)GeneralLedgerTransaction.ChangedDateLong);
            long timeAsNumber = resultRow.GetIntegerValue((int)GeneralLedgerTransaction.ChangedTimeLong);
            // Same date-and-time combination as for employees.
            gltrans.ChangedDateTime = yearMonthDay.ToUtc(timeAsNumber);

            return gltrans;
        }
        #endregion

        #region Language
        /// <summary>
        /// Gets a language by number.
        /// </summary>
        /// <param name="no">The number to get.</param>
        /// <returns></returns>
        public Entities.Language GetLanguageByNo(long no)
        {
            // SelectRow targets one row, and GetEntity builds the entity from it with the
            // projection and factory given.
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var rowSelect = connection.UseTable(T.Language)
                    .SelectRow()
                    .IntegerColumnValue((int)Language.No, ComparisonOperator.Equal, (int)no);

                return GetEntity(connection, rowSelect, AddLanguageResultColumns, NewLanguageFrom);
            }
        }

        /// <summary>
        /// Projects exactly the four columns NewLanguageFrom reads.
        /// </summary>
        void AddLanguageResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();

            projection.AddColumn((int)Language.No);
            projection.AddColumn((int)Language.Name);
            projection.AddColumn((int)Language.ChangedDateLong);
            projection.AddColumn((int)Language.ChangedTimeLong);
        }

        Entities.Language NewLanguageFrom(ResultRow resultRow)
        {
            Entities.Language lang = new Entities.Language
            {
                No = resultRow.GetIntegerValue((int)Language.No),
                Name = resultRow.GetStringValue((int)Language.Name)
            };
            // Unlike the employee and ledger factories, the two changed columns are combined by
            // GetDateTimeUtc on the row itself.
            lang.ChangedDateTime = resultRow.GetDateTimeUtc((int)Language.ChangedDateLong, (int)Language.ChangedTimeLong);

            return lang;
        }
        #endregion

        #region MeasurementUnits
        /// <summary>
        /// Gets a measurement unit by number.
        /// </summary>
        /// <param name="no">The number to get.</param>
        public Entities.MeasurementUnit GetMeasurementUnitByNo(long no)
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                // Same single-row lookup pattern as GetLanguageByNo, including the narrowing of no
                // to int.
                var rowSelect = connection.UseTable(T.MeasurementUnit)
                    .SelectRow()
                    .IntegerColumnValue((int)MeasurementUnit.No, ComparisonOperator.Equal, (int)no);

                return GetEntity(connection, rowSelect, AddMeasurementUnitResultColumns, NewMeasurementUnitFrom);
            }
        }

        /// <summary>
        /// Gets a measurement unit by name.
        /// </summary>
        /// <param name="name">The name of the measurement unit.</param>
        public Entities.MeasurementUnit GetMeasurementUnitByName(string name)
        {
            // A null or empty name returns null without opening a connection.
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }

            using (var connection = new BelnoRaConnection(Configuration))
            {
                var rowSelect = connection.UseTable(T.MeasurementUnit)
                    .SelectRow()
                    .StringColumnValue((int)MeasurementUnit.Name, ComparisonOperator.Equal, name);

                return GetEntity(connection, rowSelect, AddMeasurementUnitResultColumns, NewMeasurementUnitFrom);
            }
        }

        /// <summary>
        /// Shared by both measurement unit lookups, so changing it affects lookups by number and by
        /// name.
        /// </summary>
        void AddMeasurementUnitResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();

            projection.AddColumn((int)MeasurementUnit.No);
            projection.AddColumn((int)MeasurementUnit.Name);
            projection.AddColumn((int)MeasurementUnit.ChangedDateLong);
            projection.AddColumn((int)MeasurementUnit.ChangedTimeLong);
        }

        Entities.MeasurementUnit NewMeasurementUnitFrom(ResultRow resultRow)
        {
            Entities.MeasurementUnit mu = new Entities.MeasurementUnit
            {
                No = resultRow.GetIntegerValue((int)MeasurementUnit.No),
                Name = resultRow.GetStringValue((int)MeasurementUnit.Name),
            };

            mu.ChangedDateTime = resultRow.GetDateTimeUtc((int)MeasurementUnit.ChangedDateLong, (int)MeasurementUnit.ChangedTimeLong);

            return mu;
        }
        #endregion

        #region ORDER

        /// <summary>
        /// Translates from the OrderColumn enum to the corresponding column numbers in BelnoRa
        /// </summary>
        long OrderProjectColumnNumber
        {
            // The project column on the order table is found by its ProjectTable name; an unknown
            // name throws ArgumentException from Enum.Parse, not wrapped here.
            get
            {
                //For an unknown reason Visma uses different enums for columns in ORDER table. 
                //We are modifying this so we can have the same enum and a way of knowing which
                //enum and columns are used by Table of Project
                string enumName = this.ProjectTable.ToString();
                return (int)Enum.Parse(typeof(Visma.BusinessModel.C.Order), enumName, true);
            }
        }

        /// <summary>
        /// Gets the column number of ORDERGUID.
        /// </summary>
        long OrderGuidColumnNumber
        {
            get
            {
                // Any parse failure, including a null or unknown configured name, becomes a
                // BelnoRaConnectorException that names the setting to fix.
                try
                {
                    string belnoRaOrderGUIDColumn = this.Configuration.BelnoRaApiOrderGUID;
                    return (int)Enum.Parse(typeof(Visma.BusinessModel.C.Order), belnoRaOrderGUIDColumn, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiOrderGUID with correct value (e.g. Inf2) to configuration.", ex);
                }
            }
        }

        long OrderDepartmentColumnNumber
        {
            get
            {
                // DepartmentTable is resolved against the Order enum the same way, with no
                // wrapping of a parse error.
                string enumName = this.DepartmentTable.ToString();
                return (int)Enum.Parse(typeof(Order), enumName, true);
            }
        }

        /// <summary>
        /// An user defined number column on the Order table
        /// (used only for matching invoice data)
        /// </summary>
        long? OrderNumberColumnNumber
        {
            get
            {
                // An empty or missing setting yields null, which makes the column optional; only a
                // name that fails to parse raises the connector exception.
                try
                {
                    string orderNumberField = this.Configuration.BelnoRaApiInvoiceOrderNumberFieldName;
                    return string.IsNullOrEmpty(orderNumberField) ? null : (long?)(int)Enum.Parse(typeof(Order), orderNumberField, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiInvoiceOrderNumberFieldName with correct value (e.g. Inf2) to configuration.", ex);
                }
            }
        }

        long? SenderEmployeeColumnNumber
        {
            get
            {
                try
                {
                    string senderEmployeeField = this.Configuration.BelnoRaApiInvoiceSenderEmployeeFieldName;
                    // Same rule as OrderNumberColumnNumber: empty means no column, a bad name
                    // throws.
                    return string.IsNullOrEmpty(senderEmployeeField) ? null : (long?)(int)Enum.Parse(typeof(Order), senderEmployeeField, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiInvoiceSenderEmployeeFieldName with correct value (e.g. SellerOrBuyer) to configuration.", ex);
                }
            }
        }

        int OrderLineDescriptionColumnLength
        {
            get
            {
                // The column length is looked up once through BelnoRaModel and cached in
                // _OrderLineDescriptionColumnLength for later calls.
                if (!_OrderLineDescriptionColumnLength.HasValue)
                {
                    _OrderLineDescriptionColumnLength = BelnoRaModel.GetColumnLength((long)OrderLine.Description);
                }
                return _OrderLineDescriptionColumnLength.Value;
            }
        }

        /// <summary>
        /// Determines if should transfer the Invoice Notes or not.
        /// </summary>
        bool ShouldTransferInvoiceNotes
        {
            get
            {
                // Null counts as empty, and the lower-cased text must be exactly "yes" or "true";
                // "Yes" and "TRUE" pass, "1" or " yes" do not.
                string transferInvoiceNotes = (this.Configuration.TransferInvoiceNotes ?? string.Empty).ToLower();
                return transferInvoiceNotes == "yes" || transferInvoiceNotes == "true";
            }
        }

        /// <summary>
        /// The "No." of the Product (from Product Search) to use when the Invoice Notes should be includet as an Order Line.
        /// </summary>
        string ProductNoForInvoiceNotes
        {
            get
            {
                // A missing setting gives an empty string, never null.
                return this.Configuration.ProductNoForInvoiceNotes ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets all orders changed since the specified Utc date.
        /// </summary>
        public ICollection<Entities.Order> GetOrdersChangedSince(DateTime fromUtc)
        {
            using (var connection = new BelnoRaConnection(this.Configuration))
            {
                // Only orders that carry a non-empty value in the configured GUID column are
                // returned, in addition to the whole-day change filter.
                var rowsSelect = connection.UseTable(T.Order)
                    .SelectRows()
                    .IntegerColumnValue((int)Order.ChangedDateLong, ComparisonOperator.GreaterThanOrEqual, (int)fromUtc.ToLocalDateLong())
                    .And()
                    .StringColumnValue(OrderGuidColumnNumber, ComparisonOperator.NotEqual, string.Empty);

                return GetChangesSince(connection, rowsSelect, fromUtc, AddOrderResultColumns, NewOrderFrom);
            }
        }

        /// <summary>
        /// Gets an order by the number.
        /// </summary>
        public Entities.Order GetOrderByNo(long no)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelect = connection.UseTable(T.Order)
                    .SelectRow()
                    .IntegerColumnValue((int)Order.No, ComparisonOperator.Equal, (int)no);

                // Uses the same projection and factory as the GUID and changed-since lookups, so
                // all order reads return the same shape.
                return GetEntity(connection, rowSelect, AddOrderResultColumns, NewOrderFrom);
            }
        }

        /// <summary>
        /// Gets an order by the GUID.
        /// </summary>
        public Entities.Order GetOrderByGuid(string guid)
        {
            // A null or empty GUID returns null without querying.
            if (String.IsNullOrEmpty(guid))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelect = connection.UseTable(T.Order)
                    .SelectRow()
                    .StringColumnValue(OrderGuidColumnNumber, ComparisonOperator.Equal, guid);

                return GetEntity(connection, rowSelect, AddOrderResultColumns, NewOrderFrom);
            }
        }

        /// <summary>
        /// Adds an order to BelnoRa.
        /// </summary>
        public Entities.Order AddOrder(Entities.Order order)
        {
            if (order == null)
            {
                // Rejected before any connection is opened.
                throw new ArgumentNullException("order");
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                // AddRow only queues the insert; nothing is sent until Dispatch.
                Row row = connection.UseTable(T.Order).AddRow();

                // Resolves to an order overload of SetRowData, distinct from the employee one
                // here; true marks the row as being added.
                SetRowData(row, order, true);

                // The row is used as a RowSet here so the inserted order's columns come back in
                // the same dispatch; this must come before Dispatch.
                AddOrderResultColumns(row);

                ResponseReader response = connection.Dispatch();

                // On any failed operation the reason from GetErrorReason is put in the exception
                // and no entity is returned.
                if (!response.AllSucceeded)
                {
                    string reason = GetErrorReason(response);
                    Type resultType = typeof(Entities.Order);
                    throw new BelnoRaConnectorException(string.Format("Adding object of type {0} to BelnoRa failed. Reason: {1}", resultType.Name, reason));
                }

                // Builds the result from the response, so values set or suggested by the service
                // on insert are included.
                return GetEntity(response, NewOrderFrom);
            }
        }

        /// <summary>
        /// Adds the specific order columns to the rowset.
        /// </summary>
        /// <param name="rowSet"></param>
        void AddOrderResultColumns(RowSet rowSet)
        {
            // Fixed column numbers and configured ones are mixed here; the order GUID, department
            // and project columns depend on configuration and throw if it cannot be parsed.
            var projection = rowSet.ProjectColumns();
            projection.AddColumn((int)Order.No);
            projection.AddColumn(OrderGuidColumnNumber);
            projection.AddColumn(2874);
            projection.AddColumn(OrderDepartmentColumnNumber);
            projection.AddColumn(2880);
            projection.AddColumn(2928);
            projection.AddColumn(2873);
            projection.AddColumn(4723);
            projection.AddColumn(2940);
            projection.AddColumn(11590);
            projection.AddColumn(2931);
            projection.AddColumn(2923);
            projection.AddColumn(2924);
            projection.AddColumn(6224);
            projection.AddColumn(4791);
            projection.AddColumn(2886);
            projection.AddColumn(2876);
            projection.AddColumn(2877);
            projection.AddColumn(3783);
            projection.AddColumn(3784);
            projection.AddColumn(3785);
            projection.AddColumn(2878);
            projection.AddColumn(2879);
            projection.AddColumn(2872);
            projection.AddColumn((int)Order.ChangedDateLong);
            projection.AddColumn(2946);
            projection.AddColumn(OrderProjectColumnNumber);
            // The order-number column is projected only when it is configured; with no setting the
            // order has no such column.
            if (OrderNumberColumnNumber != null)
            {
                projection.AddColumn(OrderNumberColumnNumber.GetValueOrDefault());
            }
            // Order lines are projected as children of each order row, with their columns added by
            // AddOrderLineResultColumns.
            ChildProjection childProjection = projection.ProjectChildren(504);
            AddOrderLineResultColumns(childProjection);
        }
        #endregion
    }
}
