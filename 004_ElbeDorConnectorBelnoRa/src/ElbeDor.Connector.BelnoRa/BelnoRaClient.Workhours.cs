/*
 * Maps workhour entities to and from rows of the workhour table and hands them to the shared
 * AddEntity and UpdateEntity routines as callbacks. AddWorkhour and UpdateWorkhour reject null
 * input, then pass the table, the entity and callbacks that fill a row, project the result columns
 * and build a new entity from the returned row. UpdateWorkhour also passes a callback that selects
 * the target row by its Guid. Department and project numbers are read and written as text or as
 * integers, depending on DepartmentNoColumnDataType and ProjectNoColumnDataType, so the entity
 * carries them untyped.
 */
using System;
using System.Collections.Generic;
using Visma.BusinessServices.Wrapper;
using Visma.BusinessModel;
using Entities = ElbeDor.Connector.BelnoRa.Entities;
using ElbeDor.Connector.BelnoRa.Entities;
using Visma.BusinessServices.Generic;

namespace ElbeDor.Connector.BelnoRa
{
    /// <summary>
    /// Client class for communicating with BelnoRa API.
    /// Handles all communication between CRM and Visma.
    /// </summary>
    public partial class BelnoRaClient : VismaClient, IBelnoRaClient
    {
        #region Workhours

        /// <summary>
        /// Adds Workhour
        /// </summary>
        /// <param name="workhour"></param>
        /// <exception cref="BelnoRaConnectorException"></exception>
        /// <returns>The workhour that was added including info about the inserted workhour.</returns>
        public Entities.Workhour AddWorkhour(Entities.Workhour workhour)
        {
            if (workhour == null)
            {
                throw new ArgumentNullException("workhour");
            }

            // Passes NewWorkhourFrom as the factory for the result, and it always creates a fresh
            // Workhour rather than filling in the argument.
            return AddEntity(WorkhourTable, workhour, SetRowData, AddWorkhourResultColumns, NewWorkhourFrom);
        }

        /// <summary>
        /// Updates workhour.
        /// </summary>
        /// <param name="workhour">Workhour to be updated</param>
        /// <returns>Updated workhour.</returns>
        public Entities.Workhour UpdateWorkhour(Entities.Workhour workhour)
        {
            if (workhour == null)
            {
                throw new ArgumentNullException("workhour");
            }

            // Unlike adding, this also passes SetPrimaryKeyDataForUpdate so the row is chosen by
            // Guid. SetRowData writes No only when its adding flag is set, so with adding false
            // the stored No is not overwritten.
            return UpdateEntity(WorkhourTable, workhour, SetPrimaryKeyDataForUpdate, SetRowData, AddWorkhourResultColumns, NewWorkhourFrom);
        }

        /// <summary>
        /// Matches the target row on Guid equality only, so the entity's Guid must be the one
        /// already stored; No plays no part in finding the row.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Entities.Workhour workhour)
        {
            rowSelection.StringColumnValue(WorkhourGuidColumnNumber, Visma.BusinessServices.Generic.ComparisonOperator.Equal, workhour.Guid);
        }

        /// <summary>
        /// Projects the same 22 columns that NewWorkhourFrom reads from the returned row, so a
        /// column added to one list must also be added to the other.
        /// </summary>
        private void AddWorkhourResultColumns(RowSet workhourRow)
        {
            Projection projectColumns = workhourRow.ProjectColumns();
            projectColumns.AddColumn(WorkhourNoColumnNumber);
            projectColumns.AddColumn(WorkhourGuidColumnNumber);
            projectColumns.AddColumn(WorkhourDescriptionColumnNumber);
            projectColumns.AddColumn(WorkhourInvoiceDescriptionColumnNumber);
            projectColumns.AddColumn(WorkhourOvertimeNameColumnNumber);
            projectColumns.AddColumn(WorkhourDepartmentNoColumnNumber);
            projectColumns.AddColumn(WorkhourProjectNoColumnNumber);
            projectColumns.AddColumn(WorkhourCustomerNoColumnNumber);
            projectColumns.AddColumn(WorkhourEmployeeNoColumnNumber);
            projectColumns.AddColumn(WorkhourOrderNoColumnNumber);
            projectColumns.AddColumn(WorkhourProductNoColumnNumber);
            projectColumns.AddColumn(WorkhourQuantityColumnNumber);
            projectColumns.AddColumn(WorkhourInvoicedQuantityColumnNumber);
            projectColumns.AddColumn(WorkhourUnitCostColumnNumber);
            projectColumns.AddColumn(WorkhourUnitPriceColumnNumber);
            projectColumns.AddColumn(WorkhourTotalCostColumnNumber);
            projectColumns.AddColumn(WorkhourTotalPriceColumnNumber);
            projectColumns.AddColumn(WorkhourTotalInvoicedPriceColumnNumber);
            projectColumns.AddColumn(WorkhourValueOfHoursColumnNumber);
            projectColumns.AddColumn(WorkhourEventDateColumnNumber);
            projectColumns.AddColumn(WorkhourChangedDateColumnNumber);
            projectColumns.AddColumn(WorkhourChangedTimeColumnNumber);
        }

