/*
 * Data record for one invoice address, tied to a customer through InvoiceAdressCustomerNo and
 * optionally to a contact by number and name. Most field names use the spelling Adress, so code
 * that maps fields by name must match that spelling exactly.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class CustomerInvoiceAddress
    {
        public string InvoiceAdressName;
        public string InvoiceAdress1;
        public string InvoiceAdressPostCode;
        public string InvoiceAdressPostoffice;
        public int? InvoiceAdressNo;
        public string InvoiceAdress2;
        public string InvoiceAdress3;
        public int? InvoiceAdressCountryNo;
        public int? InvoiceAdressCustomerNo;
        public string InvoiceAdressEmail;
        public int? InvoiceAdressContactNo;
        public string InvoiceAdressContactName;
        public int? InvoiceAdressLocalGovernment;
        public string InvoiceEANLocationNo;
        public string UtilityBits;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public string DalverenGUID;
    }
}
