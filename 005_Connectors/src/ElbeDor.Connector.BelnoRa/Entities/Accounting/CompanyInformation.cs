namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// Carries only the language number. The company number and name are in CompanyProperties.
    /// </summary>
    public class CompanyInformation : BelnoRaEntity
    {
        /// <summary>
        /// Language No 
        /// </summary>
        public long LanguageNo;
    }
}
