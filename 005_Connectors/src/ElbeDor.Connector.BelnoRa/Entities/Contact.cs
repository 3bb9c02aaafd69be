namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Contacts are always linked to an identity.
    /// </summary>
    public class Contact : BelnoRaEntity 
    {
        /// <summary>
        /// Associate ID - internal for Visma Identities.
        /// </summary>
        public long AssociateNo;

        /// <summary>
        /// GUID pointer to the table that Visma does not use to identify entities.
        /// </summary>
        public string Guid;

        /// <summary>
        /// Customer Associate No
        /// </summary>
        public long CustomerAssociateNo;

        /// <summary>
        /// Name
        /// </summary>
        public string Name;

    /// <summary>
        /// Title
        /// </summary>
        public string Title;

        /// <summary>
        /// Language
        /// </summary>
        public long LanguageNo;

        /// <summary>
        /// If contact is inactive, set this to 1
        /// </summary>
        public bool Inactive;

        /// <summary>
        /// Email address.
        /// </summary>
        public string EmailAddress;

        /// <summary>
        /// Mobile phone. UtilityBits is used for additional phone numbers.
        /// </summary>
        public string MobilePhone;

        /// <summary>
        /// Phone number
        /// </summary>
        public string Phone;

        /// <summary>
        /// Fax
        /// </summary>
        public string Fax1;

      }
}
