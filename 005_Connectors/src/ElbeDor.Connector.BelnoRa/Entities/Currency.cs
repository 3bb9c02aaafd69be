namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Currency
    /// </summary>
    public class Currency : BelnoRaEntity
    {
        /// <summary>
        /// No
        /// </summary>
        public long No;

        /// <summary>
        /// ISO code as three characters (e.g. NOK, DEM, EUR, USD)
        /// </summary>
        public string IsoCode;

        /// <summary>
        /// Name as used in the chart of accounts in Visma
        /// </summary>
        public string Name;

    }
}
