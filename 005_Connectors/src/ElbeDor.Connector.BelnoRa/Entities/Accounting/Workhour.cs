using System;

namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// One work-hour entry. DepartmentNo and ProjectNo are object, so a reader must handle whatever
    /// type arrives, as GeneralLedger.ProjectNoString does for its ProjectNo. ValueOfHours is
    /// described as Quantity times UnitCost, so 7.5 hours at 400 gives 3000. Nothing here computes
    /// or checks it, and it holds whatever value was assigned.
    /// </summary>
    public class Workhour : BelnoRaEntity
    {
        /// <summary>
        /// Entry number in the standard Visma Workhour tables.
        /// </summary>
        public long No;

        /// <summary>
        /// GUID for the standard Visma Workhour tables.
        /// </summary>
        public string Guid;

        /// <summary>
        /// Description in the Workhour table.
        /// </summary>
        public string Description;

        /// <summary>
        /// Additional invoice description.
        /// </summary>
        public string InvoiceDescription;

        /// <summary>
        /// Overtime name.
        /// </summary>
        public string OvertimeName;

        /// <summary>
        /// Employee No in Visma
        /// </summary>
        public long EmployeeNo;

        /// <summary>
        /// Customer No in Visma
        /// </summary>
        public long CustomerNo;

        /// <summary>
        /// Department No in Visma
        /// </summary>
        public object DepartmentNo;

        /// <summary>
        /// Project no in Visma
        /// </summary>
        public object ProjectNo;

        /// <summary>
        /// The number of hours of work
        /// </summary>
        public decimal Quantity;

        /// <summary>
        /// Product number (typically the product set up for work)
        /// </summary>
        public string ProductNo;

        /// <summary>
        /// Order No
        /// </summary>
        public long OrderNo;

        /// <summary>
        /// The Order line that has been invoiced, zero if it has not been invoiced.
        /// </summary>
        public long OrderLineNo;

        /// <summary>
        /// Quantity invoiced. Same as Quantity if OrderNo is set.
        /// </summary>
        public decimal InvoicedQuantity;

        /// <summary>
        /// The cost of working - per hour.
        /// </summary>
        public decimal UnitCost;

        /// <summary>
        /// The total cost.
        /// </summary>
        public decimal TotalCost;

        /// <summary>
        /// The billabel price
        /// </summary>
        public decimal UnitPrice;

        /// <summary>
        /// Total price.
        /// </summary>
        public decimal TotalPrice;

        /// <summary>
        /// Total invoiced price
        /// </summary>
        public decimal TotalInvoicedPrice;

        /// <summary>
        /// Value of hours = Quantity * UnitCost
        /// </summary>
        public decimal ValueOfHours;

        /// <summary>
        /// Date of event.
        /// </summary>
        public DateTime EventDate;

    }
}
