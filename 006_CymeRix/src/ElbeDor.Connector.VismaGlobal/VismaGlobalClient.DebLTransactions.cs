/*
 * Reads, inserts and updates DEBL_TRANS records through a GlobalComponent, and lists recent
 * payment transactions on followed voucher types. Each public method opens its own component on
 * DEBL_TRANS, calls EstablishData and then BindData before any lookup, and disposes it on exit.
 * Lookups go through the three-argument GetDebLTransaction overload, whose last argument is true
 * when the record will be edited. Inserts run InitData, SetInitialValues, field writes,
 * IncrementPrimaryKey, AddNew and a read-back, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElbeDor.Connector.VismaGlobal.Entities;
using RG_SRVLib;
using RG_SRVLib.Interop;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        /// <summary>
        /// Field id whose table-qualified name is matched against the invoice customer number in
        /// the EXISTS clause of GetPaymentsInvoicedSince.
        /// </summary>
        private const int DebLTransCustomerNoField = 1504;

        /// <summary>
        /// Returns the overload's found flag unchanged; it is called with forEdit false, so
        /// whatever the overload writes into the passed object is what the caller sees.
        /// </summary>
        public bool GetDebLTransaction(DebLTransaction debLTransaction)
        {
            if (debLTransaction == null)
            {
                throw new ArgumentNullException("debLTransaction");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEBL_TRANS))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetDebLTransaction(globalComponent, debLTransaction, false);
            }
        }

       
        /// <summary>
        /// Builds a probe carrying only UniqueNo and returns that same object when a record is
        /// found, or null when none is.
        /// </summary>
        public DebLTransaction GetDebLTransactionByUniqueNo(int uniqueNo)
        {
            DebLTransaction debLTransaction = new DebLTransaction();
            debLTransaction.UniqueNo = uniqueNo;

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEBL_TRANS))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                return GetDebLTransaction(globalComponent, debLTransaction, false) ? debLTransaction : null;
            }
        }

        /// <summary>
        /// Insert-only: when the overload finds a match with forEdit true, nothing is written.
        /// Otherwise a blank record is filled with updateAll true, keyed, inserted, and
        /// ReadDebLTransaction copies it back into the passed object.
        /// </summary>
        public void AddDebLTransaction(DebLTransaction debLTransaction)
        {
            if (debLTransaction == null)
            {
                throw new ArgumentNullException("DebLTransaction");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEBL_TRANS))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (!GetDebLTransaction(globalComponent, debLTransaction, true))
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaDebLTransaction(globalComponent, debLTransaction, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadDebLTransaction(globalComponent, debLTransaction);
                }
            }
        }

        /// <summary>
        /// Upsert: a found record gets the entity's fields with updateAll false and is saved; a
        /// missing one is inserted as in AddDebLTransaction.
        /// </summary>
        public void UpdateDebLTransaction(DebLTransaction debLTransaction)
        {
            if (debLTransaction == null)
            {
                throw new ArgumentNullException("DebLTransaction");
            }

            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEBL_TRANS))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                if (GetDebLTransaction(globalComponent, debLTransaction, true))
                {
                    UpdateVismaDebLTransaction(globalComponent, debLTransaction, false);
                    globalComponent.SaveRecord();
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaDebLTransaction(globalComponent, debLTransaction, true);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                    ReadDebLTransaction(globalComponent, debLTransaction);
                }
            }
        }

       /// <summary>
       /// The caller passes UTC; it is shifted into this machine's local zone before being written
       /// into the SQL, so the comparison uses local time.
       /// </summary>
       public ICollection<DebLTransaction> GetPaymentsInvoicedSince(DateTime fromUtc)
        {
            fromUtc = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, TimeZoneInfo.Local);
            using (GlobalComponent globalComponent = new GlobalComponent(this.Server, TableConstants.DEBL_TRANS))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                List<DebLTransaction> result = new List<DebLTransaction>();

                // With no followed voucher types an empty list is returned without querying.
                if (string.IsNullOrEmpty(Configuration.FollowedVoucherTypeNos))
                {
                    return result;
                }

                // Joins the parsed numbers with commas for the SQL IN list. For example, 4, 10 and
                // 12 give "4,10,12"; a comma is added only once the list is non-empty.
                string voucherTypeNoList = "";
                foreach (long voucherTypeNo in ParseValues(Configuration.FollowedVoucherTypeNos))
                {
                    voucherTypeNoList += string.IsNullOrEmpty(voucherTypeNoList) ? "" : ",";
                    voucherTypeNoList += voucherTypeNo;
                }
                // Keeps rows whose voucher number occurs among DEBL_TRANS rows of a followed type
                // with last update (or creation when that is null) at or after fromUtc, so every
                // line of such a voucher qualifies. Each row also needs an invoice whose customer
                // number equals its DebLTransCustomerNoField and whose INVOICE_SEVERAORDREF is not
                // null.
                string filter = string.Format(CultureInfo.InvariantCulture,
                    "{0} in (select {1} from {2} " + Environment.NewLine +
                    "where IsNull({3}, {4}) >= convert(datetime, '{5:yyyy-MM-dd HH:mm:ss}', 121) and {6} in ({7}) )" + Environment.NewLine +
                    " and exists (select * from {8} where {9} = {10} and {11} is not null)",
                    globalComponent.GetTableObjectName(FieldConstants.DEBL_TRANS_VOUCHERNO),      //0
                    globalComponent.GetObjectName(FieldConstants.DEBL_TRANS_VOUCHERNO),     //1
                    globalComponent.GetTableName(TableConstants.DEBL_TRANS),                //2
                    globalComponent.GetObjectName(FieldConstants.DEBL_TRANS_LASTUPDATE),    //3
                    globalComponent.GetObjectName(FieldConstants.DEBL_TRANS_CREATEDDATE),   //4
                    fromUtc,                                                                //5, Changed date
                    globalComponent.GetObjectName(FieldConstants.DEBL_TRANS_VTNO),          //6, Financial voucher Type
                    voucherTypeNoList,                                                      //7,
                    globalComponent.GetTableName(TableConstants.INVOICES),                  //8
                    globalComponent.GetObjectName(FieldConstants.INVOICES_CUSTOMERNO),      //9
                    globalComponent.GetTableObjectName(DebLTransCustomerNoField),           //10
                    globalComponent.GetObjectName(FieldConstants.INVOICE_SEVERAORDREF) //11
                    );

                globalComponent.SetFilterRequeryStr(filter);
                // Rows are walked with forEdit false until FetchNext returns false.
                if (globalComponent.FetchFirst(false))
                {
                    do
                    {
                        DebLTransaction entity = new DebLTransaction();
                        ReadDebLTransaction(globalComponent, entity);
                        // Only payment codes 2, 3 and 9 are kept; a null PaymentCode is dropped.
                        if (entity.PaymentCode != null && (entity.PaymentCode == 3 || entity.PaymentCode == 2 || entity.PaymentCode == 9))
                        {
                            result.Add(entity);
                        }
                    } while (globalComponent.FetchNext(false));
                }

                return result;
            }
        }
    }
}
