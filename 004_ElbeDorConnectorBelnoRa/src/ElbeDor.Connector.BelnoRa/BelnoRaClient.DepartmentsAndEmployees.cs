/*
 * Reads and writes departments and employee associates through the Visma business services
 * wrapper, as one part of the partial BelnoRaClient class. Each public operation opens its own
 * BelnoRaConnection, builds a row selection with filter conditions, and passes it with a
 * projection callback (AddDepartmentResultColumns or AddEmployeeResultColumns) and a mapper
 * (NewDepartmentFrom or NewEmployeeFrom) to shared helpers such as GetEntity, GetChangesSince,
 * GetCollection, AddEntity and UpdateEntity. Department column numbers come from parsing
 * configured or fixed names against DepartmentColumnType, so the department table can vary. The
 * optional do-not-transfer column links filtering, projection and mapping. Both the column name
 * and the value must be configured for that feature to work.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using ElbeDor.Connector.BelnoRa.Entities;
using Visma.BusinessModel;
using ElbeDor.Integrations.Configurations.BelnoRa;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        #region Department
        /// <summary>
        /// Resolves the changed-date column by parsing the name "ChangedDate" against
        /// DepartmentColumnType at every access. Enum.Parse throws if that enum has no such member.
        /// The changed-time and main-unit properties below follow the same pattern.
        /// </summary>
        private long DepartmentChangedDateColumnNumber
        {
            get
            {
                return (int)Enum.Parse(DepartmentColumnType, "ChangedDate");
            }
        }

        private long DepartmentChangedTimeColumnNumber
        {
            get
            {
                return (int)Enum.Parse(DepartmentColumnType, "ChangedTime");
            }
        }

        private long DepartmentMainUnitColumnNumber
        {
            get
            {
                return (int)Enum.Parse(DepartmentColumnType, "MainUnit");
            }
        }

        /// <summary>
        /// Gives the empty department number that matches the key column type: an empty string when
        /// numbers are strings, otherwise a boxed int 0.
        /// </summary>
        public object DepartmentNoNull
        {
            get
            {
                if (this.DepartmentNoColumnDataType.Equals(typeof(string)))
                {
                    return string.Empty;
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns null when no field name is configured, which turns the do-not-transfer feature
        /// off everywhere in this file. Otherwise it returns the column number of the configured
        /// enum member, such as Group1.
        /// </summary>
        private long? DepartmentDoNotTransferColumnNumber
        {
            get
            {
                try
                {
                    string departmentDoNotTransferPropertyName =
                    Configuration.BelnoRaApiDepartmentDoNotTransferFieldName;

                    // A null or empty name is the only case that yields null. Any other name must
                    // parse, or the catch below reports it.
                    if (string.IsNullOrEmpty(departmentDoNotTransferPropertyName))
                    {
                        return null;
                    }

                    return (int)Enum.Parse(DepartmentColumnType, departmentDoNotTransferPropertyName);
                }
                catch (Exception ex)
                {
                    // Any failure inside the try block is wrapped here, including reading
                    // Configuration and Enum.Parse rejecting an unknown name, so callers see one
                    // connector exception with the original as its inner exception.
                    throw new BelnoRaConnectorException(
                    "Please, add value for BelnoRaApiDepartmentDoNotTransferFieldName with correct value (e.g. Group1) to configuration.",
                    ex);
                }
            }
        }

        /// <summary>
        /// Parses the configured do-not-transfer value as a long. For example, "1" gives 1. The
        /// property never returns a default. It throws whenever the value is missing or is not a
        /// number.
        /// </summary>
        private long DepartmentDoNotTransferValue
        {
            get
            {
                long dontTransferValue;
                string dontTransferValueString = Configuration.BelnoRaApiDepartmentDoNotTransferValue;

                // The IsNullOrEmpty check comes first, so an empty setting falls through to the
                // error branches instead of being treated as zero.
                if (!string.IsNullOrEmpty(dontTransferValueString)
                && long.TryParse(dontTransferValueString, out dontTransferValue))
                {
                    return dontTransferValue;
                }

                // Picks the error message based on whether the field name is configured.
                // Evaluating DepartmentDoNotTransferColumnNumber here can itself throw if that
                // name is invalid.
                if (DepartmentDoNotTransferColumnNumber != null)
                {
                    throw new BelnoRaConnectorException("Please, add key BelnoRaApiDepartmentDoNotTransferValue with correct value (e.g. 1) to configuration file in section configuration.appSettings.");
                }

                throw new BelnoRaConnectorException("Please, do not use DepartmentDoNotTransferValue property when BelnoRaApiDepartmentDoNotTransferFieldName is not defined!");
            }
        }

        /// <summary>
        /// Returns departments whose changed date falls on or after the local date of fromUtc. Rows
        /// marked do-not-transfer are left out.
        /// </summary>
        public ICollection<Department> GetDepartmentsChangedSince(DateTime fromUtc)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.
                    UseTable(DepartmentTable).
                    SelectRows();

                // The comparison is on the date column only, so any row changed on that local day
                // passes, whatever its time. fromUtc is also handed to GetChangesSince. The long
                // date is cast to int for IntegerColumnValue.
                selection.IntegerColumnValue(
                    DepartmentChangedDateColumnNumber,
                    Visma.BusinessServices.Generic.ComparisonOperator.GreaterThanOrEqual,
                    (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                // Called after the date condition, because AddDepartmentFilters prefixes its
                // condition with And().
                AddDepartmentFilters(selection);

                // GetChangesSince receives the projection and mapping callbacks, and those decide
                // which columns are read and how each row becomes a Department.
                ICollection<Department> departments =
                    GetChangesSince(
                        connection,
                        selection,
                        fromUtc,
                        AddDepartmentResultColumns,
                        NewDepartmentFrom);

                return departments;
            }
        }

        /// <summary>
        /// Looks up one department by number. The runtime type of no must match the key column
        /// type: a string for a string column, and an int or long for an integer column.
        /// </summary>
        public Department GetDepartmentByNo(object no)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(DepartmentTable).
                    SelectRow();

                // A mismatch falls to the throw below. For example, passing int 5 when numbers are
                // strings throws instead of converting.
                if (DepartmentNoColumnDataType.Equals(typeof(string)) && no is string)
                {
                    selection.StringColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, (string)no);
                }
                else if ((DepartmentNoColumnDataType.Equals(typeof(int)) || DepartmentNoColumnDataType.Equals(typeof(long))) && (no is int || no is long))
                {
                    // A long is narrowed to int for the integer comparison. For example, long 12
                    // becomes 12.
                    selection.IntegerColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, Convert.ToInt32(no));
                }
                else
                {
                    throw new BelnoRaConnectorException("departmentno is not correct type");
                }

                // Passing true leaves out the do-not-transfer condition, so departments excluded
                // from change scans can still be found by number.
                AddDepartmentFilters(selection, true);

                Department department =
                    GetEntity(connection, selection, AddDepartmentResultColumns, NewDepartmentFrom);

                return department;
            }
        }

        /// <summary>
        /// Looks up one department by its GUID column. A null or empty GUID returns null without
        /// opening a connection.
        /// </summary>
        public Department GetDepartmentByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(DepartmentTable).
                    SelectRow();

                selection.StringColumnValue(DepartmentGuidColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, guid);

                AddDepartmentFilters(selection, true);

                Department department =
                    GetEntity(connection, selection, AddDepartmentResultColumns, NewDepartmentFrom);

                return department;
            }
        }

        /// <summary>
        /// Looks up a department from a string code and adapts it to the key column type. A null or
        /// empty code returns null.
        /// </summary>
        public Department GetDepartmentByCode(string no)
        {
            if (string.IsNullOrEmpty(no))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(DepartmentTable).
                    SelectRow();

                if (DepartmentNoColumnDataType.Equals(typeof(string)))
                {
                    selection.StringColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, no);
                }
                else
                {
                    long longno;
                    // With an integer key column, the code must parse as a long. For example, "12"
                    // filters on 12.
                    if (long.TryParse(no, out longno))
                    {
                        selection.IntegerColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, longno);
                    }
                    else
                    {
                        // A non-numeric code such as "A1" returns null before any query is made.
                        // Disposing the connection still runs through the using block.
                        return null;
                    }
                }

                AddDepartmentFilters(selection, true);

                Department department =
                    GetEntity(connection, selection, AddDepartmentResultColumns, NewDepartmentFrom);

                return department;
            }
        }

        /// <summary>
        /// Inserts a department. SetRowData here resolves to the Department overload and is called
        /// with adding set to true, so the key is written or suggested. AddDepartmentResultColumns
        /// and NewDepartmentFrom shape the returned entity.
        /// </summary>
        public Department AddDepartment(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException(nameof(department));
            }

            Department addedDepartment =
                AddEntity(
                    DepartmentTable,
                    department,
                    SetRowData,
                    AddDepartmentResultColumns,
                    NewDepartmentFrom);

            return addedDepartment;
        }

        /// <summary>
        /// Updates a department. UpdateEntity uses the Department overload of
        /// SetPrimaryKeyDataForUpdate to pick the row by number, and then uses SetRowData to write
        /// the other columns.
        /// </summary>
        public Department UpdateDepartment(Department department)
        {
            if (department == null)
            {
                throw new ArgumentNullException(nameof(department));
            }

            Department updatedDepartment =
                UpdateEntity(
                    DepartmentTable,
                    department,
                    this.SetPrimaryKeyDataForUpdate,
                    SetRowData,
                    AddDepartmentResultColumns,
                    NewDepartmentFrom);

            return updatedDepartment;
        }

        /// <summary>
        /// Adds the do-not-transfer exclusion to a selection unless includeDoNotTransfers is true.
        /// Nothing is added when the feature's column is not configured.
        /// </summary>
        private void AddDepartmentFilters(Visma.BusinessServices.Wrapper.SelectionBuilder selectionBuilder, bool includeDoNotTransfers = false)
        {
            if (!includeDoNotTransfers)
            {
                long? doNotTransferColumnNumber = DepartmentDoNotTransferColumnNumber;

                if (doNotTransferColumnNumber != null)
                {
                    // Keeps only rows whose column differs from the configured value. For example,
                    // with Group1 and value 1, rows with Group1 = 1 are left out.
                    // DepartmentDoNotTransferValue throws here if the value setting is missing.
                    selectionBuilder.
                    And().
                    IntegerColumnValue(doNotTransferColumnNumber.Value, Visma.BusinessServices.Generic.ComparisonOperator.NotEqual, DepartmentDoNotTransferValue);
                }
            }
        }

        /// <summary>
        /// Picks the row to update by department number. For string keys, department.No must hold a
        /// string, otherwise the cast throws. For integer keys, it is converted to int.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(
            Visma.BusinessServices.Wrapper.RowSelection rowSelection,
            Department department)
        {
            if (this.DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                rowSelection.
                    StringColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, (string)department.No);
            }
            else
            {
                rowSelection.
                IntegerColumnValue(DepartmentNoColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, Convert.ToInt32(department.No));
            }
        }

        /// <summary>
        /// Lists the columns every department query reads back. These must cover every column that
        /// NewDepartmentFrom reads.
        /// </summary>
        private void AddDepartmentResultColumns(Visma.BusinessServices.Wrapper.RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();

            projection.AddColumn(DepartmentNoColumnNumber);
            projection.AddColumn(DepartmentGuidColumnNumber);
            projection.AddColumn(DepartmentNameColumnNumber);
            projection.AddColumn(DepartmentCurrencyNoColumnNumber);
            projection.AddColumn(DepartmentChangedDateColumnNumber);
            projection.AddColumn(DepartmentChangedTimeColumnNumber);
            projection.AddColumn(DepartmentMainUnitColumnNumber);

            // The do-not-transfer column is projected only when configured, which matches
            // NewDepartmentFrom reading it under the same condition.
            long? doNotTransferColumnNumber = DepartmentDoNotTransferColumnNumber;

            if (doNotTransferColumnNumber != null)
            {
                projection.AddColumn(doNotTransferColumnNumber.Value);
            }
        }

        /// <summary>
        /// Builds a Department from one result row, reading the number and parent number with the
        /// getter that matches the key column type.
        /// </summary>
        private Department NewDepartmentFrom(Visma.BusinessServices.Generic.ResultRow resultRow)
        {
            Department department = new Department();

            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                department.No = resultRow.GetStringValue(DepartmentNoColumnNumber);
            }
            else
            {
                department.No = resultRow.GetIntegerValue(DepartmentNoColumnNumber);
            }

            department.Guid = resultRow.GetStringValue(DepartmentGuidColumnNumber);
            department.Name = resultRow.GetStringValue(DepartmentNameColumnNumber);
            department.CurrencyNo = resultRow.GetIntegerValue(DepartmentCurrencyNoColumnNumber);
            // The changed date and the changed time are separate columns, and both are passed so
            // one DateTime can be built from them.
            department.ChangedDateTime = resultRow.GetDateTimeUtc(DepartmentChangedDateColumnNumber, DepartmentChangedTimeColumnNumber);

            // The main-unit column holds a parent department number, so it is read using the same
            // type rule as No.
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                department.ParentNo = resultRow.GetStringValue(DepartmentMainUnitColumnNumber);
            }
            else
            {
                department.ParentNo = resultRow.GetIntegerValue(DepartmentMainUnitColumnNumber);
            }

            long? doNotTransferColumnNumber = DepartmentDoNotTransferColumnNumber;

            // Defaults to true, so every department syncs when the feature is off. Otherwise, a
            // row whose column equals the configured value gets false. For example, with value 1,
            // a row holding 1 gets false.
            department.SyncToDalveren = true;
            if (doNotTransferColumnNumber != null)
            {
                department.SyncToDalveren = resultRow.GetIntegerValue(doNotTransferColumnNumber.Value) != DepartmentDoNotTransferValue;
            }

            return department;
        }

        /// <summary>
        /// Writes department fields into a row for insert or update. The key column is touched only
        /// when adding, so an update never rewrites the department number.
        /// </summary>
        private void SetRowData(Visma.BusinessServices.Wrapper.Row row, Department department, bool adding)
        {
            // When adding a string key, NoAsString must be non-empty, otherwise the insert is
            // refused with an exception. Integer keys are not taken from the entity.
            if (adding)
            {
                if (DepartmentNoColumnDataType.Equals(typeof(string)))
                {
                    if ((department.NoAsString ?? "").Length > 0)
                    {
                        row.SetStringValue(DepartmentNoColumnNumber, department.NoAsString);
                    }
                    else
                    {
                        throw new BelnoRaConnectorException("");
                    }
                }
                else
                {
                    // For integer keys, the row is asked to suggest the number instead of using
                    // department.No.
                    row.SuggestValue(DepartmentNoColumnNumber);
                }
            }

            // These three columns are written on both add and update, so null or default values in
            // the entity overwrite the stored ones.
            row.SetStringValue(DepartmentGuidColumnNumber, department.Guid);
            row.SetStringValue(DepartmentNameColumnNumber, department.Name);
            row.SetIntegerValue(DepartmentCurrencyNoColumnNumber, department.CurrencyNo);

            // When ParentNo does not have the type the column expects, including null, an empty
            // string is written for string columns. For integer columns, 0 is written in that
            // case.
            if (DepartmentNoColumnDataType.Equals(typeof(string)))
            {
                if (department.ParentNo is string)
                {
                    row.SetStringValue(DepartmentMainUnitColumnNumber, Convert.ToString(department.ParentNo));
                }
                else
                {
                    row.SetStringValue(DepartmentMainUnitColumnNumber, string.Empty);
                }
            }
            else
            {
                // Both int and long parents are accepted and narrowed to int. For example, long 7
                // writes 7.
                if (department.ParentNo is long || department.ParentNo is int)
                {
                    row.SetIntegerValue(DepartmentMainUnitColumnNumber, Convert.ToInt32(department.ParentNo));
                }
                else
                {
                    row.SetIntegerValue(DepartmentMainUnitColumnNumber, 0);
                }
            }
        }
        #endregion

        #region Employee
        /// <summary>
        /// Maps the configured DepartmentTable value to a fixed column number, which
        /// AddEmployeeResultColumns projects from the Associate table. Only the twelve listed
        /// values are supported.
        /// </summary>
        private long EmployeeOrgUnitColumnNumber
        {
            get
            {
                switch (DepartmentTable)
                {
                    case T.OrgUnit1:
                        return 4053;

                    case T.OrgUnit2:
                        return 4054;

                    case T.OrgUnit3:
                        return 4055;

                    case T.OrgUnit4:
                        return 4056;

                    case T.OrgUnit5:
                        return 4057;

                    case T.OrgUnit6:
                        return 4058;

                    case T.OrgUnit7:
                        return 9486;

                    case T.OrgUnit8:
                        return 9487;

                    case T.OrgUnit9:
                        return 9488;

                    case T.OrgUnit10:
                        return 9489;

                    case T.OrgUnit11:
                        return 9490;

                    case T.OrgUnit12:
                        return 9491;

                    // Any other DepartmentTable value throws. Because AddEmployeeResultColumns
                    // reads this property, every employee query fails until the setting is
                    // corrected.
                    default:
                        throw new BelnoRaConnectorException("Please, add key BelnoRaApiDepartment with correct value (OrgUnit1, ..., OrgUnit12) to configuration file in section configuration.appSettings.");
                }
            }
        }

        /// <summary>
        /// Resolves the employee GUID column by parsing the configured field name, such as Inf2,
        /// against Visma.BusinessModel.C.Associate.
        /// </summary>
        private long EmployeeGuidColumnNumber
        {
            get
            {
                try
                {
                    string employeeGuidPropertyName =
                        Configuration.BelnoRaApiEmployeeGUIDFieldName;

                    // There is no empty check here, so a missing name makes Enum.Parse throw, and
                    // the catch below wraps that failure.
                    return (int)Enum.Parse(typeof(Visma.BusinessModel.C.Associate), employeeGuidPropertyName);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException(
                        "Please, add value for BelnoRaApiEmployeeGUIDFieldName with correct value (e.g. Inf2) to configuration.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Returns employees matching AddEmployeeFilter whose column 4127 is on or after the local
        /// date of fromUtc.
        /// </summary>
        public ICollection<Employee> GetEmployeesChangedSince(DateTime fromUtc)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRows();

                AddEmployeeFilter(selection);

                // The date condition comes after the employee filter and is chained with And(). It
                // is a date-only comparison, like the department version.
                selection.
                    And().
                    IntegerColumnValue(
                        4127L,
                        Visma.BusinessServices.Generic.ComparisonOperator.GreaterThanOrEqual,
                        (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                ICollection<Employee> employees =
                    GetChangesSince(connection, selection, fromUtc, AddEmployeeResultColumns, NewEmployeeFrom);

                return employees;
            }
        }

        /// <summary>
        /// Returns filtered employees whose inactive column equals AssociateActiveValue.
        /// </summary>
        public ICollection<Employee> GetActiveEmployeeAssociates()
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRows();

                AddEmployeeFilter(selection);

                selection.
                    And().
                    IntegerColumnValue(AssociateInactiveColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, AssociateActiveValue);

                ICollection<Employee> employees =
                    GetCollection(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employees;
            }
        }

        /// <summary>
        /// Returns every associate that passes AddEmployeeFilter, with no date or activity
        /// condition.
        /// </summary>
        public ICollection<Employee> GetAllEmployeeAssociates()
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRows();

                AddEmployeeFilter(selection);

                ICollection<Employee> employees =
                    GetCollection(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employees;
            }
        }

        /// <summary>
        /// Finds one filtered employee whose column 4028 equals associateNo. The long is cast to
        /// int for the integer comparison.
        /// </summary>
        public Employee GetEmployeeByAssociateNo(long associateNo)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRow();

                AddEmployeeFilter(selection);

                selection.
                    And().
                    IntegerColumnValue(4028L,
                        Visma.BusinessServices.Generic.ComparisonOperator.Equal,
                        (int)associateNo);

                Employee employee =
                    GetEntity(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employee;
            }
        }

        /// <summary>
        /// Finds one employee by column 4047.
        /// </summary>
        public Employee GetEmployeeByEmployeeNo(long employeeNo)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRow();

                // Only this condition restricts the lookup. AddEmployeeFilter is not applied here,
                // unlike the other employee lookups.
                selection.IntegerColumnValue(4047L,
                        Visma.BusinessServices.Generic.ComparisonOperator.Equal,
                        (int)employeeNo);

                Employee employee =
                    GetEntity(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employee;
            }
        }

        /// <summary>
        /// Finds one filtered employee by the configured GUID column. A null or empty GUID returns
        /// null without opening a connection.
        /// </summary>
        public Employee GetEmployeeByGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRow();

                AddEmployeeFilter(selection);

                selection.
                    And().
                    StringColumnValue(EmployeeGuidColumnNumber,
                        Visma.BusinessServices.Generic.ComparisonOperator.Equal, guid);

                Employee employee =
                    GetEntity(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employee;
            }
        }

        /// <summary>
        /// Finds one filtered employee by an exact string match on column 4029. A null or empty
        /// name returns null without opening a connection.
        /// </summary>
        public Employee GetEmployeeByName(string employeeName)
        {
            if (string.IsNullOrEmpty(employeeName))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRow();

                AddEmployeeFilter(selection);

                selection.
                    And().
                    StringColumnValue(4029L,
                        Visma.BusinessServices.Generic.ComparisonOperator.Equal, employeeName);

                Employee employee =
                    GetEntity(connection, selection, AddEmployeeResultColumns, NewEmployeeFrom);

                return employee;
            }
        }

        /// <summary>
        /// Inserts an associate. Here SetRowData resolves to the overload that takes an Employee.
        /// </summary>
        public Employee AddEmployee(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException(nameof(employee));
            }

            Employee addedEmployee =
                AddEntity(
                    T.Associate,
                    employee,
                    SetRowData,
                    AddEmployeeResultColumns,
                    NewEmployeeFrom);

            return addedEmployee;
        }

        /// <summary>
        /// Updates an associate. The Employee overload of SetPrimaryKeyDataForUpdate picks the row
        /// by column 4028.
        /// </summary>
        public Employee UpdateEmployee(Employee employee)
        {
            if (employee == null)
            {
                throw new ArgumentNullException(nameof(employee));
            }

            Employee updatedEmployee =
                UpdateEntity(
                    T.Associate,
                    employee,
                    this.SetPrimaryKeyDataForUpdate,
                    SetRowData,
                    AddEmployeeResultColumns,
                    NewEmployeeFrom);

            return updatedEmployee;
        }

        /// <summary>
        /// Marks one associate inactive by setting the inactive column on the row found by column
        /// 4028. No entity is read back.
        /// </summary>
        public void DisableEmployee(int associateNo)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                var selection = connection.
                    UseTable(T.Associate).
                    SelectRow();

                selection.
                    IntegerColumnValue(4028L, Visma.BusinessServices.Generic.ComparisonOperator.Equal, associateNo);

                // The value is set on the selected row before Dispatch, because nothing is sent
                // until Dispatch runs.
                selection.Row.SetIntegerValue(AssociateInactiveColumnNumber, AssociateInactiveValue);

                // Dispatch sends the queued selection and update in one request on this
                // connection.
                var response = connection.Dispatch();

                // If any operation failed, the call throws with the reason taken from the
                // response. Otherwise the method returns without a result.
                if (!response.AllSucceeded)
                {
                    string reason = GetErrorReason(response);

                    throw new BelnoRaConnectorException(string.Format("Disabling of employee failed. Reason: {0}", reason));
                }
            }
        }

        /// <summary>
        /// Picks the associate row to update where column 4028 equals employee.AssociateNo.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(
            Visma.BusinessServices.Wrapper.RowSelection rowSelection,
            Employee employee)
        {
            rowSelection.
                IntegerColumnValue(4028L, Visma.BusinessServices.Generic.ComparisonOperator.Equal, employee.AssociateNo);
        }

        /// <summary>
        /// Lists the Associate columns every employee query reads back. These include the
        /// configured GUID column, the org-unit column chosen by DepartmentTable, the inactive
        /// column and a two-argument column pair.
        /// </summary>
        private void AddEmployeeResultColumns(Visma.BusinessServices.Wrapper.RowSet rowSet)
        {
            var projection = rowSet.ProjectColumns();

            // Reading EmployeeGuidColumnNumber here means a bad GUID field setting makes every
            // employee query throw.
            projection.AddColumn(EmployeeGuidColumnNumber);
            projection.AddColumn(4028L);
            projection.AddColumn(4047L);
            projection.AddColumn(6476L);
            // The column projected here changes with DepartmentTable and throws for unsupported
            // tables.
            projection.AddColumn(EmployeeOrgUnitColumnNumber);
            projection.AddColumn(4037L);
            projection.AddColumn(4039L);
            projection.AddColumn(4048L);
            projection.AddColumn(4029L);
            projection.AddColumn(4030L);
            projection.AddColumn(4031L);
            projection.AddColumn(4032L);
            projection.AddColumn(4033L);
            projection.AddColumn(4034L);
            projection.AddColumn(4035L);
            projection.AddColumn(4036L);
            projection.AddColumn(678L, 550L);
            projection.AddColumn(4040L);
            projection.AddColumn(AssociateInactiveColumnNumber);
            projection.AddColumn(4127L);
            projection.AddColumn(4128L);
        }
        #endregion
    }
}
