namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// A part of the entities needed to represent a chart of accounts in Visma.
    /// </summary>
    public class CompanyProperties : BelnoRaEntity
    {
        /// <summary>
        /// CompanyNo (always = 1).
        /// </summary>
        public long CompanyNo;
        /// <summary>
        /// Name of the company (typically the name of the AccessKey)
        /// </summary>
        public string CompanyName;
    }
}
