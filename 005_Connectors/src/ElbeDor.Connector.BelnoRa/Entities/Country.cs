namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Country
    /// </summary>
    public class Country : BelnoRaEntity
    {
        /// <summary>
        /// No
        /// </summary>
        public long No;

        /// <summary>
        /// ISO code as two characters (e.g. NO, DE)
        /// </summary>
        public string IsoCode2;

        /// <summary>
        /// Name as used in the chart of accounts in Visma
        /// </summary>
        public string Name;

         /// <summary>
        /// Visma Currency no
        /// </summary>
        public long CurrencyNo;

        /// <summary>
        /// Visma Language no
        /// </summary>
        public long LanguageNo;

    }
}
