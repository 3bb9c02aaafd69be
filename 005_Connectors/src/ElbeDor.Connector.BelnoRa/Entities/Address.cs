namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Address has relations to identities. The association is therefore a link with the relevant identity.
    /// </summary>
    public class Address : BelnoRaEntity
    {
        /// <summary>
        /// Associate ID - internal for Visma Identities.
        /// </summary>
        public long AssociateNo;

        /// <summary>
        /// Customer Associate No.
        /// </summary>
        public long CustomerAssociateNo;

        /// <summary>
        /// GUID pointer to the table that Visma does not use to identify entities.
        /// </summary>
        public string Guid;

        /// <summary>
        /// Address line 1.
        /// </summary>
        public string Addressline1;

         /// <summary>
        /// Address line 2.
        /// </summary>
         public string Addressline2;

        /// <summary>
        /// Address line 3.
        /// </summary>
        public string Addressline3;

        /// <summary>
        /// Address line 4.
        /// </summary>
        public string Addressline4;

        /// <summary>
        /// Number for country
        /// </summary>
        public long CountryNo;

        /// <summary>
        /// City name
        /// </summary>
        public string City;

        /// <summary>
        /// Postal code
        /// </summary>
        public string PostalCode;

        /// <summary>
        /// Customer's phone
        /// </summary>
        public string Phone;

        /// <summary>
        /// Customer's fax
        /// </summary>
        public string Fax;

        /// <summary>
        /// 1 if billing address, 0 if not
        /// </summary>
        public bool isBillingAddress;
    }
}