        /// <summary>
        /// Builds a new Workhour from a returned row, reading each column with the getter that
        /// matches its stored type.
        /// </summary>
        private Entities.Workhour NewWorkhourFrom(ResultRow resultRow)
        {
            var workhour = new Entities.Workhour();

            workhour.No = resultRow.GetIntegerValue(WorkhourNoColumnNumber);
            workhour.Guid = resultRow.GetStringValue(WorkhourGuidColumnNumber);
            workhour.Description = resultRow.GetStringValue(WorkhourDescriptionColumnNumber);
            workhour.InvoiceDescription = resultRow.GetStringValue(WorkhourInvoiceDescriptionColumnNumber);
            workhour.OvertimeName = resultRow.GetStringValue(WorkhourOvertimeNameColumnNumber);

            // The department column can be text or an integer, as DepartmentNoColumnDataType says,
            // so DepartmentNo ends up holding either a string or the integer value as read.
            if (DepartmentNoColumnDataType == typeof(string))
            {
                workhour.DepartmentNo = resultRow.GetStringValue(WorkhourDepartmentNoColumnNumber);
            }
            else
            {
                workhour.DepartmentNo = resultRow.GetIntegerValue(WorkhourDepartmentNoColumnNumber);
            }
            if (ProjectNoColumnDataType == typeof(string))
            {
                workhour.ProjectNo = resultRow.GetStringValue(WorkhourProjectNoColumnNumber);
            }
            else
            {
                workhour.ProjectNo = resultRow.GetIntegerValue(WorkhourProjectNoColumnNumber);
            }
            workhour.CustomerNo = resultRow.GetIntegerValue(WorkhourCustomerNoColumnNumber);
            workhour.EmployeeNo = resultRow.GetIntegerValue(WorkhourEmployeeNoColumnNumber);
            workhour.OrderNo = resultRow.GetIntegerValue(WorkhourOrderNoColumnNumber);
            workhour.ProductNo = resultRow.GetStringValue(WorkhourProductNoColumnNumber);
            workhour.Quantity = resultRow.GetDecimalValue(WorkhourQuantityColumnNumber);
            workhour.InvoicedQuantity = resultRow.GetDecimalValue(WorkhourInvoicedQuantityColumnNumber);
            workhour.UnitCost = resultRow.GetDecimalValue(WorkhourUnitCostColumnNumber);
            workhour.UnitPrice = resultRow.GetDecimalValue(WorkhourUnitPriceColumnNumber);
            workhour.TotalCost = resultRow.GetDecimalValue(WorkhourTotalCostColumnNumber);
            workhour.TotalPrice = resultRow.GetDecimalValue(WorkhourTotalPriceColumnNumber);
            workhour.TotalInvoicedPrice = resultRow.GetDecimalValue(WorkhourTotalInvoicedPriceColumnNumber);
            workhour.ValueOfHours = resultRow.GetDecimalValue(WorkhourValueOfHoursColumnNumber);
            // The event date is stored as an integer and converted by BelnoRaUtil.ToDateTime. When
            // that yields null, GetValueOrDefault leaves EventDate at the default DateTime value
            // instead of failing.
            workhour.EventDate = BelnoRaUtil.ToDateTime(resultRow.GetIntegerValue(WorkhourEventDateColumnNumber)).GetValueOrDefault();
            // Combines the separate changed-date and changed-time integer columns into one UTC
            // value, which may be null.
            workhour.ChangedDateTime = resultRow.GetDateTimeUtc(WorkhourChangedDateColumnNumber, WorkhourChangedTimeColumnNumber);

            return workhour;
        }

