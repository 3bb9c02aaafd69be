/*
 * Data record for one customer delivery address, tied to the customer through CustomerNo and
 * optionally to a contact through ContactNo. It holds three address lines, post code, post office
 * and a country number, and every numeric and date field is nullable.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class CustomerDeliveryAddress
    {
        public int? DeliveryAddressNo;
        public string DeliveryName;
        public string DeliveryAddress1;
        public string DeliveryPostCode;
        public string DeliveryPostOffice;
        public int? DeliveryCountryNo;
        public int? ContactNo;
        public string NameContactNo;
        public int? CustomerNo;
        public string DeliveryAddress3;
        public string DeliveryAddress2;
        public DateTime? LastUpdate;
        public string UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public string DeliveryEmailaddress;
        public string DeliveryEANLocationNo;
        public int? LocalGovernmentNo;
        public string GAN;
        public string DalverenGUID;
    }
}
