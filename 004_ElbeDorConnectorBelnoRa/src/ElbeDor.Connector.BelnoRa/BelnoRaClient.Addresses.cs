/*
 * Reads, adds and updates rows of the associate address table. Every read starts from
 * AddAddressFilter, and each further condition is joined to it with And. The address GUID and
 * billing flag are not fixed columns: they reuse the column numbers configured for customers. Adds
 * and updates go through the generic AddEntity and UpdateEntity helpers. These take SetRowData for
 * writing and AddAddressResultColumns plus NewAddressFrom for reading the stored row back.
 */
namespace ElbeDor.Connector.BelnoRa
{
    using System;
    using System.Collections.Generic;
    using Visma.BusinessModel;
    using Visma.BusinessServices.Generic;
    using Visma.BusinessServices.Wrapper;
    using ElbeDor.Connector.BelnoRa.Entities;

    public partial class BelnoRaClient
    {
        #region IBelnoRaAddressClient
        /// <summary>
        /// Selects addresses by change date on the server, then lets GetChangesSince drop rows
        /// whose full change timestamp falls before the rounded-down fromUtc.
        /// </summary>
        public ICollection<Address> GetAddressesChangedSince(long? customerAssociateNo, DateTime fromUtc)
        {
            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowsSelection rowsSelection = connection.UseTable(Visma.BusinessModel.T.Associate_Address).SelectRows();
                this.AddAddressFilter(rowsSelection);
                // A null customer number means addresses of all customers are returned.
                if (customerAssociateNo != null)
                {
                    rowsSelection.And();
                    // The customer number is cast to int, so it must fit in 32 bits.
                    rowsSelection.IntegerColumnValue(Visma.BusinessModel.C.Address.Customer_Associate_No, ComparisonOperator.Equal, (int)customerAssociateNo.Value);
                }

                rowsSelection.And();
                // The server-side condition compares only dates, so it returns the whole day of
                // fromUtc. The finer time cut happens after mapping, in GetChangesSince.
                rowsSelection.IntegerColumnValue(Visma.BusinessModel.C.Address.Timestamp_Changed_Date, ComparisonOperator.GreaterThanOrEqual, (int)BelnoRaUtil.ToLocalDateLong(fromUtc));
                return this.GetChangesSince(connection, rowsSelection, fromUtc, this.AddAddressResultColumns, this.NewAddressFrom);
            }
        }

        public Address GetAddressByAssociateNo(long no)
        {
            // A zero associate number returns null without connecting.
            if (no == 0)
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(Visma.BusinessModel.T.Associate_Address).SelectRow();
                this.AddAddressFilter(rowSelection);
                rowSelection.And();
                rowSelection.IntegerColumnValue(Visma.BusinessModel.C.Address.Associate_No, ComparisonOperator.Equal, (int)no);
                // Returns null unless exactly one filtered row has this associate number.
                return this.GetEntity(connection, rowSelection, this.AddAddressResultColumns, this.NewAddressFrom);
            }
        }

        public Address GetAddressByGuid(string guid)
        {
            // A null or empty GUID returns null without connecting.
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            using (BelnoRaConnection connection = new BelnoRaConnection(this.Configuration))
            {
                RowSelection rowSelection = connection.UseTable(Visma.BusinessModel.T.Associate_Address).SelectRow();
                this.AddAddressFilter(rowSelection);
                rowSelection.And();
                // The GUID is matched in the column configured for customer GUIDs; see
                // AddressGuidColumnNumber.
                rowSelection.StringColumnValue(this.AddressGuidColumnNumber, ComparisonOperator.Equal, guid);
                return this.GetEntity(connection, rowSelection, this.AddAddressResultColumns, this.NewAddressFrom);
            }
        }

        public Address AddAddress(Address address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            // AddEntity opens its own connection and calls SetRowData with true for a new row.
            return this.AddEntity(Visma.BusinessModel.T.Associate_Address, address, this.SetRowData, this.AddAddressResultColumns, this.NewAddressFrom);
        }

        public Address UpdateAddress(Address address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            // UpdateEntity locates the row with SetPrimaryKeyDataForUpdate and then calls
            // SetRowData with false.
            return this.UpdateEntity(Visma.BusinessModel.T.Associate_Address, address, this.SetPrimaryKeyDataForUpdate, this.SetRowData, this.AddAddressResultColumns, this.NewAddressFrom);
        }

        /// <summary>
        /// The row to update is found only by AssociateNo, so the address must carry the associate
        /// number of an existing row.
        /// </summary>
        private void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Address address)
        {
            rowSelection.IntegerColumnValue(Visma.BusinessModel.C.Address.Associate_No, ComparisonOperator.Equal, (int)address.AssociateNo);
        }

        /// <summary>
        /// Shares the configured customer GUID column number.
        /// </summary>
        private long AddressGuidColumnNumber => this.CustomerGuidColumnNumber;

        /// <summary>
        /// Shares the configured customer billing-address flag column number.
        /// </summary>
        private long AddressIsBillingColumnNumber => this.CustomerBillingAddressFlagColumnNumber;

        /// <summary>
        /// Projected on every read, add and update, so all these operations return the same column
        /// set. The two timestamp columns let the change time be read back.
        /// </summary>
        private void AddAddressResultColumns(RowSet rowSet)
        {
            Projection projection = rowSet.ProjectColumns();
            projection.AddColumn(Visma.BusinessModel.C.Address.Associate_No);
            projection.AddColumn(this.AddressGuidColumnNumber);
            projection.AddColumn(this.AddressIsBillingColumnNumber);
            projection.AddColumn(Visma.BusinessModel.C.Address.Customer_Associate_No);
            projection.AddColumn(Visma.BusinessModel.C.Address.Short_Name_Key);
            projection.AddColumn(Visma.BusinessModel.C.Address.Name);
            projection.AddColumn(Visma.BusinessModel.C.Address.Name_2);
            projection.AddColumn(Visma.BusinessModel.C.Address.Name_3);
            projection.AddColumn(Visma.BusinessModel.C.Address.Address_1);
            projection.AddColumn(Visma.BusinessModel.C.Address.Address_2);
            projection.AddColumn(Visma.BusinessModel.C.Address.Address_3);
            projection.AddColumn(Visma.BusinessModel.C.Address.Postal_Code);
            projection.AddColumn(Visma.BusinessModel.C.Address.Phone_No);
            // These four columns come from the Associate column set, although they are projected
            // on the address table.
            projection.AddColumn(Visma.BusinessModel.C.Associate.AddressLine4);
            projection.AddColumn(Visma.BusinessModel.C.Associate.AddressCity);
            projection.AddColumn(Visma.BusinessModel.C.Associate.CountryNo);
            projection.AddColumn(Visma.BusinessModel.C.Associate.FaxNo1);
            projection.AddColumn(Visma.BusinessModel.C.Address.Timestamp_Changed_Date);
            projection.AddColumn(Visma.BusinessModel.C.Address.Timestamp_Changed_Time);
        }
        #endregion
    }
}
