/*
 * Data record for one contact person, with phone, email, postal address and link fields as public
 * members. Both CustomerNo and SupplierNo are nullable, so a contact can carry either, both or
 * neither, and nothing here enforces which.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Contact
    {
        public string Name;
        public int? CustomerNo;
        public int? SupplierNo;
        public string Department;
        public string Titel;
        public string InternalTelephone;
        public string Telefax;
        public string EmailAddress;
        public string MobileTelephone;
        public int? EmployeeNo;
        public DateTime? NextContactDate;
        public string Address1;
        public string PostOffice;
        public string PostCode;
        public int? CountryNo;
        public int? ContactNo;
        public string PrivateTelephone;
        /// <summary>
        /// Stored as a nullable short, not a bool, so callers must test the number and also handle
        /// null.
        /// </summary>
        public short? InActiveYesNo;
        public string PrivateEmailAddress;
        public int? AccessLevel;
        public string Password;
        public string Address3;
        public string Address2;
        public DateTime? LastUpdate;
        public string UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public short? ZpiderImportProfileNo;
        public string DirectTelephone;
        public string DalverenGUID;
    }
}
