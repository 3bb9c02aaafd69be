/*
 * Reads and writes projects, reads info texts, reads updated voucher lines that carry a project,
 * and looks up work-hour rows, all through the Visma Business services wrapper. Each public method
 * opens its own BelnoRaConnection, builds a row selection with its filters, and then hands a
 * column-projection callback and a row-to-entity factory to the class's shared helpers:
 * GetChangesSince, GetEntity, GetCollection, AddEntity and UpdateEntity. Configured column data
 * types decide whether project and department numbers are read, written and matched as strings or
 * integers. Work-hour column numbers are looked up by enum member name at runtime, from the
 * free-information table named in configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Xml.Serialization;
using Visma.BusinessModel;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;
using ElbeDor.Connector.BelnoRa.Entities;
using C = Visma.BusinessModel.C;
using Fk = Visma.BusinessModel.Fk;
using Configuration = ElbeDor.Integrations.Configurations.BelnoRa.Configuration;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        #region Project inquery

        /// <summary>
        /// Selects projects whose changed date is on or after the local calendar date of fromUtc.
        /// The filter only sees whole days, so rows changed earlier on that same day also match
        /// here. fromUtc is passed on to GetChangesSince together with the projection and the
        /// factory.
        /// </summary>
        public ICollection<Project> GetProjectsChangedSince(DateTime fromUtc)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowsSelection rowSetSelection = connection.UseTable(ProjectTable).SelectRows();

                // Get rows changed after the client's last uploaded date (in local time).
                rowSetSelection.IntegerColumnValue(ProjectChangedDateColumnNumber, ComparisonOperator.GreaterThanOrEqual, (int)fromUtc.ToLocalDateLong());

                // Appends an AND condition that drops rows flagged as do-not-transfer, so only
                // projects meant for sync are returned.
                AddProjectFilters(rowSetSelection);

                return this.GetChangesSince(connection, rowSetSelection, fromUtc, AddProjectResultColumns, NewProjectFrom);
            }
        }

        /// <summary>
        /// The key column can be string or integer. For a string key the number is compared as
        /// text, so 42 matches "42".
        /// </summary>
        public Project GetProjectByNo(long no)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowSelection rowSetSelection = connection.UseTable(ProjectTable).SelectRow();

                if (ProjectNoColumnDataType.Equals(typeof(string)))
                {
                    rowSetSelection.StringColumnValue(ProjectNoColumnNumber, ComparisonOperator.Equal, no.ToString());
                }
                else
                {
                    rowSetSelection.IntegerColumnValue(ProjectNoColumnNumber, ComparisonOperator.Equal, no);
                }

                // Passing true adds no do-not-transfer condition, so a direct lookup also finds
                // projects that are excluded from sync.
                AddProjectFilters(rowSetSelection, true);

                return this.GetEntity(connection, rowSetSelection, AddProjectResultColumns, NewProjectFrom);
            }
        }

        /// <summary>
        /// A null or empty guid returns null without opening a connection.
        /// </summary>
        public Project GetProjectByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowSelection rowSetSelection = connection.UseTable(ProjectTable).SelectRow();

                rowSetSelection.StringColumnValue(ProjectGuidColumnNumber, ComparisonOperator.Equal, guid);

                AddProjectFilters(rowSetSelection, true);

                return this.GetEntity(connection, rowSetSelection, AddProjectResultColumns, NewProjectFrom);
            }
        }

        #endregion

        #region Project update

        /// <summary>
        /// SetRowData writes the primary key only when its adding flag is set. The returned project
        /// is built by NewProjectFrom from the columns AddProjectResultColumns projects.
        /// </summary>
        public Project AddProject(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }
            return AddEntity(ProjectTable, project, SetRowData, AddProjectResultColumns, NewProjectFrom);
        }

        /// <summary>
        /// The row to change is located by project number through SetPrimaryKeyDataForUpdate.
        /// SetRowData then rewrites the non-key columns.
        /// </summary>
        public Project UpdateProject(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }
            return UpdateEntity(ProjectTable, project, SetPrimaryKeyDataForUpdate, SetRowData, AddProjectResultColumns, NewProjectFrom);
        }

        #endregion

        #region Project queries helper methods

        /// <summary>
        /// Does nothing when includeDoNotTransfers is true or no do-not-transfer column is
        /// configured. It starts with And(), so the selection must already hold a condition; every
        /// caller here adds one before calling it.
        /// </summary>
        private void AddProjectFilters(SelectionBuilder selectionBuilder, bool includeDoNotTransfers = false)
        {
            // Filter out all the projects that should not be transferred to Dalveren.

            if (!includeDoNotTransfers && ProjectDoNotTransferColumnNumber != null)
            {
                // Rows whose flag equals ProjectDoNotTransferValue are excluded. A row with any
                // other value, including 0, passes.
                selectionBuilder.And();

                // Integer filtering
                selectionBuilder.IntegerColumnValue(ProjectDoNotTransferColumnNumber.Value, ComparisonOperator.NotEqual, ProjectDoNotTransferValue);
            }
        }

        /// <summary>
        /// With a string key, project.No must hold a string or the cast throws. With an integer
        /// key, Convert.ToInt32 throws OverflowException for numbers outside the int range.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Project project)
        {
            if (ProjectNoColumnDataType.Equals(typeof(string)))
            {
                rowSelection.StringColumnValue(ProjectNoColumnNumber, ComparisonOperator.Equal, (string)project.No);
            }
            else
            {
                rowSelection.IntegerColumnValue(ProjectNoColumnNumber, ComparisonOperator.Equal, Convert.ToInt32(project.No));
            }
        }

        /// <summary>
        /// The optional short-name and do-not-transfer columns are projected under the same
        /// HasValue checks that NewProjectFrom uses when reading them. Keep both methods in step,
        /// or reads will ask for columns that were never selected.
        /// </summary>
        private void AddProjectResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();

            projection.AddColumn(ProjectNoColumnNumber);
            projection.AddColumn(ProjectGuidColumnNumber);
            projection.AddColumn(ProjectNameColumnNumber);
            if (ProjectShortNameColumnNumber.HasValue)
            {
                projection.AddColumn(ProjectShortNameColumnNumber.Value);
            }
            projection.AddColumn(ProjectCustomerNoColumnNumber);
            projection.AddColumn(ProjectDepartmentNoColumnNumber);
            projection.AddColumn(ProjectOfficialNoColumnNumber);
            projection.AddColumn(ProjectContactNoColumnNumber);
            projection.AddColumn(ProjectCurrencyNoColumnNumber);
            projection.AddColumn(ProjectChangedDateColumnNumber);
            projection.AddColumn(ProjectChangedTimeColumnNumber);
            if (ProjectDoNotTransferColumnNumber.HasValue)
            {
                projection.AddColumn(ProjectDoNotTransferColumnNumber.Value);
            }
        }

        /// <summary>
        /// Maps one result row to a Project. The configured data types decide whether the number
        /// and department are read as strings or integers.
        /// </summary>
        private Project NewProjectFrom(ResultRow resultRow)
        {
            Project project = new Project();

            if (ProjectNoColumnDataType.Equals(typeof(string)))
            {
                project.No = resultRow.GetStringValue(ProjectNoColumnNumber);
            }
            else
            {
                project.No = resultRow.GetIntegerValue(ProjectNoColumnNumber);
            }

            project.Guid = resultRow.GetStringValue(ProjectGuidColumnNumber);
            project.Name = resultRow.GetStringValue(ProjectNameColumnNumber);
            if (ProjectShortNameColumnNumber.HasValue)
            {
                project.ShortName = resultRow.GetStringValue(ProjectShortNameColumnNumber.Value);
            }

            project.CustomerNo = resultRow.GetIntegerValue(ProjectCustomerNoColumnNumber);

            // DepartmentNoColumnDataType is checked separately from the project number type, so
            // the department can be text while the project number is an integer.
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                project.DepartmentNo = resultRow.GetStringValue(ProjectDepartmentNoColumnNumber);
            }
            else
            {
                project.DepartmentNo = resultRow.GetIntegerValue(ProjectDepartmentNoColumnNumber);
            }
            project.ResponsibleEmployeeNo = resultRow.GetIntegerValue(ProjectOfficialNoColumnNumber);
            project.ContactNo = resultRow.GetIntegerValue(ProjectContactNoColumnNumber);
            project.CurrencyNo = resultRow.GetIntegerValue(ProjectCurrencyNoColumnNumber);
            // Combines the separate changed-date and changed-time columns into one UTC value.
            project.ChangedDateTime = resultRow.GetDateTimeUtc(ProjectChangedDateColumnNumber, ProjectChangedTimeColumnNumber);
            if (ProjectDoNotTransferColumnNumber.HasValue)
            {
                // Example: with ProjectDoNotTransferValue 1, a row flag of 0 gives SyncToDalveren
                // true and a flag of 1 gives false. When no flag column is configured, every
                // project syncs.
                project.SyncToDalveren = resultRow.GetIntegerValue(ProjectDoNotTransferColumnNumber.Value) != ProjectDoNotTransferValue;
            }
            else
            {
                project.SyncToDalveren = true;
            }
            
            return project;
        }

        /// <summary>
        /// Writes the project's columns into a row. The primary key is written only when adding,
        /// because an existing row's key is never changed here.
        /// </summary>
        private void SetRowData(Row row, Project project, bool adding)
        {
            if (adding)
            {
                // A string key has no automatic numbering, so a missing NoAsString stops the add
                // with BelnoRaConnectorException.
                if (ProjectNoColumnDataType.Equals(typeof(string)))
                {
                    string projectNr = project.NoAsString;
                    if (projectNr != null)
                    {
                        row.SetStringValue(ProjectNoColumnNumber, projectNr);
                    }
                    else
                    {
                        throw new BelnoRaConnectorException($"ProjectNo is not provided. It's required when data type of ProjectNo primary key is string.");
                    }
                }
                else
                {
                    if (project.NoAsInt64.HasValue)
                    {
                        row.SetIntegerValue(ProjectNoColumnNumber, project.NoAsInt64.Value);
                    }
                    else
                    {
                        // With no number supplied for an integer key, the row is asked to suggest
                        // a value for the key column instead of being given one.
                        row.SuggestValue(ProjectNoColumnNumber);
                    }
                }
            }
            row.SetStringValue(ProjectGuidColumnNumber, project.Guid);
            row.SetStringValue(ProjectNameColumnNumber, project.Name);
            if (ProjectShortNameColumnNumber.HasValue)
            {
                row.SetStringValue(ProjectShortNameColumnNumber.Value, project.ShortName);
            }

            // CustomerNo, ResponsibleEmployeeNo, ContactNo and CurrencyNo are written on both add
            // and update, so an update overwrites them with whatever the Project holds.
            row.SetIntegerValue(ProjectCustomerNoColumnNumber, project.CustomerNo);
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                // A non-string DepartmentNo, including null, is written as an empty string when
                // the column is textual.
                if (project.DepartmentNo is string)
                {
                    row.SetStringValue(ProjectDepartmentNoColumnNumber, (string)project.DepartmentNo);
                }
                else
                {
                    row.SetStringValue(ProjectDepartmentNoColumnNumber, string.Empty);
                }
            }
            else
            {
                // Only long or int values are written as-is. Anything else, such as null or a
                // string, becomes 0. Convert.ToInt32 throws for a long outside the int range.
                if (project.DepartmentNo is long || project.DepartmentNo is int)
                {
                    row.SetIntegerValue(ProjectDepartmentNoColumnNumber, Convert.ToInt32(project.DepartmentNo));
                }
                else
                {
                    // No department, set 0
                    row.SetIntegerValue(ProjectDepartmentNoColumnNumber, 0);
                }
            }
            row.SetIntegerValue(ProjectOfficialNoColumnNumber, project.ResponsibleEmployeeNo);
            row.SetIntegerValue(ProjectContactNoColumnNumber, project.ContactNo);
            row.SetIntegerValue(ProjectCurrencyNoColumnNumber, project.CurrencyNo);
        }

        #endregion

        #region Text (i.e. project info text)

        /// <summary>
        /// Returns every text row of the given type, across all languages. typeNo is cast to int
        /// before filtering, so values beyond the int range wrap.
        /// </summary>
        public ICollection<Text> GetTextsByTypeNo(long typeNo)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowsSelection rowSetSelection = connection.UseTable(T.Text).SelectRows();

                rowSetSelection.IntegerColumnValue((long)C.Text.Type, ComparisonOperator.Equal, (int)typeNo);

                return this.GetCollection(connection, rowSetSelection, AddTextResultColumns, NewTextFrom);
            }
        }

        #region Helper methods

        /// <summary>
        /// The projected columns match the ones NewTextFrom reads.
        /// </summary>
        private void AddTextResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();

            projection.AddColumn((long)C.Text.No);
            projection.AddColumn((long)C.Text.Type);
            projection.AddColumn((long)C.Text.Language);
            projection.AddColumn((long)C.Text.Text1);
            projection.AddColumn((long)C.Text.ChangedDate);
            projection.AddColumn((long)C.Text.ChangedTime);
        }

        /// <summary>
        /// Maps one row of the text table to a Text, with its changed date and time combined into
        /// UTC.
        /// </summary>
        private Text NewTextFrom(ResultRow resultRow)
        {
            Text text = new Text
            {
                No = resultRow.GetIntegerValue((long)C.Text.No),
                TextTypeNo = resultRow.GetIntegerValue((long)C.Text.Type),
                LanguageNo = resultRow.GetIntegerValue((long)C.Text.Language),
                Description = resultRow.GetStringValue((long)C.Text.Text1),
                ChangedDateTime = resultRow.GetDateTimeUtc((long)C.Text.ChangedDate, (long)C.Text.ChangedTime)
            };

            return text;
        }

        #endregion

        #endregion

        #region Voucher

        /// <summary>
        /// Parses the configured project table's name as a member of the voucher column enum,
        /// ignoring case. The voucher table must have a column with the same name as the project
        /// table, or Enum.Parse throws ArgumentException. The value is recomputed on every access.
        /// </summary>
        private long UpdatedVoucherProjectNoColumnNumber => (int)Enum.Parse(typeof(C.UpdatedVoucher), ProjectTable.ToString(), true);

        /// <summary>
        /// Same name lookup as the property above, but in the voucher foreign-key enum. It gives
        /// the relation used to reach the linked project's guid column.
        /// </summary>
        private long UpdatedVoucherProjectRelationNo => (int)Enum.Parse(typeof(Visma.BusinessModel.Fk.UpdatedVoucher), ProjectTable.ToString(), true);

        /// <summary>
        /// Builds "changed date &gt;= from AND project column set AND (type = a OR type = b ...)".
        /// For types {1, 5} the tail is "(VoucherType = 1 OR VoucherType = 5)". A null or empty
        /// list adds no type restriction. toUtc is passed on to GetChangesSince.
        /// </summary>
        public ICollection<Voucher> GetVouchersChangedSince(DateTime fromUtc, DateTime? toUtc, ICollection<long> allVoucherTypes)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowsSelection rowSetSelection = connection.UseTable(T.UpdatedVoucher).SelectRows();

                // Get rows changed after the client's last uploaded date (in local time).
                rowSetSelection.IntegerColumnValue((long)C.UpdatedVoucher.ChangedDate, ComparisonOperator.GreaterThanOrEqual, (int)fromUtc.ToLocalDateLong());

                // Find only rows to which project has been added
                rowSetSelection.And();

                // An empty string or 0 in the project column means the line has no project, so
                // those lines are skipped.
                if (ProjectNoColumnDataType == typeof(string))
                {
                    rowSetSelection.StringColumnValue(UpdatedVoucherProjectNoColumnNumber, ComparisonOperator.NotEqual, string.Empty);
                }
                else
                {
                    rowSetSelection.IntegerColumnValue(UpdatedVoucherProjectNoColumnNumber, ComparisonOperator.NotEqual, 0);
                }

                if (allVoucherTypes != null && allVoucherTypes.Count > 0)
                {
                    // Restrict the types to which the projects are associated to.
                    rowSetSelection.And();
                    // The parentheses keep the OR-ed type terms together. Without them OR would
                    // mix with the earlier AND terms and could let through lines with no project
                    // or an older date.
                    rowSetSelection.LeftParenthesis();

                    // Or() goes before every type term except the first. This avoids a dangling
                    // operator right after the left parenthesis.
                    bool hasPrevious = false;
                    foreach (long voucherTypeNo in allVoucherTypes)
                    {
                        if (hasPrevious)
                        {
                            rowSetSelection.Or();
                        }

                        rowSetSelection.IntegerColumnValue((long)C.UpdatedVoucher.VoucherType, ComparisonOperator.Equal, (int)voucherTypeNo);

                        hasPrevious = true;
                    }

                    rowSetSelection.RightParenthesis();
                }

                return this.GetChangesSince(connection, rowSetSelection, fromUtc, AddVoucherResultColumns, NewVoucherFrom, toUtc);
            }
        }

        /// <summary>
        /// Besides the voucher's own columns, this reaches related tables through foreign keys:
        /// supplier name, project guid, employee guid, and the VAT rates of the debit and credit
        /// accounts.
        /// </summary>
        private void AddVoucherResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();

            projection.AddColumn((long)C.UpdatedVoucher.JournalLineNo);
            projection.AddColumn((long)C.UpdatedVoucher.VoucherJournalNo);
            projection.AddColumn((long)C.UpdatedVoucher.BatchNo);
            projection.AddColumn((long)C.UpdatedVoucher.VoucherNo);
            projection.AddColumn((long)C.UpdatedVoucher.OrderNo);
            projection.AddColumn((long)C.UpdatedVoucher.InvoiceNo);
            projection.AddColumn((long)C.UpdatedVoucher.SupplierNo);
            // Reads the associate's Name through the supplier relation, so no separate supplier
            // query is needed.
            projection.AddColumn((long)Fk.UpdatedVoucher.Supplier, (long)C.Associate.Name);
            projection.AddColumn((long)C.UpdatedVoucher.AmountAccountCurrency);
            projection.AddColumn((long)C.UpdatedVoucher.AmountExcludingVatAccountCurrency);
            projection.AddColumn((long)C.UpdatedVoucher.VoucherText);
            projection.AddColumn((long)C.UpdatedVoucher.AdditionalText);
            projection.AddColumn((long)C.UpdatedVoucher.VoucherType);
            projection.AddColumn((long)C.UpdatedVoucher.DebitAccount);
            projection.AddColumn((long)C.UpdatedVoucher.CreditAccount);
            projection.AddColumn(UpdatedVoucherProjectNoColumnNumber);
            projection.AddColumn(UpdatedVoucherProjectRelationNo, ProjectGuidColumnNumber);
            projection.AddColumn((long)C.UpdatedVoucher.EmployeeNo);
            projection.AddColumn((long)Fk.UpdatedVoucher.Employee, EmployeeGuidColumnNumber);
            projection.AddColumn((long)C.UpdatedVoucher.VoucherDate);
            // A two-step path: debit account, then that account's VAT code, then the code's rate.
            // The next line does the same for the credit account.
            projection.AddColumn(new Collection<long> { (long)Fk.UpdatedVoucher.DebitAccount, (long)Fk.CommonAccount.VATCode }, (long)C.VATCode.VATRate);
            projection.AddColumn(new Collection<long> { (long)Fk.UpdatedVoucher.CreditAccount, (long)Fk.CommonAccount.VATCode }, (long)C.VATCode.VATRate);
            projection.AddColumn((long)C.UpdatedVoucher.ChangedDate);
            projection.AddColumn((long)C.UpdatedVoucher.ChangedTime);
        }

        /// <summary>
        /// Each getter must match a column projected in AddVoucherResultColumns. The project number
        /// is read as string or integer by the same type check used in the selection.
        /// </summary>
        private Voucher NewVoucherFrom(ResultRow resultRow)
        {
            Voucher voucher = new Voucher
            {
                LineNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.JournalLineNo),
                VoucherJournalNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.VoucherJournalNo),
                BatchNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.BatchNo),
                VoucherNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.VoucherNo),
                OrderNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.OrderNo),
                InvoiceNo = resultRow.GetStringValue((long)C.UpdatedVoucher.InvoiceNo),
                SupplierNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.SupplierNo),
                SupplierName = resultRow.GetStringValue((long)Fk.UpdatedVoucher.Supplier, (long)C.Associate.Name),
                AmountInBaseCurrency = resultRow.GetDecimalValue((long)C.UpdatedVoucher.AmountAccountCurrency),
                AmountExcludingVatInBaseCurrency = resultRow.GetDecimalValue((long)C.UpdatedVoucher.AmountExcludingVatAccountCurrency),
                Text = resultRow.GetStringValue((long)C.UpdatedVoucher.VoucherText),
                AdditionalText = resultRow.GetStringValue((long)C.UpdatedVoucher.AdditionalText),
                VoucherType = resultRow.GetIntegerValue((long)C.UpdatedVoucher.VoucherType),
                DebitAccountNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.DebitAccount),
                CreditAccountNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.CreditAccount)
            };

            if (ProjectNoColumnDataType == typeof(string))
            {
                voucher.ProjectNo = resultRow.GetStringValue(UpdatedVoucherProjectNoColumnNumber);
            }
            else
            {
                voucher.ProjectNo = resultRow.GetIntegerValue(UpdatedVoucherProjectNoColumnNumber);
            }

            // The project guid comes through the relation to the project table, not from the
            // voucher row itself.
            voucher.ProjectGuid = resultRow.GetStringValue(UpdatedVoucherProjectRelationNo, ProjectGuidColumnNumber);

            voucher.EmployeeNo = resultRow.GetIntegerValue((long)C.UpdatedVoucher.EmployeeNo);
            voucher.EmployeeGuid = resultRow.GetStringValue((long)Fk.UpdatedVoucher.Employee, EmployeeGuidColumnNumber);

            // The voucher date is stored as a number. 0 means no date, and VoucherDate then keeps
            // its default. Any other value is converted with time 0, i.e. the start of that day.
            int voucherDateNumeric = resultRow.GetIntegerValue((long)C.UpdatedVoucher.VoucherDate);
            if (voucherDateNumeric != 0)
            {
                voucher.VoucherDate = BelnoRaUtil.ToDateTime(voucherDateNumeric, 0L).Value;
            }
            voucher.DebitVATRate = resultRow.GetDecimalValue(new Collection<long> { (long)Fk.UpdatedVoucher.DebitAccount, (long)Fk.CommonAccount.VATCode }, (long)C.VATCode.VATRate);
            voucher.CreditVATRate = resultRow.GetDecimalValue(new Collection<long> { (long)Fk.UpdatedVoucher.CreditAccount, (long)Fk.CommonAccount.VATCode }, (long)C.VATCode.VATRate);

            // The changed date and time are read as separate numbers and combined into UTC by
            // BelnoRaUtil.ToUtc.
            long changedDate = resultRow.GetIntegerValue((long)C.UpdatedVoucher.ChangedDate);
            long changedTime = resultRow.GetIntegerValue((long)C.UpdatedVoucher.ChangedTime);

            voucher.ChangedDateTime = BelnoRaUtil.ToUtc(changedDate, changedTime);

            return voucher;
        }

        #endregion

        #region Workhour

        /// <summary>
        /// Reads the table name from configuration on every access and parses it into T, ignoring
        /// case. Any failure, such as a missing or unknown name, is rethrown as
        /// BelnoRaConnectorException with the original as inner exception.
        /// </summary>
        private T WorkhourTable
        {
            get
            {
                try
                {
                    string tableName = Configuration.BelnoRaApiWorkHoursTable;
                    return (T)Enum.Parse(typeof(T), tableName, true);
                }
                catch (Exception e)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiWorkHoursTable with correct value (e.g. FreeInformation1) to configuration.", e);
                }
            }
        }

        /// <summary>
        /// Only the three free-information tables are supported. Any other table that parses as T
        /// still fails here with BelnoRaConnectorException.
        /// </summary>
        private Type WorkhourColumnType
        {
            get
            {
                switch (WorkhourTable)
                {
                    case T.FreeInformation1: return typeof(C.FreeInformation1);
                    case T.FreeInformation2: return typeof(C.FreeInformation2);
                    case T.FreeInformation3: return typeof(C.FreeInformation3);
                    default:
                        throw new BelnoRaConnectorException("Please, add key BelnoRaApiWorkHoursTable with correct value (FreeInformation1, ..., FreeInformation3) to configuration file in section configuration.appSettings.");
                }
            }
        }

        /// <summary>
        /// Each column number is found by name in the column enum of the configured table, and
        /// recomputed on every access. Only PrimaryKey is matched ignoring case; the other names
        /// must match exactly.
        /// </summary>
        private long WorkhourNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "PrimaryKey", true);

        /// <summary>
        /// The work hour's guid is kept in the table's first text column, so guid lookups filter on
        /// it.
        /// </summary>
        private long WorkhourGuidColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Text1");

        private long WorkhourEmployeeNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "EmployeeNo");

        /// <summary>
        /// This column is named after the configured department table, just as the next one is
        /// named after the project table.
        /// </summary>
        private long WorkhourDepartmentNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, DepartmentTable.ToString());

        private long WorkhourProjectNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, ProjectTable.ToString());

        private long WorkhourOrderNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "OrderNo");

        private long WorkhourOrderLineNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "OrderLineNo");

        private long WorkhourProductNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "ProductNo");

        private long WorkhourCustomerNoColumnNumber => (int)Enum.Parse(WorkhourColumnType, "CustomerNo");

        private long WorkhourDescriptionColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Text2");

        private long WorkhourInvoiceDescriptionColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Text3");

        private long WorkhourOvertimeNameColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Text4");

        /// <summary>
        /// The quantity and the price, cost and invoiced figures are spread over the numeric
        /// columns Value1 to Value8.
        /// </summary>
        private long WorkhourQuantityColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value1");

        private long WorkhourUnitPriceColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value2");

        private long WorkhourTotalPriceColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value3");

        private long WorkhourUnitCostColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value4");

        private long WorkhourTotalCostColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value5");

        private long WorkhourInvoicedQuantityColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value6");

        private long WorkhourTotalInvoicedPriceColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value7");

        private long WorkhourValueOfHoursColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Value8");

        /// <summary>
        /// The event date is kept in the first date column, apart from the changed date and time.
        /// </summary>
        private long WorkhourEventDateColumnNumber => (int)Enum.Parse(WorkhourColumnType, "Date1");

        private long WorkhourChangedDateColumnNumber => (int)Enum.Parse(WorkhourColumnType, "ChangedDate");

        private long WorkhourChangedTimeColumnNumber => (int)Enum.Parse(WorkhourColumnType, "ChangedTime");

        /// <summary>
        /// A null or empty guid returns null without opening a connection. Otherwise the row is
        /// matched on the guid text column, with no other filters.
        /// </summary>
        public Workhour GetWorkhourByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowSelection rowSetSelection = connection.UseTable(WorkhourTable).SelectRow();

                rowSetSelection.StringColumnValue(WorkhourGuidColumnNumber, ComparisonOperator.Equal, guid);

                return this.GetEntity(connection, rowSetSelection, AddWorkhourResultColumns, NewWorkhourFrom);
            }
        }

        /// <summary>
        /// An order number of 0 returns null, not an empty collection, so callers must handle null.
        /// </summary>
        public ICollection<Workhour> GetWorkhoursByOrderNo(long orderNo)
        {
            if (orderNo == 0)
            {
                return null;
            }
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                RowsSelection rowSetSelection = connection.UseTable(WorkhourTable).SelectRows();

                // All work-hour rows for the order are returned, with no date or type filtering.
                rowSetSelection.IntegerColumnValue(WorkhourOrderNoColumnNumber, ComparisonOperator.Equal, orderNo);

                return this.GetCollection(connection, rowSetSelection, AddWorkhourResultColumns, NewWorkhourFrom);
            }
        }

        #endregion
    }
}
