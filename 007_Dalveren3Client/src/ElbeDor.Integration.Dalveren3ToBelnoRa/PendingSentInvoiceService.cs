/*
 * Tracks pending sent-invoice identifiers as strings by delegating each call to an injected value
 * repository, always under one fixed subject key.
 */
using System.Collections.Generic;

namespace ElbeDor.Integration
{
    public class PendingSentInvoiceService : IPendingSentInvoiceService
    {
        /// <summary>
        /// Every repository call uses this key, so changing it hides values already stored under
        /// the old one.
        /// </summary>
        private const string SubjectName = "PendingSentInvoice";
        private readonly IValueRepository _repository;

        public PendingSentInvoiceService(IValueRepository repository)
        {
            _repository = repository;
        }

        public IEnumerable<string> GetAll()
        {
            return _repository.GetAll(SubjectName);
        }

        public void Add(string guid)
        {
            _repository.Add(SubjectName, guid);
        }

        public void Remove(string guid)
        {
            _repository.Remove(SubjectName, guid);
        }
    }
}
