/*
 * Looks up auto-invoice operators by number or by code. Each lookup builds a single-row selection
 * on its own connection and hands it to the shared GetEntity helper. The helper projects the
 * columns listed in AddAutoInvoiceOperatorResultColumns and maps the one returned row through
 * NewAutoInvoiceOperatorFrom. The client also reports support for this entity unconditionally.
 */
namespace ElbeDor.Connector.BelnoRa
{
    using System.ServiceModel;
    using Visma.BusinessModel;
    using C = Visma.BusinessModel.C;
    using Visma.BusinessServices.Generic;
    using Visma.BusinessServices.Wrapper;
    using ElbeDor.Connector.BelnoRa.Entities;
    using ElbeDor.Integration;

    public partial class BelnoRaClient
    {
        #region IBelnoRaClient
        /// <summary>
        /// The getter is a constant, so support never depends on configuration.
        /// </summary>
        public bool IsAutoInvoiceOperatorSupported
        {
            get { return true;}
        }
        #endregion

        #region IBelnoRaAutoInvoiceOperatorClient
        public AutoInvoiceOperator GetAutoInvoiceOperatorByNo(long no)
        {
            // A zero number returns null without connecting.
            if (no == 0)
            {
                return null;
            }
            
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(Visma.BusinessModel.T.AutoInvoiceOperator).SelectRow();
                // The number is cast to int, so values outside the 32-bit range cannot be matched.
                rowSelection.IntegerColumnValue(Visma.BusinessModel.C.AutoInvoiceOperator.No, ComparisonOperator.Equal, (int)no);
                return this.GetEntity(connection, rowSelection, this.AddAutoInvoiceOperatorResultColumns, this.NewAutoInvoiceOperatorFrom);
            }
        }

        public AutoInvoiceOperator GetAutoInvoiceOperatorByCode(string code)
        {
            // A null or empty code returns null without connecting.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(Visma.BusinessModel.T.AutoInvoiceOperator).SelectRow();
                rowSelection.StringColumnValue(Visma.BusinessModel.C.AutoInvoiceOperator.Code, ComparisonOperator.Equal, code);
                // Returns null when no operator, or more than one, has this code.
                return this.GetEntity(connection, rowSelection, this.AddAutoInvoiceOperatorResultColumns, this.NewAutoInvoiceOperatorFrom);
            }
        }
        #endregion

        #region AutoInvoiceOperator Entities handling
        private void AddAutoInvoiceOperatorResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();
            projection.AddColumn(C.AutoInvoiceOperator.No);
            projection.AddColumn(C.AutoInvoiceOperator.Description);
            projection.AddColumn(C.AutoInvoiceOperator.Code);
            // The date and time columns are projected together because the mapper combines them
            // into one UTC change time.
            projection.AddColumn(C.AutoInvoiceOperator.TimestampChangedDate);
            projection.AddColumn(C.AutoInvoiceOperator.TimestampChangedTime);
        }

        /// <summary>
        /// The Description column is mapped into Name.
        /// </summary>
        private AutoInvoiceOperator NewAutoInvoiceOperatorFrom(ResultRow resultRow)
        {
            return new AutoInvoiceOperator
            {
                No = resultRow.GetIntegerValue(C.AutoInvoiceOperator.No),
                Name = resultRow.GetStringValue(C.AutoInvoiceOperator.Description),
                Code = resultRow.GetStringValue(C.AutoInvoiceOperator.Code),
                ChangedDateTime = resultRow.GetDateTimeUtc(C.AutoInvoiceOperator.TimestampChangedDate, C.AutoInvoiceOperator.TimestampChangedTime)
            };
        }
        #endregion
    }
}
