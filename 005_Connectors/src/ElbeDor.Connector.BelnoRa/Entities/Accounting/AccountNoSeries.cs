namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// A part of the entities needed to represent a chart of accounts in Visma.
    /// </summary>
    public class AccountNoSeries : BelnoRaEntity
    {
        /// <summary>
        /// The Primary key for the range
        /// </summary>
        public long PrimaryKey;
        /// <summary>
        /// The first account in the range
        /// </summary>
        public int FromNo;
        /// <summary>
        /// The last account in the range
        /// </summary>
        public int ToNo;
    }
}
