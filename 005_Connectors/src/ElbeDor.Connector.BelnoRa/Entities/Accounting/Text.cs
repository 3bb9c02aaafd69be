namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// A part of the entities needed to represent a chart of accounts in Visma.
    /// </summary>
    public class Text : BelnoRaEntity
    {
        /// <summary>
        /// Text No
        /// </summary>
        public long No;
        /// <summary>
        /// Text Type
        /// </summary>
        public long TextTypeNo;
        /// <summary>
        /// Language No.
        /// </summary>
        public long LanguageNo;
        /// <summary>
        /// Text.
        /// </summary>
        public string Description;
    }
}
