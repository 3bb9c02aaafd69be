/*
 * Looks up one account number series by its number and turns the single matching row into an
 * AccountNoSeries entity. The method hands two callbacks to the shared GetEntity helper.
 * AddAccountNoSeriesResultColumns chooses which columns the request returns, and
 * NewAccountNoSeriesFrom maps the returned row. A result is produced only when exactly one row
 * comes back.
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
        #region IBelnoRaAccountNoSeriesClient
        public AccountNoSeries GetAccountNoSeriesByNo(long no)
        {
            // A zero number returns null at once, without opening a connection.
            if (no == 0)
            {
                return null;
            }

            // The connection is disposed when the using block ends, after GetEntity has dispatched
            // the request and mapped the row.
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(Visma.BusinessModel.T.AccountNoSerie).SelectRow();
                rowSelection.IntegerColumnValue(Visma.BusinessModel.C.AccountNoSeries.No, ComparisonOperator.Equal, no);
                return this.GetEntity(connection, rowSelection, this.AddAccountNoSeriesResultColumns, this.NewAccountNoSeriesFrom);
            }
        }
        #endregion

        #region Account_No_Series Entities handling
        private void AddAccountNoSeriesResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();
            projection.AddColumn(C.AccountNoSeries.No);
            projection.AddColumn(C.AccountNoSeries.FromNo);
            projection.AddColumn(C.AccountNoSeries.ToNo);
            // Both the date part and the time part are projected because NewAccountNoSeriesFrom
            // combines them into one UTC change time.
            projection.AddColumn(C.AccountNoSeries.TimestampChangedDate);
            projection.AddColumn(C.AccountNoSeries.TimestampChangedTime);
        }

        private AccountNoSeries NewAccountNoSeriesFrom(ResultRow resultRow)
        {
            // No becomes PrimaryKey, and the series bounds are copied as plain integers.
            return new AccountNoSeries
            {
                PrimaryKey = resultRow.GetIntegerValue(C.AccountNoSeries.No),
                FromNo = resultRow.GetIntegerValue(C.AccountNoSeries.FromNo),
                ToNo = resultRow.GetIntegerValue(C.AccountNoSeries.ToNo),
                ChangedDateTime = resultRow.GetDateTimeUtc(C.AccountNoSeries.TimestampChangedDate, C.AccountNoSeries.TimestampChangedTime)
            };
        }
        #endregion
    }
}
