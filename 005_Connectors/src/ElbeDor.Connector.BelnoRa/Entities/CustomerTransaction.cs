using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Transactions per customer.
    /// </summary>
    public class CustomerTransaction : BelnoRaEntity
    {
        /// <summary>
        /// Customer invoice number
        /// </summary>
        public string InvoiceNo;

        /// <summary>
        /// Customer reference number
        /// </summary>
        public string ReferenceInvoiceNo;

        /// <summary>
        /// Customer no
        /// </summary>
        public long CustomerNo;

        /// <summary>
        /// Amount received
        /// </summary>
        public decimal PaidAmount;

        ///<summary>
        /// Outstanding amount.
        /// </summary>
        public decimal OutstandingAmount;

        ///<summary>
        /// Date that the amount was paid
        /// </summary>
        public DateTime? ValueDate;
    }
}