        /// <summary>
        /// Copies the entity into a row. The adding flag decides only whether No is written; every
        /// other column listed here is written on both add and update.
        /// </summary>
        private void SetRowData(Row row, Entities.Workhour workhour, bool adding)
        {
            if (adding)
            {
                row.SetIntegerValue(WorkhourNoColumnNumber, workhour.No);
            }

            row.SetStringValue(WorkhourGuidColumnNumber, workhour.Guid);
            row.SetIntegerValue(WorkhourCustomerNoColumnNumber, workhour.CustomerNo);
            row.SetStringValue(WorkhourDescriptionColumnNumber, workhour.Description);
            row.SetStringValue(WorkhourInvoiceDescriptionColumnNumber, workhour.InvoiceDescription);
            row.SetStringValue(WorkhourOvertimeNameColumnNumber, workhour.OvertimeName);
            row.SetIntegerValue(WorkhourEmployeeNoColumnNumber, workhour.EmployeeNo);
            row.SetIntegerValue(WorkhourEventDateColumnNumber, BelnoRaUtil.ToDateLong(workhour.EventDate));
            row.SetIntegerValue(WorkhourOrderNoColumnNumber, workhour.OrderNo);
            row.SetStringValue(WorkhourProductNoColumnNumber, workhour.ProductNo);
            row.SetDecimalValue(WorkhourQuantityColumnNumber, workhour.Quantity);
            row.SetDecimalValue(WorkhourInvoicedQuantityColumnNumber, workhour.InvoicedQuantity);
            row.SetDecimalValue(WorkhourUnitCostColumnNumber, workhour.UnitCost);
            row.SetDecimalValue(WorkhourTotalCostColumnNumber, workhour.TotalCost);
            row.SetDecimalValue(WorkhourUnitPriceColumnNumber, workhour.UnitPrice);
            row.SetDecimalValue(WorkhourTotalPriceColumnNumber, workhour.TotalPrice);
            row.SetDecimalValue(WorkhourTotalInvoicedPriceColumnNumber, workhour.TotalInvoicedPrice);
            row.SetDecimalValue(WorkhourValueOfHoursColumnNumber, workhour.ValueOfHours);

            // When the column is text, only a string DepartmentNo is written, and any other value,
            // including null or a number, becomes an empty string. When the column is an integer,
            // a long or int is written through Convert.ToInt32, which throws OverflowException for
            // a long outside int range, and anything else becomes 0. For example, an integer
            // column with DepartmentNo "12" is written as 0.
            if (DepartmentNoColumnDataType == typeof(string))
            {
                if (workhour.DepartmentNo is string)
                {
                    row.SetStringValue(WorkhourDepartmentNoColumnNumber, (string)workhour.DepartmentNo);
                }
                else
                {
                    row.SetStringValue(WorkhourDepartmentNoColumnNumber, string.Empty);
                }
            }
            else
            {
                if (workhour.DepartmentNo is long || workhour.DepartmentNo is int)
                {
                    row.SetIntegerValue(WorkhourDepartmentNoColumnNumber, Convert.ToInt32(workhour.DepartmentNo));
                }
                else
                {
                    row.SetIntegerValue(WorkhourDepartmentNoColumnNumber, 0);
                }
            }

            // Follows the same rules as the department number: with an integer column, ProjectNo
            // 7L is written as 7, while ProjectNo "7" or null is written as 0.
            if (ProjectNoColumnDataType == typeof(string))
            {
                if (workhour.ProjectNo is string)
                {
                    row.SetStringValue(WorkhourProjectNoColumnNumber, (string)workhour.ProjectNo);
                }
                else
                {
                    row.SetStringValue(WorkhourProjectNoColumnNumber, string.Empty);
                }
            }
            else
            {
                if (workhour.ProjectNo is long || workhour.ProjectNo is int)
                {
                    row.SetIntegerValue(WorkhourProjectNoColumnNumber, Convert.ToInt32(workhour.ProjectNo));
                }
                else
                {
                    row.SetIntegerValue(WorkhourProjectNoColumnNumber, 0);
                }
            }
        }

        #endregion
        #region Delegates

        /// <summary>
        /// Callback shapes for the shared entity routines: fill a row with the add flag, pick the
        /// result columns, build an entity from a result row, and select the row to change.
        /// </summary>
        private delegate void SetRowDataFromEntity<TYPE>(Row row, TYPE entity, bool adding);
        private delegate void AddResultColumns<TYPE>(RowSet row);
        private delegate TYPE NewEntityFrom<TYPE>(ResultRow resultRow);
        private delegate void SetPrimaryKeyDataForEntity<TYPE>(RowSelection rowSelection, TYPE entity);

        #endregion

        /// <summary>
        /// Private holder of a product number with its unit price and unit cost, kept as public
        /// fields on a BelnoRaEntity.
        /// </summary>
        private class ProductPrice : BelnoRaEntity
        {
            public string No;
            public decimal UnitPrice;
            public decimal UnitCost;
        }
    }
}
