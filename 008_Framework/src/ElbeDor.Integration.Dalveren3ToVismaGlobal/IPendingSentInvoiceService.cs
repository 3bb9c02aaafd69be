using System.Collections.Generic;


namespace ElbeDor.Integration
{
    /// <summary>
    /// Represents a facility for managing pending invoices. The invoice is considered pending after it has
    /// been marked "sent" in Dalveren 3 until the VIA_Temp_Update (VIA1830) process has updated the invoice status
    /// to sent (1) in the Visma Micro Setup Database. We do not mark the invoice as transferred (2) in Dalveren 3
    /// as the Visma 1800 VIA_Temp_Transfer (VIA1800) process may miss the invoice otherwise.  Visma Global does not
    /// allow updates to the status of an invoice in the Visma Global Setup database.
    /// </summary>
    public interface IPendingSentInvoiceService
    {
        /// <summary>
        /// Returns a list of pending invoice identifiers that do not match a reference in Micro. These are the pending
        /// invoices. Typically, all of the pending invoices have been transferred to Micro successfully. 
        /// </summary>
        /// <returns>The list of pending invoices.</returns>
        IEnumerable<string> GetAll();

        /// <summary>
        /// Add a pending invoice to the manager. It will remain pending until the Micro Setup database is updated
        /// with an invoice that has a reference to the pending invoice.
        /// </summary>
        /// <param name="guid">The pending invoice identifier from the Dalveren 3 system.</param>
        void Add(string guid);

        /// <summary>
        /// Removes a pending invoice from the manager.
        /// </summary>
        void Remove(string guid);
    }
}
