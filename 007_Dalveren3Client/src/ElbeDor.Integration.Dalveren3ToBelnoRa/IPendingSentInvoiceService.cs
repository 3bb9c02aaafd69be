/*
 * Contract to list, add and remove stored invoice GUID strings.
 */
using System.Collections.Generic;

namespace ElbeDor.Integration
{
    public interface IPendingSentInvoiceService
    {
        IEnumerable<string> GetAll();
        void Add(string guid);
        void Remove (string guid);
    }
}
